/*
 * Code-behind for a WPF contact list. It builds its ContactsViewModel from the given application
 * state. Each time the control is activated, it binds view-model commands, selection, search text
 * and the side panel's content to controls, and disposes all of these bindings on deactivation.
 * Delete confirmations are answered by a Yes/No message box registered as the interaction handler.
 * Import and export happen in the view model: the view only passes file names chosen in dialogs,
 * and when a completed flag turns true it shows a success message and resets that flag.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ReactiveUI;
using MinoTec.Localization;
using MinoTec.Models.ApplicationState;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// Логика взаимодействия для ContactListView.xaml
    /// </summary>
    public partial class ContactListView : ReactiveUserControl<ContactsViewModel>
    {
        public ContactListView(IApplicationState applicationState)
        {
            InitializeComponent();
            
            // The view model is assigned in the constructor, before WhenActivated runs, so every
            // binding inside the activation block has a view model to attach to.
            this.ViewModel = new ContactsViewModel(applicationState);

            this.WhenActivated(disp =>
            {
                this
                    .OneWayBind(this.ViewModel, vm => vm.Contacts, v => v.ContactsListBox.ItemsSource)
                    .DisposeWith(disp);
                
                this
                    .BindCommand(this.ViewModel, vm => vm.OpenCreationView, v => v.AddContactButton)
                    .DisposeWith(disp);
                this
                    .BindCommand(this.ViewModel, vm => vm.OpenCreationView, v => v.ContactContextAddButton)
                    .DisposeWith(disp);
                this
                    .BindCommand(this.ViewModel, vm => vm.CopyContact, v => v.ContactContextCopyButton)
                    .DisposeWith(disp);
                this
                    .BindCommand(this.ViewModel, vm => vm.MakeCallToContact, v => v.ContactContextCallButton)
                    .DisposeWith(disp);
                this
                    .BindCommand(this.ViewModel, vm => vm.EditContact, v => v.ContactContextEditButton)
                    .DisposeWith(disp);
                this
                    .BindCommand(this.ViewModel, vm => vm.DeleteContact, v => v.ContactContextDeleteButton)
                    .DisposeWith(disp);
                // InputBindings are bound by position, so indexes 0 to 3 must match the order of
                // the key or mouse bindings declared in the XAML; reordering them there attaches
                // these commands to different gestures.
                this
                    .BindCommand(this.ViewModel, vm => vm.OpenCreationView, v => v.ContactsListBox.InputBindings[0])
                    .DisposeWith(disp);
                this
                    .BindCommand(this.ViewModel, vm => vm.EditContact, v => v.ContactsListBox.InputBindings[1])
                    .DisposeWith(disp);
                this
                    .BindCommand(this.ViewModel, vm => vm.CopyContact, v => v.ContactsListBox.InputBindings[2])
                    .DisposeWith(disp);
                this
                    .BindCommand(this.ViewModel, vm => vm.DeleteContact, v => v.ContactsListBox.InputBindings[3])
                    .DisposeWith(disp);
                this
                    .BindCommand(this.ViewModel, vm => vm.SendMessage, v => v.ContactContextMessageButton)
                    .DisposeWith(disp);
                
                this
                    .OneWayBind(this.ViewModel, vm => vm.OpenedView, v => v.AdditionalContactControl.Content)
                    .DisposeWith(disp);
                // Both SelectedItem and SelectedIndex are two-way bound, so the view model can
                // move the selection through either property and the list reports user changes
                // back through both.
                this
                    .Bind(this.ViewModel, vm => vm.SelectedContact, v => v.ContactsListBox.SelectedItem)
                    .DisposeWith(disp);
                this
                    .Bind(this.ViewModel, vm => vm.SearchText, v => v.SearchBox.Text)
                    .DisposeWith(disp);
                this
                    .Bind(this.ViewModel, vm => vm.SelectedContactIndex, v => v.ContactsListBox.SelectedIndex)
                    .DisposeWith(disp);
                
                this.ViewModel
                    .ContactDeleteConfirm
                    .RegisterHandler(context =>
                    {
                        // The default result is No, so pressing Enter or closing the box declines.
                        // Only an explicit Yes produces true for the view model's deletion.
                        var res = MessageBox.Show(
                            $"{Localization.Localization.DeletionContactQ}: {context.Input}?",
                            Localization.Localization.DeletionContactTitle, MessageBoxButton.YesNo,
                            MessageBoxImage.Question,
                            MessageBoxResult.No);
                        context.SetOutput(res == MessageBoxResult.Yes);
                    })
                    .DisposeWith(disp);
                
                // WhenAnyValue also emits the current value on subscription, so a flag that is
                // already true at activation shows its message at once. The Where filter drops the
                // false produced by the reset in OnCompletedExportImport.
                this
                    .WhenAnyValue(x => x.ViewModel.ImportCompleted)
                    .Where(isCompleted => isCompleted)
                    .Subscribe(_ => OnCompletedExportImport(false))
                    .DisposeWith(disp);
                
                this
                    .WhenAnyValue(x => x.ViewModel.ExportCompleted)
                    .Where(isCompleted => isCompleted)
                    .Subscribe(_ => OnCompletedExportImport(true))
                    .DisposeWith(disp);
            });
            
        }

        /// <summary>
        /// isExport picks both the message shown and the flag reset: true handles ExportCompleted,
        /// false handles ImportCompleted.
        /// </summary>
        private void OnCompletedExportImport(bool isExport)
        {
            if (isExport)
            {
                MessageBox.Show(Localization.Localization.ExportContactsSuccessText,
                    Localization.Localization.ExportContactsCaption, MessageBoxButton.OK);
                // Resetting to false means the next successful export sets the flag from false to
                // true again, a change the activation subscription can observe.
                this.ViewModel.ExportCompleted = false;
            }
            else
            {
                MessageBox.Show(Localization.Localization.ImportContactsSuccessText,
                    Localization.Localization.ImportContactsCaption, MessageBoxButton.OK);
                this.ViewModel.ImportCompleted = false;
            }
        }

        /// <summary>
        /// Clearing SearchBox.Text also clears the view model's SearchText through the two-way
        /// binding. The buttons use Hidden so they keep their layout space, while Collapsed frees
        /// the search box's space.
        /// </summary>
        public void StopSearch(object sender, RoutedEventArgs args)
        {
            CloseSearchButton.Visibility = Visibility.Hidden;
            SearchButton.Visibility = Visibility.Visible;
            SearchBox.Text = "";
            SearchBox.Visibility = Visibility.Collapsed;
        }

        public void StartSearch(object sender, RoutedEventArgs args)
        {
            CloseSearchButton.Visibility = Visibility.Visible;
            SearchButton.Visibility = Visibility.Hidden;
            SearchBox.Text = "";
            SearchBox.Visibility = Visibility.Visible;
        }

        private void ContactList_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Hit-tests the point clicked in this control. Selection is cleared unless the topmost
            // visual hit is itself a ListBoxItem.
            var hitResult = VisualTreeHelper.HitTest(this, e.GetPosition(this));

            if (hitResult.VisualHit.GetType() != typeof(ListBoxItem))
            {
                this.ContactsListBox.UnselectAll();
            }
        }

        private void OpenFileForImport(object sender, RoutedEventArgs e)
        {
            var fileDialog =
                new OpenFileDialog
                {
                    CheckFileExists = true,
                    Filter = $"{Localization.Localization.JsonFiles} (*.json)|*.json",
                    InitialDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solnemex")
                };
            fileDialog.ShowDialog();
            // Assigning ImportFileName is the only hand-off to the view model; no import method is
            // called here. The dialog's result is not checked before the assignment.
            this.ViewModel.ImportFileName = fileDialog.FileName;
        }

        private void SaveFileForExport(object sender, RoutedEventArgs e)
        {
            var fileDialog =
                new SaveFileDialog
                {
                    CheckPathExists = true,
                    Filter = $"{Localization.Localization.JsonFiles} (*.json)|*.json",
                    InitialDirectory = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solnemex")
                };
            fileDialog.ShowDialog();
            // Same hand-off for export: the view model receives whatever FileName holds after the
            // dialog closes.
            this.ViewModel.ExportFileName = fileDialog.FileName;
        }
    }
}
