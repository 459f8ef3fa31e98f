using System;
using System.Reactive.Linq;
using System.Windows;
using ReactiveUI;
using MinoTec.Models.ApplicationState;
using MinoTec.ViewModels;

namespace MinoTec.Views.ApplicationSettings
{
    /// <summary>
    /// The settings window: devices, codecs, VAD and echo, sounds, auto-answer, restricted
    /// incoming calls, log file, language and start with the system.
    /// </summary>
    public partial class ApplicationSettingsWindow : ReactiveWindow<ApplicationSettingsViewModel>
    {
        public ApplicationSettingsWindow(IApplicationState applicationState)
        {
            InitializeComponent();
            ViewModel = new ApplicationSettingsViewModel(applicationState);
            DataContext = ViewModel;
            // A failed save is shown by SaveButton_OnClick; observed here, it does not also reach
            // ReactiveUI's default handler, which would end the application.
            ViewModel.Save.ThrownExceptions.Subscribe(_ => { });
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The window closes once the settings are stored and applied; a failure is shown and the
        /// window stays open.
        /// </summary>
        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            SaveButton.IsEnabled = false;
            ViewModel.Save.Execute()
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(
                    _ => Close(),
                    exception =>
                    {
                        SaveButton.IsEnabled = true;
                        MessageBox.Show(exception.Message, "Settings were not saved");
                    });
        }
    }
}
