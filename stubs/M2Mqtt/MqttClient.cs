// Replacement for M2Mqtt (uPLibrary.Networking.M2Mqtt), which the registry does not serve: an MQTT 3.1.1
// client over TCP with the members BraroTia calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        private const ushort KeepAliveSeconds = 60;

        private readonly string _Host;
        private readonly int _Port;
        private readonly bool _Secure;
        private TcpClient _Tcp;
        private Stream _Stream;
        private Timer _PingTimer;
        private int _MessageId;

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        public MqttClient(string brokerHostName) : this(brokerHostName, 1883, false, null)
        {
        }

        /// <summary>
        /// caCert is ignored here. The SslStream checks the broker's certificate by the system's
        /// default rules, while M2Mqtt checks it against the CA certificate given.
        /// </summary>
        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert)
        {
            _Host = brokerHostName;
            _Port = brokerPort;
            _Secure = secure;
        }

        public byte Connect(string clientId) => Connect(clientId, null, null);

        /// <summary>
        /// Sends CONNECT and waits for CONNACK; a refused connection throws.
        /// </summary>
        public byte Connect(string clientId, string username, string password)
        {
            _Tcp = new TcpClient(_Host, _Port);
            _Stream = _Tcp.GetStream();
            if (_Secure)
            {
                var ssl = new SslStream(_Stream);
                ssl.AuthenticateAsClient(_Host);
                _Stream = ssl;
            }
            var body = new List<byte>();
            AddString(body, "MQTT");
            byte flags = 0x02;
            if (username != null) flags |= 0x80;
            if (password != null) flags |= 0x40;
            body.AddRange(new byte[] { 4, flags, KeepAliveSeconds >> 8, KeepAliveSeconds & 0xFF });
            AddString(body, clientId);
            if (username != null) AddString(body, username);
            if (password != null) AddString(body, password);
            Send(0x10, body);

            var connack = ReadPacket(out byte header);
            if (header >> 4 != 2 || connack.Length < 2)
            {
                throw new IOException("The broker did not answer CONNECT with CONNACK.");
            }
            // M2Mqtt returns a refused CONNACK code from Connect without throwing. This stub
            // closes the connection and throws, so its return value is always 0.
            if (connack[1] != 0)
            {
                _Tcp.Close();
                throw new IOException($"The broker refused the connection (return code {connack[1]}).");
            }
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
            _PingTimer = new Timer(_ => Ping(), null, KeepAliveSeconds * 500, KeepAliveSeconds * 500);
            return connack[1];
        }

        /// <summary>
        /// Sends PUBLISH and returns its message id; acknowledgements are handled as they arrive.
        /// </summary>
        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            ushort id = (ushort)(Interlocked.Increment(ref _MessageId) % 0xFFFF + 1);
            var body = new List<byte>();
            AddString(body, topic);
            if (qosLevel > 0)
            {
                body.Add((byte)(id >> 8));
                body.Add((byte)id);
            }
            body.AddRange(message);
            Send((byte)(0x30 | (qosLevel << 1) | (retain ? 1 : 0)), body);
            return id;
        }

        public void Disconnect()
        {
            _PingTimer?.Dispose();
            Send(0xE0, new List<byte>());
            _Tcp.Close();
        }

        private void ReceiveLoop()
        {
            try
            {
                while (true)
                {
                    var body = ReadPacket(out byte header);
                    switch (header >> 4)
                    {
                        case 3: // PUBLISH
                            int qos = (header >> 1) & 3;
                            int topicLength = (body[0] << 8) | body[1];
                            string topic = Encoding.UTF8.GetString(body, 2, topicLength);
                            int offset = 2 + topicLength + (qos > 0 ? 2 : 0);
                            var message = new byte[body.Length - offset];
                            Array.Copy(body, offset, message, 0, message.Length);
                            if (qos == 1) Send(0x40, new List<byte> { body[2 + topicLength], body[3 + topicLength] });
                            if (qos == 2) Send(0x50, new List<byte> { body[2 + topicLength], body[3 + topicLength] });
                            MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(topic, message));
                            break;
                        case 5: // PUBREC -> PUBREL
                            Send(0x62, new List<byte>(body));
                            break;
                        case 6: // PUBREL -> PUBCOMP
                            Send(0x70, new List<byte>(body));
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // The connection is closed; nothing more arrives.
            }
        }

        /// <summary>
        /// Sends PINGREQ; once the connection is lost the client stops pinging instead of ending the program.
        /// </summary>
        private void Ping()
        {
            try
            {
                Send(0xC0, new List<byte>());
            }
            catch (Exception)
            {
                _PingTimer.Dispose();
            }
        }

        private static void AddString(List<byte> body, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            body.Add((byte)(bytes.Length >> 8));
            body.Add((byte)bytes.Length);
            body.AddRange(bytes);
        }

        private void Send(byte header, List<byte> body)
        {
            var packet = new List<byte> { header };
            int length = body.Count;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                packet.Add(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            packet.AddRange(body);
            lock (this)
            {
                _Stream.Write(packet.ToArray(), 0, packet.Count);
            }
        }

        private byte[] ReadPacket(out byte header)
        {
            header = ReadByte();
            int length = 0, multiplier = 1;
            byte digit;
            do
            {
                digit = ReadByte();
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            } while ((digit & 0x80) != 0);
            var body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = _Stream.Read(body, read, length - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return body;
        }

        private byte ReadByte()
        {
            int b = _Stream.ReadByte();
            if (b < 0) throw new EndOfStreamException();
            return (byte)b;
        }
    }
}
