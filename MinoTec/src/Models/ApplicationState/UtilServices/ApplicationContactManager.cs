/*
 * Sends contact operations to a given endpoint or, when none is passed, to the endpoint held by
 * the application state, and moves contact data between that endpoint and persistent storage.
 * Restore and import read through the persistence service and then hand the result to the
 * endpoint, while export reads every contact from the endpoint and writes it through the service.
 * The application state is read on each call, so the fallback endpoint is whichever one is current
 * at call time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using Splat;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.Models.ApplicationState.UtilServices
{
    /// <summary>
    /// Front for contact operations. An optional endpoint falls back to the application endpoint.
    /// </summary>
    public class ApplicationContactManager
    {
        private readonly ApplicationState _applicationState;

        private readonly IPersistenceService _persistenceService;

        public ApplicationContactManager(
            ApplicationState applicationState,
            IPersistenceService persistenceService = null)
        {
            _applicationState = applicationState;
            // An injected persistence service takes precedence; otherwise the one registered with
            // the Splat locator is used.
            _persistenceService = persistenceService ?? Locator.Current.GetService<IPersistenceService>();
        }

        public void AddOrSaveContactToAccount(string name, string number, EndpointModel endpoint = null)
        {
            (endpoint ?? _applicationState.ApplicationEndpoint).AddNewContact(name, number);
        }

        /// <summary>
        /// The contact is removed from the chosen endpoint, which falls back to the application
        /// endpoint and not to the current account.
        /// </summary>
        public void DeleteContactFromCurrentAccount(ContactModel contact, EndpointModel endpoint = null)
        {
            (endpoint ?? _applicationState.ApplicationEndpoint).DeleteContact(contact);
        }

        public string GetContactNameOrNumberByNumber(string number, EndpointModel endpoint = null)
        {
            // The returned text comes unchanged from the endpoint's own lookup.
            return (endpoint ?? _applicationState.ApplicationEndpoint).GetContactNameOrNumberByNumber(number);
        }

        public string GetContactNumberOrNameByName(string name, EndpointModel endpoint = null)
        {
            return (endpoint ?? _applicationState.ApplicationEndpoint).GetContactNumberOrNameByName(name);
        }

        public IObservable<IChangeSet<ContactModel, string>> ConnectToContactList(EndpointModel endpoint = null)
        {
            // Subscribers receive change sets keyed by string for the chosen endpoint's contacts
            // only.
            return (endpoint ?? _applicationState.ApplicationEndpoint).ConnectToContactList();
        }

        public async Task PersistAllContacts(EndpointModel endpoint = null)
        {
            // The endpoint saves its own contacts; this manager's persistence service is not used
            // here.
            await (endpoint ?? _applicationState.ApplicationEndpoint).PersistContactsState();
        }

        public async Task RestoreContacts(EndpointModel endpoint = null)
        {
            // Contacts are read from storage first, then handed to the chosen endpoint.
            var contacts = await _persistenceService.RestoreContactsAsync();
            (endpoint ?? _applicationState.ApplicationEndpoint).RestoreContactsState(contacts);
        }

        public void AddNewNumberToContact(ContactModel contact, string number, EndpointModel endpoint = null)
        {
        }

        public async Task ImportContacts(string path, EndpointModel endpoint = null)
        {
            // Reading the file at the given path is left entirely to the persistence service.
            var contactList = await _persistenceService.ImportContactsAsync(path);
            // A null import result leaves the contacts untouched.
            if (contactList == null)
                return;

            // Adding the imported contacts runs on the thread pool.
            await Task.Run(() => (endpoint ?? _applicationState.ApplicationEndpoint).AddContacts(contactList));
        }

        public async Task ExportContacts(string path, EndpointModel endpoint = null)
        {
            // ToList takes one snapshot, so the Any check and the export see the same contacts.
            var allContacts = (endpoint ?? _applicationState.ApplicationEndpoint).GetAllContacts().ToList();
            // With no contacts, the export is skipped and nothing is written.
            if (allContacts.Any())
            {
                await _persistenceService.ExportContactsAsync(path, allContacts);
            }
        }
    }
}
