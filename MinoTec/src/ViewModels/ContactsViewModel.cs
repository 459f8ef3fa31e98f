/*
 * Backs a contacts screen by streaming the current account's contacts from the contact manager,
 * filtering them by SearchText, sorting them by number and binding them on the dispatcher into a
 * read-only collection. SelectedContact decides which view OpenedView shows, and creation,
 * editing, deletion and closing replace or clear that view. Commands that act on a contact are
 * enabled only while SelectedContact is set. Deletion first asks the view for confirmation through
 * ContactDeleteConfirm. Setting ImportFileName or ExportFileName to a non-blank path runs the
 * matching command, which clears the name and sets a completion flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using MinoTec.Localization;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.Views;

namespace MinoTec.ViewModels
{
	public class ContactsViewModel : ReactiveObject
	{
		public ReadOnlyObservableCollection<ContactModel> Contacts => _contacts;
		public ReactiveCommand<Unit, Unit> OpenCreationView { get; }
		public Interaction<string, bool> ContactDeleteConfirm { get; }
		[Reactive] public string SearchText { get; set; }

		[Reactive] public UserControl OpenedView { get; set; }

		[Reactive] public ContactModel SelectedContact { get; set; }

		[Reactive] public int SelectedContactIndex { get; set; }

		private readonly IApplicationState _applicationState;
		private readonly ReadOnlyObservableCollection<ContactModel> _contacts;
		private Dictionary<ContactModel, UserControl> DetailViews = new Dictionary<ContactModel, UserControl>();
		private ContactDetailsView _detailsView;

		private IDisposable _streamDataConnection;

		private void OpenCreationView_Execute()
		{
			OpenedView = new AddNewContactView(_applicationState, this, "");
		}

		public ContactsViewModel(IApplicationState applicationState)
		{
			// -1 means no row is selected, and deletion falls back to this value when no contacts
			// remain.
			SelectedContactIndex = -1;
			_applicationState = applicationState;
			SearchText = "";
			ContactDeleteConfirm =
				new Interaction<string, bool>();

			// Each SearchText change produces a new predicate, and the Filter operator re-applies
			// it to the whole list.
			var filterObservable = this.WhenValueChanged(t => t.SearchText)
				.Select(BuildFilter);

			// The sort compares ContactNumber ordinally, so "10" comes before "9". DisposeMany
			// disposes items as they leave the stream if they are disposable.
			_streamDataConnection = _applicationState
				.ContactManager
				.ConnectToContactList()
				.Filter(filterObservable)
				.Sort(
					Comparer<ContactModel>.Create((firstObject, secondObject) =>
						string.Compare(firstObject.ContactNumber, secondObject.ContactNumber,
							StringComparison.Ordinal)))
				.ObserveOnDispatcher()
				.Bind(out _contacts)
				.DisposeMany()
				.Subscribe();

			OpenCreationView = ReactiveCommand.Create(OpenCreationView_Execute);
			MakeCallToContact = ReactiveCommand.Create(() =>
			{
				_applicationState.CallManager.MakeCall(SelectedContact.ContactNumber);
			}, IsSelectedContactPresent);
			CopyContact = ReactiveCommand.Create(() => { Clipboard.SetText(SelectedContact.ContactNumber); },
				IsSelectedContactPresent);
			DeleteContact = ReactiveCommand.CreateFromTask(DeleteContactAction, IsSelectedContactPresent);

			ImportContacts = ReactiveCommand.CreateFromTask<string>(async path =>
				{
					await _applicationState.ContactManager.ImportContacts(path);
					ImportFileName = string.Empty;
					ImportCompleted = true;
				}
			);
			ExportContacts = ReactiveCommand.CreateFromTask<string>(async path =>
				{
					await _applicationState.ContactManager.ExportContacts(path);
					ExportFileName = string.Empty;
					ExportCompleted = true;
				}
			);

			EditContact = ReactiveCommand.Create(
				() => { DisplayEditContactView(SelectedContact); }, IsSelectedContactPresent
			);

			SendMessage = ReactiveCommand.Create(
				() =>
				{
					var chat = _applicationState.ChatManager.CreateChat(SelectedContact.ContactNumber);
					if (chat == null)
					{
						return;
					}

					_applicationState.MainWindowViewModel.SelectChatViewWithChatOpened(chat);
				}, IsSelectedContactPresent
			);

			this.WhenAnyValue(x => x.ExportFileName).Where(path => !string.IsNullOrWhiteSpace(path))
				.InvokeCommand(ExportContacts);
			this.WhenAnyValue(x => x.ImportFileName).Where(path => !string.IsNullOrWhiteSpace(path))
				.InvokeCommand(ImportContacts);
			// The first value is null, which takes the early return. Because of that,
			// _detailsView, which is created only at the end of the constructor, is not touched on
			// that pass.
			this.WhenAnyValue(x => x.SelectedContact).ObserveOn(RxApp.MainThreadScheduler).Subscribe(contactModel =>
			{
				if (contactModel == null)
				{
					OpenedView = null;
					return;
				}

				// When an add or edit view is open, choosing a contact replaces it with the shared
				// details view. Otherwise the details view already on screen is just pointed at
				// the new contact.
				if (OpenedView == null || !(OpenedView is ContactDetailsView))
				{
					_detailsView.ViewModel.Contact = SelectedContact;
					OpenedView = _detailsView;
				}
				else
				{
					var detailsView = OpenedView as ContactDetailsView;
					if (detailsView != null)
					{
						detailsView.ViewModel.Contact = contactModel;
					}
				}
			});
			_detailsView = new ContactDetailsView(applicationState, null, this);
		}

		public void OpenContactDetails(ContactModel contact)
		{
			// IndexOf looks in the filtered, sorted list, so a contact hidden by the search gives
			// -1 and clears the selection.
			SelectedContactIndex = _contacts.IndexOf(contact);
		}

		public void DisplayEditContactView(ContactModel contact)
		{
			OpenedView = new EditContactView(_applicationState, contact, this);
		}

		public void CloseView()
		{
			OpenedView = null;
		}

		public async Task DeleteContactAction()
		{
			if (SelectedContact != null && await ContactDeleteConfirm.Handle(SelectedContact.ContactName))
			{
				// The index is read before the delete call. The code then selects the next row if
				// the count allows, for example count 5 and index 2 gives 3. Otherwise it selects
				// 0, or -1 when the list is empty.
				var selectedIndex = _contacts.IndexOf(SelectedContact);
				_applicationState.ContactManager.DeleteContactFromCurrentAccount(SelectedContact);
				if (_contacts.Count > selectedIndex + 1)
				{
					SelectedContactIndex = selectedIndex + 1;
				}
				else if (_contacts.Count > 0)
				{
					SelectedContactIndex = 0;
				}
				else
				{
					SelectedContactIndex = -1;
				}
				CloseView();
			}
		}

		public void OpenCreationViewWithNumber(string number)
		{
			OpenedView = new AddNewContactView(_applicationState, this, number);
		}

		private static Func<ContactModel, bool> BuildFilter(string searchText)
		{
			// Only null or "" passes everything. A search of " " is not treated as empty and keeps
			// only entries containing a space.
			if (string.IsNullOrEmpty(searchText))
			{
				return _ => true;
			}

			// Both sides are lowercased, so "ann" matches a contact named "Anna" or a number
			// containing it.
			return t => t.ContactName.ToLower().Contains(searchText.ToLower()) || t.ContactNumber.ToLower().Contains(searchText.ToLower());
		}

		/// <summary>
		/// Each read builds a fresh observable, so every command gets its own stream of whether a
		/// contact is selected.
		/// </summary>
		private IObservable<bool> IsSelectedContactPresent => this.WhenAnyValue(x => x.SelectedContact, (ContactModel contact) => contact != null);

		public ReactiveCommand<Unit, Unit> MakeCallToContact { get; set; }
		public ReactiveCommand<Unit, Unit> DeleteContact { get; set; }
		public ReactiveCommand<Unit, Unit> EditContact { get; set; }
		public ReactiveCommand<Unit, Unit> CopyContact { get; set; }
		public ReactiveCommand<Unit, Unit> SendMessage { get; set; }
		public ReactiveCommand<string, Unit> ImportContacts { get; set; }
		public ReactiveCommand<string, Unit> ExportContacts { get; set; }
		/// <summary>
		/// A non-blank value here starts ImportContacts through the WhenAnyValue pipeline. The
		/// command then resets the value to empty, so setting the same path again triggers a new
		/// import.
		/// </summary>
		[Reactive] public string ImportFileName { get; set; }
		[Reactive] public string ExportFileName { get; set; }
		[Reactive] public bool ImportCompleted { get; set; }
		[Reactive] public bool ExportCompleted { get; set; }
	}
}
