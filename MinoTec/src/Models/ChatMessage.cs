using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace MinoTec.Models
{
    /// <summary>
    /// One text message of a chat. An outgoing message carries the client id it was sent with, so
    /// the server's answer can mark it as sent.
    /// </summary>
    [DataContract]
    public class ChatMessage : ReactiveObject
    {
        [JsonConstructor]
        public ChatMessage(DateTime time, string message, bool isIncoming, string clientId, string serverId)
        {
            Time = time;
            Message = message;
            IsIncoming = isIncoming;
            ClientId = clientId ?? "";
            ServerId = serverId ?? "";
        }

        [DataMember]
        public DateTime Time { get; }

        [DataMember]
        public string Message { get; }

        [DataMember]
        public bool IsIncoming { get; }

        [DataMember]
        public string ClientId { get; }

        [DataMember]
        [Reactive] public string ServerId { get; set; }

        /// <summary>
        /// True once the server has accepted an outgoing message.
        /// </summary>
        [DataMember]
        [Reactive] public bool IsSent { get; set; }

        [JsonIgnore]
        public string StringTime => Time.ToString("g");

        public static ChatMessage CreateFromString(string text, bool isIncoming)
        {
            return new ChatMessage(DateTime.Now, text, isIncoming, Guid.NewGuid().ToString(), "");
        }
    }
}
