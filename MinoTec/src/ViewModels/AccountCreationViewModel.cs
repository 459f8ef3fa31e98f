/*
 * Holds the entry form for a new SIP account and turns it into one account creation call. Each
 * change of the login is tested by an ISipUriCoder, taken from the Splat locator when none is
 * passed in. That result drives IsPBX, which in turn overwrites ServerName. Saving maps the chosen
 * transport text to a transport constant and hands every field to the account manager of the
 * shared application state.
 */
using System.Collections.Generic;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using MinoTec.Models.ApplicationState;
using MinoTec.Services;
using MinoTec;

namespace MinoTec.ViewModels
{
    public class AccountCreationViewModel : ReactiveObject
    {
        [Reactive] public string ServerName { get; set; }
        [Reactive] public string UserLogin { get; set; }
        [Reactive] public string UserPassword { get; set; }
        [Reactive] public bool IsRememberDetails { get; set; }
        [Reactive] public bool IsEnableSTUN { get; set; }

        public List<string> TransportTypes { get; set; } 

        [Reactive] public string SelectedTransport { get; set; }
        [Reactive] public bool IsPBX { get; set; }

        public ReactiveCommand<Unit, Unit> Save { get; set; }

        private IApplicationState _applicationState;
        private ISipUriCoder _sipUriCoder;

        public AccountCreationViewModel(IApplicationState applicationState, ISipUriCoder sipUriCoder = null)
        {
            _applicationState = applicationState;
            _sipUriCoder = sipUriCoder ?? (ISipUriCoder)Splat.Locator.Current.GetService(typeof(ISipUriCoder));
            TransportTypes = new List<string> { "UDP", "TCP" };
            SelectedTransport = "UDP";

            // A blank login counts as not PBX. Each change of IsPBX, the first one included, sets
            // the server.
            this.WhenAnyValue(x => x.UserLogin,
                    userLogin => !string.IsNullOrWhiteSpace(userLogin) && IsNumberPBXType(userLogin))
                .BindTo(this, x => x.IsPBX);
            this.WhenAnyValue(x => x.IsPBX).Subscribe(Observer.Create<bool>(ChangePBXViewState));

            Save = ReactiveCommand.Create(HandleSave);
        }

        private void HandleSave()
        {
            var accountManager = _applicationState.AccountManager;
            // Any value other than "UDP", null included, maps to TCP; for example "TCP" gives
            // "PJSIP_TRANSPORT_TCP".
            var transport = SelectedTransport == "UDP" ? "PJSIP_TRANSPORT_UDP" : "PJSIP_TRANSPORT_TCP";
            // True only while the endpoint has no current account, so the first account created
            // becomes the current one and connects.
            var isDefault = _applicationState.ApplicationEndpoint.CurrentAccount == null;
            accountManager.CreateAccount(UserLogin, UserPassword, ServerName, IsRememberDetails, transport,
                IsEnableSTUN, isDefault, null);
        }

        private bool IsNumberPBXType(string userLogin)
        {
            // Only reached with a non-blank login, because the binding checks for blank text
            // before calling this.
            return _sipUriCoder.IsNumberPBXType(userLogin);
        }

        private void ChangePBXViewState(bool isPBX)

        {
            // A server name typed by the user is replaced whenever the login switches between PBX
            // and non-PBX numbers.
            ServerName = isPBX ? "pbx.win.voip-provider.example" : "sip.win.voip-provider.example";
        }
    }
}
