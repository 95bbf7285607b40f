/*
 * Holds MQTT broker settings and lets the view connect, disconnect and publish text to one topic
 * through an M2Mqtt client. Setting IsConnected to true runs Connect, which builds the client the
 * first time, generates a ClientId when none is set and logs in with or without a user name. The
 * flag stays true only if the broker answers with code 0. SendCommand and PublishAsync go through
 * the same client, so a successful Connect must come first.
 */
using Extention;
using GalaSoft.MvvmLight.Command;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;


namespace BraroTia.ViewModel
{
    public class MqttViewModel : ViewModelBaseEx
    {
        public string BrokerAddress { get; set; } = "broker.emqx.io";

        public string BrokerPort { get; set; } = "1883";

        private string _ClientId;
        /// <summary>
        /// 客户端的Id标识
        /// </summary>
        public string ClientId
        {
            get { return _ClientId; }
            set
            {
                _ClientId = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// 用户名称
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// 用户密码
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// 是否已经连接到Broker
        /// </summary>
        private bool _IsConnected;
        public bool IsConnected
        {
            get { return _IsConnected; }
            set
            {
                // An unchanged value returns early, so the view cannot trigger a second connect or
                // disconnect.
                if (_IsConnected == value)
                {
                    return;
                }
                if(value)
                {
                    // A failed connect turns the requested true into false, so the switch in the
                    // view falls back to off.
                    value = Connect();
                }
                else
                {
                    _Client?.Disconnect();
                }
                _IsConnected = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// 消息会话的主题
        /// </summary>
        public string Topic { get; set; } = "/Device/MainData";

        /// <summary>
        /// 服务质量
        /// </summary>
        public int QoS { get; set; }

        /// <summary>
        /// 是否保留消息
        /// </summary>
        public bool Retain { get; set; }

        public RelayCommand SendCommand
        {
            get
            {
                return GetCmd("SendCommand", () => {
                    // Sending is allowed only while connected and with non-empty data. Publish
                    // errors are shown in a message box rather than escaping the async lambda.
                    return IsConnected && !string.IsNullOrEmpty(SendData);
                }, async () =>
                {
                    try
                    {
                        await PublishAsync(SendData);
                    }
                    catch (Exception err)
                    {
                        MessageBox.Show(err.Message);
                    }
                });
            }
        }

        public string SendData { get; set; } = "{\"Addr\":1,\"Tool1Temp\":350,\"Tool2Temp\":400,\"State\":0}";

        private MqttClient _Client;
        private bool Connect()
        {
            try
            {
                // The client is built only while it is still null and is reused by later connects,
                // so address or port edits made after the first connect are not picked up.
                if (_Client == null)
                {
                    if (string.IsNullOrEmpty(BrokerPort) || string.IsNullOrWhiteSpace(BrokerPort))
                    {
                        _Client = new MqttClient(BrokerAddress);
                    }
                    else
                    {
                        // Parsing as ushort rejects signs, letters and values above 65535; for
                        // example, "70000" fails and no client is created.
                        if (ushort.TryParse(BrokerPort, out ushort port))
                        {
                            _Client = new MqttClient(BrokerAddress, port, false, null);
                        }
                        else
                        {
                            MessageBox.Show("输入端口格式不正确，必须为0~65535的十进制正整数。");
                            return false;
                        }
                    }
                    _Client.MqttMsgPublishReceived += OnClientMqttMsgPublishReceived;
                }
                if (string.IsNullOrEmpty(ClientId) || string.IsNullOrWhiteSpace(ClientId))
                {
                    // The generated GUID goes through the property, so the view shows it and later
                    // connects reuse it.
                    ClientId = Guid.NewGuid().ToString();
                }
                byte code;
                if (string.IsNullOrEmpty(User))
                {
                    code = _Client.Connect(ClientId);
                }
                else
                {
                    code = _Client.Connect(ClientId, User, Password);
                }
                // Only the broker's accept code, 0, counts as connected; the code is also printed.
                Console.WriteLine(code);
                return code == 0;
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message);
                return false;
            }
        }

        private void OnClientMqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
        }

        public async Task<ushort> PublishAsync(string data)
        {
            if(string.IsNullOrEmpty(data))
            {
                // Empty data sends nothing and reports 0 as the message id.
                return 0;
            }

            // The publish runs on a worker thread. QoS is narrowed to a byte, and the client's
            // message id is returned.
            return await TaskEx.Run(() =>
            {
                return _Client.Publish(Topic, Encoding.UTF8.GetBytes(data), (byte)QoS, Retain);
            });
        }
    }


}
