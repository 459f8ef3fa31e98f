using ReactiveUI;
using MinoTec.Models.ApplicationState;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// The form for a new contact, opened over the contact list, with the number filled in when
    /// one is given.
    /// </summary>
    public partial class AddNewContactView : ReactiveUserControl<ContactEditViewModel>
    {
        public AddNewContactView(IApplicationState applicationState, ContactsViewModel contacts, string number)
        {
            InitializeComponent();
            ViewModel = new ContactEditViewModel(applicationState, contacts, null, number);
            DataContext = ViewModel;
        }
    }
}
