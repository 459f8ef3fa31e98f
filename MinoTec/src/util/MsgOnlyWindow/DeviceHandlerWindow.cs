/*
 * Hooks its own window handle to see WM_DEVICECHANGE messages and acts on node changes, arrivals
 * and completed removals. For each, it registers the window thread with the SIP library, refreshes
 * the device list and restores audio, through the call manager when an account is current or
 * through the application state otherwise. It then reports a lack of recording devices when no
 * audio device has inputs. The hook is added once the handle exists and removed when the window
 * closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using MinoTec.Models.ApplicationState;

namespace MinoTec.util.MsgOnlyWindow
{
    /// <summary>
    /// A hidden window that receives the system's device change messages. On a change the device
    /// list is refreshed and the audio restored, in a call too; when no microphone is left, the
    /// lack is notified.
    /// </summary>
    public class DeviceHandlerWindow : Window
    {
        /// <summary>
        /// The standard Win32 values of WM_DEVICECHANGE and the DBT event types it carries.
        /// </summary>
        private const int WmDeviceChange = 0x0219;
        private const int DbtDevNodesChanged = 0x0007;
        private const int DbtDeviceArrival = 0x8000;
        private const int DbtDeviceRemoveComplete = 0x8004;

        private readonly IApplicationState _applicationState;
        private HwndSource _hwndSource;

        public DeviceHandlerWindow(IApplicationState applicationState)
        {
            _applicationState = applicationState;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window's handle exists only from OnSourceInitialized on, so the hook cannot be
            // added earlier.
            _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _hwndSource?.AddHook(WndProc);
        }

        protected override void OnClosed(EventArgs e)
        {
            _hwndSource?.RemoveHook(WndProc);
            base.OnClosed(e);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WmDeviceChange)
            {
                // For WM_DEVICECHANGE, wParam holds the DBT event type.
                var eventType = wParam.ToInt32();
                if (eventType == DbtDevNodesChanged || eventType == DbtDeviceArrival || eventType == DbtDeviceRemoveComplete)
                {
                    HandleDeviceChange();
                }
            }
            // handled stays false, so the message goes on to the window's default processing.
            return IntPtr.Zero;
        }

        private void HandleDeviceChange()
        {
            try
            {
                // The window thread calls into the SIP library, which must know it.
                _applicationState.ApplicationEndpoint.LibRegisterThread("DeviceHandler");
                _applicationState.RefreshAllDevs();
                if (_applicationState.CurrentAccount != null)
                {
                    _applicationState.CallManager.TryRestoreAudioFlowInCall();
                }
                else
                {
                    _applicationState.RestoreAudio();
                }

                // A device counts as a microphone when its inputCount is above zero.
                if (!_applicationState.ApplicationEndpoint.GetAudioDevs().Any(dev => dev.inputCount > 0))
                {
                    _applicationState.ApplicationEndpoint.HandleLackOfRecordingDevices();
                }
            }
            catch (Exception exception)
            {
                // Errors stay inside the hook and are logged at level 2, the warning level of the
                // SIP stack's log.
                Endpoint.instance()?.utilLogWrite(2, "DeviceHandlerWindow", "Cannot handle device change: " + exception.Message);
            }
        }
    }
}
