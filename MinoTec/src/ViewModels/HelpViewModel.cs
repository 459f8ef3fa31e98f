using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Reflection;
using System.Reactive;
using Splat;
using MinoTec.Localization;
using MinoTec.Models.ApplicationState;

namespace MinoTec.ViewModels
{
    public class HelpViewModel : ReactiveObject
    {
        private IApplicationState _appState;
        [Reactive] public string NewVersion { get; set; }
        [Reactive] public bool IsNewVersionNewerThanCurrent { get; set; }
        public ReactiveCommand<Unit, Unit> TryToUpdate { get; set; }

        public HelpViewModel(IApplicationState appState)
        {
            _appState = appState;
            // ver is null until an update check answers. The update is offered only when it is
            // strictly newer than the running assembly's version.
            this.WhenAnyValue(x => x._appState.NewestAppVersion).Subscribe(ver =>
                {
                    NewVersion = Localization.Localization.NewVerAvailable + " " + ver?.ToString();
                    IsNewVersionNewerThanCurrent = ver > Assembly.GetExecutingAssembly().GetName().Version;
                }
                );
            // While the task runs, the command cannot be executed again.
            TryToUpdate = ReactiveCommand.CreateFromTask(appState.CheckAndInstallUpdates);
        }
    }
}
