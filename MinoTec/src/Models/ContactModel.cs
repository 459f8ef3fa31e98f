using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace MinoTec.Models
{
    /// <summary>
    /// A contact of the address book. Name and number raise change notifications, so history
    /// entries and chats that show the contact follow a rename. ReactiveObject is a data contract,
    /// so only the data members are stored.
    /// </summary>
    [DataContract]
    public class ContactModel : ReactiveObject
    {
        [JsonConstructor]
        public ContactModel(int id, string contactNumber, string contactName, List<string> additionalNumbers = null)
        {
            Id = id;
            ContactNumber = contactNumber;
            ContactName = contactName;
            AdditionalNumbers = additionalNumbers ?? new List<string>();
        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        [Reactive] public string ContactNumber { get; set; }

        [DataMember]
        [Reactive] public string ContactName { get; set; }

        /// <summary>
        /// Numbers of the contact besides ContactNumber.
        /// </summary>
        [DataMember]
        public List<string> AdditionalNumbers { get; set; }
    }
}
