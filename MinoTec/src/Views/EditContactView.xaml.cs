using ReactiveUI;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// The form that edits a contact's name and number, opened over the contact list.
    /// </summary>
    public partial class EditContactView : ReactiveUserControl<ContactEditViewModel>
    {
        public EditContactView(IApplicationState applicationState, ContactModel contact, ContactsViewModel contacts)
        {
            InitializeComponent();
            ViewModel = new ContactEditViewModel(applicationState, contacts, contact, null);
            DataContext = ViewModel;
        }
    }
}
