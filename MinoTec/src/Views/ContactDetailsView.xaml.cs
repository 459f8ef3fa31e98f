using System.Windows;
using ReactiveUI;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// Shows one contact over the contact list with the list's actions for it.
    /// </summary>
    public partial class ContactDetailsView : ReactiveUserControl<ContactDetailsViewModel>
    {
        public ContactDetailsView(IApplicationState applicationState, ContactModel contact, ContactsViewModel contacts)
        {
            InitializeComponent();
            ViewModel = new ContactDetailsViewModel(applicationState, contact, contacts);
            DataContext = ViewModel;
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel.Contacts.CloseView();
        }
    }
}
