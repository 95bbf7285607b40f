// Replacement for M2Mqtt's message arguments (see MqttClient.cs).
using System;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgPublishEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike M2Mqtt's, this carries no QoS level, retain or duplicate flag.
        /// </summary>
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }

        public string Topic { get; }
        public byte[] Message { get; }
    }
}
