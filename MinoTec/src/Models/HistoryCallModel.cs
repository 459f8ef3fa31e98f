/*
 * Represents one call history entry and the display strings shown for it. Members marked
 * DataMember are persisted. The JsonIgnore strings are built from HiddenType, HiddenCallDuration,
 * CreationDateTime, CallerName and SipName in the constructor, and built again by UpdateTimeSpan.
 * The constructor also follows Contact.ContactName, so renaming the linked contact renames the
 * entry; Dispose ends that subscription.
 */
using System;
using System.Globalization;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Text;
using ReactiveUI;
using MinoTec.Localization;
using MinoTec.util;

namespace MinoTec.Models
{
    [DataContract]
    public class HistoryCallModel : IDisposable
    {
        /// <summary>
        /// Subscription to the contact's name, created in the constructor and released in Dispose.
        /// </summary>
        private IDisposable _nameBinding;

        [DataMember]
        public string CallerName { get; set; }

        // Не серилизуется и не хранится в БД. Устанавливается в конструкторе несисмотря на сериализуемость
        [Newtonsoft.Json.JsonIgnore]
        public string Type { get; set; }

        [DataMember]
        public CallType HiddenType { get; }

        // Не серилизуется и не хранится в БД.
        [Newtonsoft.Json.JsonIgnore]
        public string CallDuration { get; private set; }

        [DataMember]
        public int HiddenCallDuration { get; set; }

        [DataMember]
        public string CallerNumber { get; set; }

        [DataMember]
        public DateTime CreationDateTime { get; }

        // Не серилизуется и не хранится в БД.
        [Newtonsoft.Json.JsonIgnore]
        public string TypeAndTimeSpanFromCreation { get; private set; }

        [DataMember]
        public string CalledDid { get; set; } = "";

        [DataMember]
        public string SipName { get; set; } = "";

        [DataMember]
        public ContactModel Contact { get; set; }

        // Не серилизуется и не хранится в БД
        [Newtonsoft.Json.JsonIgnore]
        public string HistoryCallName { get; set; } = "";

        // Не серилизуется и не хранится в БД.
        [Newtonsoft.Json.JsonIgnore]
        public bool MarkedAsMissed { get; set; }

        [DataMember]
        public string TargetAccountUid { get; set; }

        // Не серилизуется и не хранится в БД.
        [Newtonsoft.Json.JsonIgnore]
        public string TargetAccountName { get; set; } = "";

        /// <summary>
        /// A call from before today: its time span no longer needs refreshing.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsInPast => CreationDateTime.ToLocalTime().Date < DateTime.Today;

        [DataMember]
        public bool IsTargetAccountRemoved { get; set; }

        /// <summary>
        /// Json.NET uses this constructor when loading entries and matches parameters to properties
        /// by name, which is how HiddenType and CreationDateTime, which have no setters, get their
        /// values.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public HistoryCallModel(string callerName, CallType hiddenType, int hiddenCallDuration, string callerNumber, DateTime creationDateTime, string calledDid,
            string sipName, ContactModel contact = null, string targetAccountUid = null, CultureInfo culture = null)
        {
            CallerName = callerName;
            HiddenType = hiddenType;
            HiddenCallDuration = hiddenCallDuration;
            CallerNumber = callerNumber;
            CreationDateTime = creationDateTime;
            CalledDid = calledDid;
            // A null SipName or TargetAccountUid becomes an empty string, so later string checks
            // never see null.
            SipName = sipName ?? "";
            TargetAccountUid = targetAccountUid ?? "";
            // The SIP name is appended in parentheses only when it is not blank, e.g. caller
            // Reception with SIP name 101 gives "Reception (101)", and with no SIP name just
            // "Reception".
            HistoryCallName = CallerName + (string.IsNullOrWhiteSpace(SipName) ? "" : $" ({SipName})");
            // Must run before the next line, because it sets Type, which that line embeds.
            UpdateLocalization();
            // Uses local time and the current culture's G pattern, placed after the localized call
            // type.
            TypeAndTimeSpanFromCreation = $"{Type}, {CreationDateTime.ToLocalTime():G}";
            Contact = contact;
            // WhenAnyValue emits the contact's current name and every later change. Updates arrive
            // on the UI scheduler, and ChangeHistoryName ignores blank names.
            _nameBinding = this.WhenAnyValue(x => x.Contact.ContactName).ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => ChangeHistoryName(x));
        }

        private void UpdateLocalization()
        {
            // Any type other than outgoing or incoming gets the missed label.
            switch (HiddenType)
            {
                case CallType.outgoing:
                    Type = Localization.Localization.Outgoing;
                    break;
                case CallType.incoming:
                    Type = Localization.Localization.Incoming;
                    break;
                default:
                    Type = Localization.Localization.Missed;
                    break;
            }

            // Only non-zero parts are written, each with its localized unit word. For example,
            // 3725 seconds gives 1 hour, 2 minutes and 5 seconds, 125 seconds leaves out the hours
            // part, and 0 seconds gives an empty string.
            var callDuration = TimeSpan.FromSeconds(HiddenCallDuration);
            StringBuilder strBuilder = new StringBuilder();
            if (callDuration.Hours > 0) strBuilder.Append($"{callDuration.Hours} {Localization.Localization.Hours}, ");
            if (callDuration.Minutes > 0) strBuilder.Append($"{callDuration.Minutes} {Localization.Localization.Mins}, ");
            if (callDuration.Seconds > 0) strBuilder.Append($"{callDuration.Seconds} {Localization.Localization.Secs}");
            CallDuration = strBuilder.ToString();
        }

        /// <summary>
        /// Rebuilds the type, duration and date strings, e.g. after the UI language changes; the
        /// stored values are not touched.
        /// </summary>
        public void UpdateTimeSpan()
        {
            UpdateLocalization();
            TypeAndTimeSpanFromCreation = $"{Type}, {CreationDateTime.ToLocalTime():G}";
        }

        public void ChangeHistoryName(string newName)
        {
            // A blank name keeps the current caller name, so a contact without a name does not
            // erase it.
            if (string.IsNullOrWhiteSpace(newName))
            {
                return;
            }

            // CallerName is a DataMember, so the new name becomes part of what is serialized for
            // this entry.
            CallerName = newName;
            HistoryCallName = newName + (string.IsNullOrWhiteSpace(SipName) ? "" : $" ({SipName})");
        }

        private static string CalculateTimeSpan(TimeSpan diff)
        {
            return diff.Days > 365 ? $"{diff.Days / 365} {Localization.Localization.YearsAgo}" :
                   diff.Days > 30 ? $"{diff.Days / 30} {Localization.Localization.MonthsAgo}" :
                   diff.Days > 0 ? $"{diff.Days} {Localization.Localization.DaysAgo}" :
                   diff.Hours > 0 ? $"{diff.Hours} {Localization.Localization.HoursAgo}" :
                   diff.Minutes > 0 ? $"{diff.Minutes} {Localization.Localization.MinutesAgo}" :
                   $"{diff.Seconds} {Localization.Localization.SecondsAgo}";
        }

        public void Dispose()
        {
            // Stops following the contact's name; later renames no longer reach this entry.
            _nameBinding.Dispose();
        }
    }
}
