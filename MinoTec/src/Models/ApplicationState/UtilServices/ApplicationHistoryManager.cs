/*
 * Gives access to call history on an endpoint, falling back to ApplicationState's
 * ApplicationEndpoint when none is given. It can delete entries, expose the history as a change
 * stream, persist it, and restore it from the persistence service.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using Splat;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.Models.ApplicationState.UtilServices
{
    public class ApplicationHistoryManager
    {
        private readonly ApplicationState _applicationState;

        private readonly IPersistenceService _persistenceService;

        public ApplicationHistoryManager(
            ApplicationState applicationState,
            IPersistenceService persistenceService = null)
        {
            _applicationState = applicationState;
            // A null argument falls back to the service registered with Splat's locator.
            _persistenceService = persistenceService ?? Locator.Current.GetService<IPersistenceService>();
        }

        public void DeleteHistoryCall(HistoryCallModel historyCall, EndpointModel endpoint = null)
        {
            (endpoint ?? _applicationState.ApplicationEndpoint).DeleteHistoryCall(historyCall);
        }

        /// <summary>
        /// Subscribers get the endpoint's change set stream, so additions and removals made by the
        /// other methods show up there.
        /// </summary>
        public IObservable<IChangeSet<HistoryCallModel>> ConnectToHistoryCalls(EndpointModel endpoint = null)
        {
            return (endpoint ?? _applicationState.ApplicationEndpoint).ConnectToHistoryCalls();
        }

        public async Task PersistAllHistoryCalls(EndpointModel endpoint = null)
        {
            await (endpoint ?? _applicationState.ApplicationEndpoint).PersistHistoryState();
        }

        public async Task RestoreHistory(CultureInfo culture = null, EndpointModel endpoint = null)
        {
            // Calls are read from the store first, then handed to the endpoint to rebuild its
            // history state.
            var calls = await _persistenceService.RestoreHistoryCallsAsync();
            (endpoint ?? _applicationState.ApplicationEndpoint).RestoreHistoryState(calls);
        }

        /// <summary>
        /// Removes every history entry on the endpoint and from the store.
        /// </summary>
        public void ClearHistory(EndpointModel endpoint = null)
        {
            (endpoint ?? _applicationState.ApplicationEndpoint).DeleteAllHistoryCalls();
        }
    }
}
