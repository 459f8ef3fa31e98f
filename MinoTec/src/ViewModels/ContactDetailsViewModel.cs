using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;

namespace MinoTec.ViewModels
{
    /// <summary>
    /// The contact shown beside the contact list. Its actions are the list's commands, which act
    /// on the selected contact.
    /// </summary>
    public class ContactDetailsViewModel : ReactiveObject
    {
        public ContactDetailsViewModel(IApplicationState applicationState, ContactModel contact, ContactsViewModel contacts)
        {
            Contact = contact;
            Contacts = contacts;
        }

        [Reactive] public ContactModel Contact { get; set; }

        public ContactsViewModel Contacts { get; }
    }
}
