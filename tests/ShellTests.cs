/*
 * Runs the shell's view models and the shared-files watcher against a fresh ApplicationState from
 * TestApp.Start, covering account creation from the form, the hand-off from a later launch, and
 * saving and restoring settings on the endpoint. Most outcomes land on other threads, so the tests
 * poll with TestApp.WaitFor. CreateDefaultAccount blocks until an account is current, and later
 * steps rely on that before reading CurrentAccount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Forms;
using MinoTec.Models;
using MinoTec.Models.ApplicationState;
using MinoTec.util.SystemNotify;
using MinoTec.ViewModels;
using Xunit;

namespace MinoTec.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// A new AccountCreationViewModel starts with this server, and CreateDefaultAccount
        /// registers against it; a login with an extension replaces it.
        /// </summary>
        private const string SipServer = "sip.win.voip-provider.example";

        private static void CreateDefaultAccount(ApplicationState state)
        {
            state.AccountManager.CreateAccount("100001", "alice-pass", SipServer, false, "PJSIP_TRANSPORT_UDP", false, true);
            // CreateAccount returns before the account is current, so without this wait later
            // reads of state.CurrentAccount could still see null.
            Assert.True(TestApp.WaitFor(() => state.CurrentAccount != null));
        }

        [Fact]
        public void SaveCreatesTheAccountAndAPbxLoginSwitchesTheServer()
        {
            var state = TestApp.Start();
            var creation = new AccountCreationViewModel(state, null);
            Assert.Equal(SipServer, creation.ServerName);

            // Only the login changes here, yet IsPBX turns on and ServerName moves off SipServer:
            // the extension after the hyphen drives both, as the next two assertions show.
            creation.UserLogin = "100001-101";
            creation.UserPassword = "alice-pass";
            creation.IsRememberDetails = true;
            Assert.True(creation.IsPBX);
            Assert.Equal("pbx.win.voip-provider.example", creation.ServerName);
            // Save completes before the account becomes current, which is why the checks after it
            // poll.
            creation.Save.Execute().Wait();

            Assert.True(TestApp.WaitFor(() => state.CurrentAccount?.SipUserName == "100001-101"));
            Assert.Equal("pbx.win.voip-provider.example", state.CurrentAccount.ServerName);
            Assert.Contains(state.NotifyIconList.OfType<ToolStripMenuItem>(), item => item.Text == "100001-101");
            // With IsRememberDetails set, the account is expected in the persisted list; the write
            // is asynchronous, so the restore is repeated until the entry shows up.
            Assert.True(TestApp.WaitFor(() =>
                state.PersistenceService.RestoreAccountsAsync().Result.Any(dto => dto.Username == "100001-101")));
        }

        [Fact]
        public void SharedFileOfALaterLaunchCallsTheNumberOrShowsTheWindow()
        {
            // No API answers here: an account detail arriving on a pool thread while the watcher's
            // thread places the call can leave the two threads waiting on each other's change
            // notifications.
            var state = TestApp.Start(apiAddress: "http://127.0.0.1:1");
            var mainViewModel = new MainWindowViewModel(state);
            state.MainWindowViewModel = mainViewModel;
            var requests = new List<bool>();
            // Requests are pushed from the watcher's thread while the test thread reads them, so
            // every access to the list takes its lock.
            mainViewModel.ShowWindowRequests.Subscribe(withDialpad => { lock (requests) requests.Add(withDialpad); });
            CreateDefaultAccount(state);

            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var watcher = new SharedFilesWatcher(state);
            // The folder is a new temporary path that does not exist yet; the writes below rely on
            // Run creating it.
            watcher.Run(folder);

            // Text that is not a number only asks for the window, with false as the dialpad flag;
            // the number written next places a call and asks with true.
            File.WriteAllText(Path.Combine(folder, "shared.txt"), "start");
            Assert.True(TestApp.WaitFor(() => { lock (requests) return requests.Contains(false); }));

            File.WriteAllText(Path.Combine(folder, "shared.txt"), "15550100002");
            // The call is made on the watcher's thread: it is current before its number is set.
            Assert.True(TestApp.WaitFor(() => state.CurrentAccount.CurrentCall?.ContactNumber?.Contains("15550100002") == true));
            lock (requests) Assert.Contains(true, requests);
            watcher.Dispose();
        }

        [Fact]
        public void SavedSettingsAreRestoredOntoTheEndpoint()
        {
            var state = TestApp.Start();
            CreateDefaultAccount(state);
            var settings = new ApplicationSettingsViewModel(state);
            // The last devices are picked so that the first ones, applied further down, differ,
            // and a successful restore shows as a change back.
            var microphone = settings.Microphones.Last();
            var speaker = settings.Speakers.Last();
            settings.SelectedMicrophone = microphone;
            settings.SelectedSpeaker = speaker;
            settings.SelectedCallingDevice = speaker;
            settings.IsEcEnabled = true;
            settings.IsVadEnabled = true;
            settings.AutoAnswer = true;
            settings.RestrictIncoming = true;
            settings.IsRandomAnswerWindowPosEnabled = true;
            settings.Save.Execute().Wait();
            // Save applies to the endpoint at once, not only to the store, as the VAD flag read
            // back shows.
            Assert.True(state.ApplicationEndpoint.GetCurrentSettings().IsVadEnabled);

            // Other settings in force, then the stored ones restored.
            state.ApplySettings(new ApplicationSettingsModel
            {
                Microphone = settings.Microphones.First().Name, MicrophoneDriver = settings.Microphones.First().Driver,
                Speaker = settings.Speakers.First().Name, SpeakerDriver = settings.Speakers.First().Driver
            });
            // A model without AutoAnswer turns auto-answer off, so the true read after
            // RestoreSettings can only come from the stored values.
            Assert.False(state.IsAutoAnswerActive);
            state.RestoreSettings().Wait();

            var applied = state.ApplicationEndpoint.GetCurrentSettings();
            Assert.Equal((microphone.Name, speaker.Name), (applied.Microphone, applied.Speaker));
            Assert.True(applied.IsEcEnabled);
            Assert.True(state.IsAutoAnswerActive);
            Assert.True(state.ApplicationEndpoint.IsRestrictingIncomingCalls);
            Assert.True(state.RestrictedIncoming);
            Assert.True(state.IsAnswerWindowRandomPos);

            // Restored while no account exists, as when the first run's account window is left,
            // they apply all the same.
            var fresh = TestApp.Start(false);
            // Start(false) keeps the store, so this second state reads what the first one saved.
            fresh.RestoreSettings().Wait();
            Assert.True(fresh.RestrictedIncoming);
        }

        [Fact]
        public void CallingDeviceChosenAgainAndTheRingSoundOutlastALibraryRestart()
        {
            var state = TestApp.Start();
            CreateDefaultAccount(state);
            const string speaker = "Speakers (Stand-in Audio)";
            const string headset = "Headset Earphone (Stand-in USB Audio)";
            ApplicationSettingsModel Choose(string callingDevice) => new ApplicationSettingsModel
            {
                Speaker = speaker, SpeakerDriver = "WMME", CallingDevice = callingDevice, CallingDeviceDriver = "WMME",
                SoundNamePath = "ring2.wav"
            };

            state.ApplySettings(Choose(headset));
            state.ApplySettings(Choose(speaker));
            // The speaker chosen as calling device leaves no separate calling device; choosing the
            // headset again must set one.
            Assert.Null(state.CallingDevice);
            state.ApplySettings(Choose(headset));
            Assert.NotNull(state.CallingDevice);

            // The restart must bring back both the calling device and the ring sound.
            state.ApplicationEndpoint.RestartPjsip();
            Assert.NotNull(state.CallingDevice);
            Assert.Equal("ring2.wav", state.ApplicationEndpoint.CurrentCallingSound);
        }
    }
}
