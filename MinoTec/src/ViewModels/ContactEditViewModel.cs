using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.util;

namespace MinoTec.ViewModels
{
    /// <summary>
    /// The form that adds a contact or, given one, edits it. Saving or cancelling closes the form.
    /// </summary>
    public class ContactEditViewModel : ReactiveObject
    {
        private readonly IApplicationState _applicationState;
        private readonly ContactsViewModel _contacts;
        private readonly ContactModel _editedContact;

        public ContactEditViewModel(IApplicationState applicationState, ContactsViewModel contacts,
            ContactModel editedContact, string number)
        {
            _applicationState = applicationState;
            _contacts = contacts;
            _editedContact = editedContact;
            ContactName = editedContact?.ContactName ?? string.Empty;
            ContactNumber = editedContact?.ContactNumber ?? number ?? string.Empty;

            Save = ReactiveCommand.Create(SaveImpl,
                this.WhenAnyValue(x => x.ContactNumber, contactNumber =>
                    TextFilter.FilterNonValidCharsInNumber(contactNumber ?? string.Empty).Length > 0));
            Cancel = ReactiveCommand.Create(() => _contacts.CloseView());
        }

        [Reactive] public string ContactName { get; set; }
        [Reactive] public string ContactNumber { get; set; }

        public ReactiveCommand<Unit, Unit> Save { get; }
        public ReactiveCommand<Unit, Unit> Cancel { get; }

        /// <summary>
        /// Contacts are kept by number, so an edit that changes the number replaces the contact.
        /// A blank name falls back to the number.
        /// </summary>
        private void SaveImpl()
        {
            var number = TextFilter.FilterNonValidCharsInNumber(ContactNumber);
            var name = string.IsNullOrWhiteSpace(ContactName) ? number : ContactName.Trim();
            if (_editedContact != null && _editedContact.ContactNumber != number)
            {
                _applicationState.ContactManager.DeleteContactFromCurrentAccount(_editedContact);
            }
            _applicationState.ContactManager.AddOrSaveContactToAccount(name, number);
            _contacts.CloseView();
        }
    }
}
