/*
 * Builds the settings window's choices and starting selections, and saves them. Audio devices are
 * split by input and output counts, codecs come from the endpoint, languages from the enum and
 * ring sounds from the .wav files beside the application. The selections start from the endpoint's
 * current settings and from the application state. Save runs SaveAsync, which copies the
 * selections into an ApplicationSettingsModel, stores it, switches start with the system and then
 * applies that same model. Devices are matched on both name and driver, through FindDevice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.util.AppSettingsEnums;
using MinoTec.util.Localization;

namespace MinoTec.ViewModels
{
    /// <summary>
    /// An audio device as the settings name it: by device name and driver name.
    /// </summary>
    public class AudioDeviceChoice
    {
        public AudioDeviceChoice(string name, string driver)
        {
            Name = name;
            Driver = driver;
        }

        public string Name { get; }
        public string Driver { get; }

        /// <summary>
        /// Lists that show the object without a template display only the device name; the driver
        /// is used only when matching a stored setting.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// The settings window's state: it starts from the settings in force and Save stores them and
    /// applies them to the endpoint and the application state.
    /// </summary>
    public class ApplicationSettingsViewModel : ReactiveObject
    {
        private readonly IApplicationState _applicationState;

        public ApplicationSettingsViewModel(IApplicationState applicationState)
        {
            _applicationState = applicationState;
            var endpoint = _applicationState.ApplicationEndpoint;

            var devices = endpoint.GetAudioDevs();
            // A device with both inputs and outputs becomes two separate choices, one in each
            // list.
            Microphones = devices.Where(dev => dev.inputCount > 0).Select(dev => new AudioDeviceChoice(dev.name, dev.driver)).ToList();
            Speakers = devices.Where(dev => dev.outputCount > 0).Select(dev => new AudioDeviceChoice(dev.name, dev.driver)).ToList();
            // SaveAsync hands this same list to PersistApplicationSettings.
            Codecs = endpoint.GetCodecs().Select(codec => new Codec(codec.codecId, codec.priority)).ToList();
            // Every value of the enum is offered.
            Languages = Enum.GetValues(typeof(Language)).Cast<Language>().ToList();
            // The ring sounds are the sound files beside the application, less the message sounds.
            RingSounds = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.wav")
                .Select(Path.GetFileName)
                .Where(name => name != "messagein.wav" && name != "messageout.wav")
                .ToList();

            var current = endpoint.GetCurrentSettings();
            // A stored device that is no longer present gives null, and a later save then stores
            // null for its name and driver.
            SelectedMicrophone = FindDevice(Microphones, current.Microphone, current.MicrophoneDriver);
            SelectedSpeaker = FindDevice(Speakers, current.Speaker, current.SpeakerDriver);
            // The calling device is picked from the output devices.
            SelectedCallingDevice = FindDevice(Speakers, current.CallingDevice, current.CallingDeviceDriver);
            IsVadEnabled = current.IsVadEnabled;
            IsEcEnabled = current.IsEcEnabled;
            IsSoundEventsEnabled = current.IsSoundEventsEnabled;
            AutoAnswer = current.AutoAnswer;
            RestrictIncoming = current.RestrictIncoming;
            // Without a stored ring sound, the first file in the order Directory.GetFiles returns
            // is used, or null when there is none.
            SoundNamePath = _applicationState.IncomingCallSound ?? RingSounds.FirstOrDefault();
            IsRandomAnswerWindowPosEnabled = _applicationState.IsAnswerWindowRandomPos;
            IsLogFileEnabled = _applicationState.IsLogFileEnabled;
            IsStartupEnabled = _applicationState.CheckIfStartupActive();
            // The language loads asynchronously and is set only when the load ran to completion;
            // on a fault or cancellation it keeps the enum's default value.
            _applicationState.PersistenceService.RestoreLanguageSetting()
                .ContinueWith(task => SelectedLanguage = task.Result, TaskContinuationOptions.OnlyOnRanToCompletion);

            // While a save runs, the command cannot be executed again, and its failures reach
            // ThrownExceptions.
            Save = ReactiveCommand.CreateFromTask(SaveAsync);
        }

        public List<AudioDeviceChoice> Microphones { get; }
        public List<AudioDeviceChoice> Speakers { get; }
        public List<Codec> Codecs { get; }
        public List<Language> Languages { get; }
        public List<string> RingSounds { get; }

        [Reactive] public AudioDeviceChoice SelectedMicrophone { get; set; }
        [Reactive] public AudioDeviceChoice SelectedSpeaker { get; set; }
        [Reactive] public AudioDeviceChoice SelectedCallingDevice { get; set; }
        [Reactive] public bool IsVadEnabled { get; set; }
        [Reactive] public bool IsEcEnabled { get; set; }
        [Reactive] public bool IsSoundEventsEnabled { get; set; }
        [Reactive] public string SoundNamePath { get; set; }
        [Reactive] public bool AutoAnswer { get; set; }
        [Reactive] public bool RestrictIncoming { get; set; }
        [Reactive] public bool IsRandomAnswerWindowPosEnabled { get; set; }
        [Reactive] public bool IsLogFileEnabled { get; set; }
        [Reactive] public Language SelectedLanguage { get; set; }
        [Reactive] public bool IsStartupEnabled { get; set; }

        public ReactiveCommand<Unit, Unit> Save { get; }

        /// <summary>
        /// Stores the settings, the codec priorities, the log option and the language, sets the
        /// start with the system, then applies the settings. The language takes effect at the
        /// next start.
        /// </summary>
        private async Task SaveAsync()
        {
            // A missing selection gives null for both its name and its driver.
            var settings = new ApplicationSettingsModel
            {
                Microphone = SelectedMicrophone?.Name,
                MicrophoneDriver = SelectedMicrophone?.Driver,
                Speaker = SelectedSpeaker?.Name,
                SpeakerDriver = SelectedSpeaker?.Driver,
                CallingDevice = SelectedCallingDevice?.Name,
                CallingDeviceDriver = SelectedCallingDevice?.Driver,
                IsVadEnabled = IsVadEnabled,
                IsEcEnabled = IsEcEnabled,
                IsSoundEventsEnabled = IsSoundEventsEnabled,
                SoundNamePath = SoundNamePath,
                AutoAnswer = AutoAnswer,
                RestrictIncoming = RestrictIncoming,
                IsRandomAnswerWindowPosEnabled = IsRandomAnswerWindowPosEnabled,
                IsLogFileEnabled = IsLogFileEnabled
            };

            var persistenceService = _applicationState.PersistenceService;
            // Each step is awaited in turn, so a failure here stops the later steps: neither start
            // with the system nor the endpoint is changed.
            await persistenceService.PersistApplicationSettings(settings, Codecs);
            await persistenceService.PersistLogOptions(IsLogFileEnabled);
            await persistenceService.PersistLanguageSetting(SelectedLanguage);

            if (IsStartupEnabled)
            {
                _applicationState.ActivateStartup();
            }
            else
            {
                _applicationState.DeactivateStartup();
            }

            // The settings are applied only after everything is stored, using the same model that
            // was persisted.
            await _applicationState.RestoreSettings(settings);
        }

        private static AudioDeviceChoice FindDevice(IEnumerable<AudioDeviceChoice> devices, string name, string driver)
        {
            // A device with the same name under another driver does not match, so the selection
            // stays null.
            return devices.FirstOrDefault(dev => dev.Name == name && dev.Driver == driver);
        }
    }
}
