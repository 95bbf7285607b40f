using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;
using Xunit;

namespace BraroTia.Tests
{
    /// <summary>
    /// The MQTT client against a mosquitto on 127.0.0.1: one listener open to all, one refusing
    /// anonymous clients.
    /// </summary>
    public class MqttClientTests : IDisposable
    {
        private readonly Process _Broker;
        private readonly int _OpenPort = FreePort();
        private readonly int _ClosedPort = FreePort();

        public MqttClientTests()
        {
            var config = Path.GetTempFileName();
            // With per_listener_settings true, each allow_anonymous applies only to the listener
            // above it rather than to the whole broker.
            File.WriteAllText(config, $"per_listener_settings true\nlistener {_OpenPort} 127.0.0.1\nallow_anonymous true\n"
                + $"listener {_ClosedPort} 127.0.0.1\nallow_anonymous false\n");
            _Broker = Process.Start(new ProcessStartInfo("mosquitto", $"-c {config}") { UseShellExecute = false });
            // Polls the open listener for at most 50 × 100 ms = 5 s, then continues anyway, so a
            // broker that never starts shows up as failing connects.
            for (int i = 0; i < 50 && !Accepts(_OpenPort); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            _Broker.Kill();
        }

        [Fact]
        public void PublishedMessageReachesSubscriber()
        {
            var client = new MqttClient("127.0.0.1", _OpenPort, false, null);
            // 0 is the MQTT CONNACK code for an accepted connection.
            Assert.Equal(0, client.Connect("braro-publisher"));
            // Retained, so the subscriber started after it still receives it; QoS 2 needs the whole
            // PUBREC / PUBREL exchange before the broker hands it on.
            client.Publish("/Device/MainData", Encoding.UTF8.GetBytes("{\"Addr\":1}"), 2, true);

            // -C 1 exits after the first message and -W 10 gives up after 10 s, so ReadToEnd below
            // cannot block forever.
            var subscriber = Process.Start(new ProcessStartInfo("mosquitto_sub",
                $"-h 127.0.0.1 -p {_OpenPort} -t /Device/MainData -C 1 -W 10")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before WaitForExit so a full pipe cannot stall the child.
            string received = subscriber.StandardOutput.ReadToEnd().Trim();
            subscriber.WaitForExit();
            client.Disconnect();

            Assert.Equal("{\"Addr\":1}", received);
        }

        [Fact]
        public void RefusedConnectionThrows()
        {
            var client = new MqttClient("127.0.0.1", _ClosedPort, false, null);
            Assert.Throws<IOException>(() => client.Connect("braro-refused"));
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; stopping the listener releases it for
            // mosquitto to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Accepts(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
