using System;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;
using MinoTec.PjsuaClasses;
using MinoTec.Services;
using MinoTec.Services.impl;
using MinoTec.util;

namespace MinoTec.Models
{
    /// <summary>
    /// One call of an account: making, ringing, answering, declining and hanging it up, hold,
    /// transfer, DTMF, a conference with a second call of the same account, and its audio. The
    /// state notifies, since the application state and the incoming-call dialog follow it.
    /// </summary>
    public class CallModel : ReactiveObject
    {
        private readonly ISipUriCoder _sipUriCoder;
        private CallModel _conferenceHost;
        private CallModel _conferenceMember;
        private bool _isConferenceConfirmed;
        private SipAudioMediaPlayer _ringPlayer;

        public CallModel(AccountModel accountModel, ISipUriCoder sipUriCoder = null)
        {
            AccountModel = accountModel;
            _sipUriCoder = sipUriCoder ?? Locator.Current.GetService<ISipUriCoder>();
        }

        /// <summary>
        /// A new call starts as started, an incoming one as incoming; it ends as ended.
        /// </summary>
        [Reactive] public CallStateEnum CallState { get; set; } = CallStateEnum.CallStarted;

        public AccountModel AccountModel { get; }

        public SipCall LinkedCall { get; private set; }

        /// <summary>
        /// The remote party's SIP URI.
        /// </summary>
        public string ContactNumber { get; private set; } = "";

        /// <summary>
        /// The call's audio on the SIP stack's bridge while its media is active.
        /// </summary>
        public AudioMedia RemoteAudioMedia { get; private set; }

        /// <summary>
        /// The timer that ends the call locally when the stack does not report the end in time;
        /// disposed when the call ends.
        /// </summary>
        public IDisposable CallEndTimerCancellation { get; set; }

        public bool IsCallHangUp { get; private set; }

        public bool IsCallDisposed { get; private set; }

        public bool IsVideoEnabled { get; set; }

        public bool IsOnHold { get; private set; }

        public int CallDuration => LinkedCall?.ConnectDurationSec ?? 0;

        /// <summary>
        /// Makes the stack's call: INVALID_ID for a new outgoing call, or the id of an incoming one.
        /// </summary>
        public void CreateCall(SipAccount account, int callId)
        {
            LinkedCall = new SipCall(account, this, callId);
            if (LinkedCall.IsIncoming)
            {
                ContactNumber = LinkedCall.RemoteUri;
                CallState = CallStateEnum.CallIncoming;
            }
        }

        public void MakeCall(string number, string serverName, string calledDid = "")
        {
            StartCall(number, serverName, calledDid, false);
        }

        public void MakeVideoCall(string number, string serverName)
        {
            StartCall(number, serverName, "", true);
        }

        /// <summary>
        /// Sends 180 and rings on the calling device (the speaker when there is none) while sounds
        /// are enabled.
        /// </summary>
        public void RingingCall()
        {
            TryCallOperation("ring", () => LinkedCall.answer(new CallOpParam(true) { statusCode = pjsip_status_code.PJSIP_SC_RINGING }));
            StartRinging();
        }

        public void AnswerCall()
        {
            Answer(false);
        }

        public void AnswerCallWithVideo()
        {
            Answer(true);
        }

        /// <summary>
        /// Refuses the incoming call with 603 Decline.
        /// </summary>
        public void DeclineCall()
        {
            StopRinging();
            LinkedCall.IsDeclined = true;
            TryCallOperation("decline", () => LinkedCall.hangup(new CallOpParam(true) { statusCode = pjsip_status_code.PJSIP_SC_DECLINE }));
        }

        /// <summary>
        /// Ends the call and a conference member with it.
        /// </summary>
        public void HangupCall()
        {
            IsCallHangUp = true;
            StopRinging();
            _conferenceMember?.HangupCall();
            _conferenceMember = null;
            TryCallOperation("hang up", () => LinkedCall.hangup(new CallOpParam(true)));
        }

        /// <summary>
        /// Puts the call on hold, or takes it off hold when it is held.
        /// </summary>
        public void SetCallHold()
        {
            if (IsOnHold)
            {
                var param = new CallOpParam(true);
                param.opt.flag = (uint) pjsua_call_flag.PJSUA_CALL_UNHOLD;
                TryCallOperation("unhold", () => LinkedCall.reinvite(param));
            }
            else
            {
                TryCallOperation("hold", () => LinkedCall.setHold(new CallOpParam(true)));
            }
        }

        public void BlindTransferCallTo(string number)
        {
            TryCallOperation("transfer", () => LinkedCall.xfer(_sipUriCoder.EncodeSipUri(number, AccountModel.ServerName), new CallOpParam(true)));
        }

        public void SendDialDtmf(string digits)
        {
            TryCallOperation("DTMF", () => LinkedCall.dialDtmf(digits));
        }

        /// <summary>
        /// Calls the number as a second call of the same account; its audio joins this call's once
        /// the member is confirmed.
        /// </summary>
        public void AddNewMemberToConference(string number)
        {
            _conferenceMember?.HangupCall();
            _isConferenceConfirmed = false;
            _conferenceMember = new CallModel(AccountModel, _sipUriCoder) { _conferenceHost = this };
            _conferenceMember.CreateCall(AccountModel.LinkedAccount, pjsua2.INVALID_ID);
            _conferenceMember.MakeCall(number, AccountModel.ServerName);
        }

        /// <summary>
        /// Connects the audio of both calls, at once or as soon as the member answers.
        /// </summary>
        public void ConfirmNewMember()
        {
            if (_conferenceMember == null)
                return;
            _isConferenceConfirmed = true;
            ConnectConference();
        }

        /// <summary>
        /// Hangs the member's call up.
        /// </summary>
        public void DeclineNewMember()
        {
            _conferenceMember?.HangupCall();
            _conferenceMember = null;
            _isConferenceConfirmed = false;
        }

        /// <summary>
        /// Disconnects the call's audio from the devices.
        /// </summary>
        public void TryStopAudioFlow()
        {
            var media = RemoteAudioMedia;
            if (media == null)
                return;
            try
            {
                var audioManager = AccountModel.Connection.AudDevManager;
                media.stopTransmit(audioManager.getPlaybackDevMedia());
                audioManager.getCaptureDevMedia().stopTransmit(media);
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "CallModel", "Cannot stop audio flow: " + e.Message);
            }
        }

        /// <summary>
        /// Connects the call's audio to the devices selected now.
        /// </summary>
        public void TryRestoreAudioFlow()
        {
            var media = RemoteAudioMedia;
            if (media == null)
                return;
            try
            {
                var audioManager = AccountModel.Connection.AudDevManager;
                media.startTransmit(audioManager.getPlaybackDevMedia());
                audioManager.getCaptureDevMedia().startTransmit(media);
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "CallModel", "Cannot restore audio flow: " + e.Message);
            }
        }

        /// <summary>
        /// Hangs up a call still going (it is recorded as any ended call) and releases the stack's
        /// call.
        /// </summary>
        public void DestroyCall()
        {
            CallEndTimerCancellation?.Dispose();
            StopRinging();
            if (LinkedCall != null && LinkedCall.isActive())
                HangupCall();
            LinkedCall?.Dispose();
            IsCallDisposed = true;
        }

        internal void SetCallState(CallStateEnum state)
        {
            CallState = state;
        }

        internal void OnCallConfirmed()
        {
            StopRinging();
            CallState = RemoteAudioMedia != null && !IsOnHold ? CallStateEnum.CallRunning : CallStateEnum.CallEstablished;
        }

        internal void OnAudioActive(AudioMedia media)
        {
            StopRinging();
            RemoteAudioMedia = media;
            IsOnHold = false;
            TryRestoreAudioFlow();
            if (CallState == CallStateEnum.CallEstablished || CallState == CallStateEnum.CallOnHold)
                CallState = CallStateEnum.CallRunning;
            (_conferenceHost ?? this).ConnectConference();
        }

        internal void OnLocalHold()
        {
            IsOnHold = true;
            CallState = CallStateEnum.CallOnHold;
        }

        /// <summary>
        /// The end of the call: ringing stops, a conference member is hung up, a ringing incoming
        /// call stops being the account's incoming call, and the stack's call is released.
        /// </summary>
        internal void OnCallEnded()
        {
            StopRinging();
            RemoteAudioMedia = null;
            if (_conferenceMember != null)
            {
                _conferenceMember.HangupCall();
                _conferenceMember = null;
            }
            if (_conferenceHost?._conferenceMember == this)
                _conferenceHost._conferenceMember = null;

            CallState = CallStateEnum.CallEnded;
            CallEndTimerCancellation?.Dispose();
            if (AccountModel.IncomingCall == this)
            {
                AccountModel.IsCallIncoming = false;
                AccountModel.IncomingCall = null;
            }

            LinkedCall.Dispose();
            IsCallDisposed = true;
        }

        private void ConnectConference()
        {
            var memberMedia = _conferenceMember?.RemoteAudioMedia;
            if (!_isConferenceConfirmed || RemoteAudioMedia == null || memberMedia == null)
                return;
            try
            {
                RemoteAudioMedia.startTransmit(memberMedia);
                memberMedia.startTransmit(RemoteAudioMedia);
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "CallModel", "Cannot connect conference: " + e.Message);
            }
        }

        private void StartCall(string number, string serverName, string calledDid, bool isVideo)
        {
            ContactNumber = _sipUriCoder.EncodeSipUri(number, serverName);
            LinkedCall.RemoteUri = ContactNumber;
            LinkedCall.CalledDid = calledDid ?? "";
            IsVideoEnabled = isVideo;
            var param = new CallOpParam(true);
            param.opt.audioCount = 1;
            param.opt.videoCount = isVideo ? 1u : 0u;
            try
            {
                new CallServiceImpl().MakeCall(LinkedCall, ContactNumber, param);
            }
            catch (Exception)
            {
                // Logged by the call service; the call never started.
                CallState = CallStateEnum.CallEnded;
            }
        }

        private void Answer(bool isVideo)
        {
            StopRinging();
            var param = new CallOpParam(true) { statusCode = pjsip_status_code.PJSIP_SC_OK };
            param.opt.audioCount = 1;
            param.opt.videoCount = isVideo ? 1u : 0u;
            TryCallOperation("answer", () => LinkedCall.answer(param));
        }

        private void StartRinging()
        {
            var endpoint = AccountModel.Connection;
            if (!endpoint.IsSoundEnabled)
                return;
            try
            {
                var soundName = string.IsNullOrWhiteSpace(endpoint.CurrentCallingSound) ? "ring.wav" : endpoint.CurrentCallingSound;
                var player = new SipAudioMediaPlayer(SipAudioMediaPlayer.GetSoundPath(soundName), true);
                player.Play(GetRingingDevice(endpoint));
                endpoint.MediaPlayer?.Dispose();
                endpoint.MediaPlayer = player;
                _ringPlayer = player;
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "CallModel", "Cannot play the ring: " + e.Message);
            }
        }

        /// <summary>
        /// The calling device, opened on first use; the speaker when there is none or it cannot be
        /// opened.
        /// </summary>
        private static AudioMedia GetRingingDevice(EndpointModel endpoint)
        {
            var extraDevice = endpoint.ExtraDevice;
            if (extraDevice != null)
            {
                try
                {
                    if (!extraDevice.isOpened())
                        extraDevice.open();
                    return extraDevice;
                }
                catch (Exception e)
                {
                    Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "CallModel", "Cannot open the calling device: " + e.Message);
                }
            }

            return endpoint.AudDevManager.getPlaybackDevMedia();
        }

        private void StopRinging()
        {
            var player = _ringPlayer;
            if (player == null)
                return;
            _ringPlayer = null;
            var endpoint = AccountModel.Connection;
            if (endpoint.MediaPlayer == player)
                endpoint.MediaPlayer = null;
            player.Dispose();
        }

        private void TryCallOperation(string operation, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "CallModel", $"Cannot {operation} the call: " + e.Message);
            }
        }
    }
}
