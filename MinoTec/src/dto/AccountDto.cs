using System;
using MinoTec.Models;

namespace MinoTec.dto
{
    /// <summary>
    /// The stored form of an account. It is kept whole in the store as JSON, password included.
    /// </summary>
    public class AccountDto
    {
        /// <summary>
        /// Left empty for a new account, which then gets a fresh GUID from AccountModel.
        /// </summary>
        public string Uid { get; set; }

        public string Username { get; set; }

        public string DisplayName { get; set; }

        public string Notename { get; set; }

        public string Password { get; set; }

        public string Server { get; set; }

        public string Transport { get; set; }

        public bool IsPersistent { get; set; }

        public bool IsUsingStun { get; set; }

        /// <summary>
        /// The end of the last message pull window. A default value makes the account pull from
        /// the time it is created.
        /// </summary>
        public DateTime LastPulledMessagesDateTime { get; set; }

        public bool IsEnabled { get; set; } = true;

        public AccountDto()
        {
        }

        /// <summary>
        /// A new account, with no uid yet.
        /// </summary>
        public AccountDto(string username, string displayName, string password, string server, string notename,
            string transport, bool isPersistent, bool isUsingStun, DateTime lastPulledMessagesDateTime, bool isEnabled)
        {
            Username = username;
            DisplayName = displayName;
            Password = password;
            Server = server;
            Notename = notename;
            Transport = transport;
            IsPersistent = isPersistent;
            IsUsingStun = isUsingStun;
            LastPulledMessagesDateTime = lastPulledMessagesDateTime;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// The current state of a live account, under its own uid.
        /// </summary>
        public AccountDto(AccountModel account, string password)
        {
            Uid = account.Uid;
            Username = account.SipUserName;
            DisplayName = account.SipUserName;
            Password = password;
            Server = account.ServerName;
            Notename = account.NoteName;
            Transport = account.Transport;
            IsPersistent = account.IsPersistent;
            IsUsingStun = account.IsUsingStun;
            LastPulledMessagesDateTime = account.LastPulledMessagesDateTime;
        }
    }
}
