using System;
using Splat;
using MinoTec.Models;
using MinoTec.Services;
using MinoTec.util;

namespace MinoTec.PjsuaClasses
{
    /// <summary>
    /// The SIP stack's call of a CallModel. Its callbacks drive the model's state and audio, and a
    /// call that ends is recorded in the history once.
    /// </summary>
    public class SipCall : Call
    {
        private int _connectDuration;
        private bool _isRecorded;

        /// <summary>
        /// An id of an incoming call binds the object to that call; INVALID_ID makes an outgoing
        /// call object. A call without a model (refused) is not recorded.
        /// </summary>
        public SipCall(SipAccount account, CallModel model, int callId = pjsua2.INVALID_ID) : base(account, callId)
        {
            AccountModel = account.AccountModel;
            Model = model;
            IsIncoming = callId != pjsua2.INVALID_ID;
            if (!IsIncoming)
                return;
            var info = getInfo();
            RemoteUri = info.remoteUri;
            var sipUriCoder = Locator.Current.GetService<ISipUriCoder>();
            var calledNumber = sipUriCoder.GetNumberFromSipUri(info.localUri);
            CalledDid = calledNumber == AccountModel.SipUserName ? "" : calledNumber;
        }

        public AccountModel AccountModel { get; }

        public CallModel Model { get; }

        public bool IsIncoming { get; }

        /// <summary>
        /// True once the call was confirmed (answered by either side).
        /// </summary>
        public bool WasAnswered { get; private set; }

        /// <summary>
        /// True when the user declined the incoming call.
        /// </summary>
        public bool IsDeclined { get; internal set; }

        public string RemoteUri { get; internal set; } = "";

        /// <summary>
        /// The number that was called for an incoming call when it is not the account's own; for an
        /// outgoing call, the one it was made through.
        /// </summary>
        public string CalledDid { get; internal set; } = "";

        /// <summary>
        /// Seconds since the call was confirmed; after the call, its final duration.
        /// </summary>
        public int ConnectDurationSec
        {
            get
            {
                try
                {
                    if (isActive())
                        _connectDuration = getInfo().connectDuration.sec;
                }
                catch (Exception)
                {
                    // The call ended in between; the last known duration stands.
                }

                return _connectDuration;
            }
        }

        public override void onCallState(OnCallStateParam prm)
        {
            CallInfo info;
            try
            {
                info = getInfo();
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "SipCall", "Cannot read call state: " + e.Message);
                return;
            }

            _connectDuration = info.connectDuration.sec;
            Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Debug, "SipCall",
                $"Call {info.id} to {info.remoteUri}: {info.stateText} {(int) info.lastStatusCode}");
            switch (info.state)
            {
                case pjsip_inv_state.PJSIP_INV_STATE_CALLING:
                    Model?.SetCallState(CallStateEnum.CallStarted);
                    break;
                case pjsip_inv_state.PJSIP_INV_STATE_INCOMING:
                case pjsip_inv_state.PJSIP_INV_STATE_EARLY:
                    Model?.SetCallState(IsIncoming ? CallStateEnum.CallIncoming : CallStateEnum.CallConnecting);
                    break;
                case pjsip_inv_state.PJSIP_INV_STATE_CONNECTING:
                    Model?.SetCallState(CallStateEnum.CallConnecting);
                    break;
                case pjsip_inv_state.PJSIP_INV_STATE_CONFIRMED:
                    WasAnswered = true;
                    Model?.OnCallConfirmed();
                    break;
                case pjsip_inv_state.PJSIP_INV_STATE_DISCONNECTED:
                    OnCallDisconnected();
                    break;
            }
        }

        /// <summary>
        /// Active audio is connected to the selected devices; audio on local hold puts the model on
        /// hold.
        /// </summary>
        public override void onCallMediaState(OnCallMediaStateParam prm)
        {
            if (Model == null)
                return;
            try
            {
                var info = getInfo();
                foreach (var media in info.media)
                {
                    if (media.type != pjmedia_type.PJMEDIA_TYPE_AUDIO)
                        continue;
                    if (media.status == pjsua_call_media_status.PJSUA_CALL_MEDIA_ACTIVE ||
                        media.status == pjsua_call_media_status.PJSUA_CALL_MEDIA_REMOTE_HOLD)
                    {
                        Model.OnAudioActive(getAudioMedia((int) media.index));
                    }
                    else if (media.status == pjsua_call_media_status.PJSUA_CALL_MEDIA_LOCAL_HOLD)
                    {
                        Model.OnLocalHold();
                    }
                }
            }
            catch (Exception e)
            {
                Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "SipCall", "Cannot connect call audio: " + e.Message);
            }
        }

        /// <summary>
        /// An incoming call that was never answered, nor declined by the user, is announced as
        /// missed.
        /// </summary>
        private void OnCallDisconnected()
        {
            if (Model == null)
                return;
            if (!_isRecorded)
            {
                _isRecorded = true;
                try
                {
                    AccountModel.Connection.AddCallToHistory(this, IsIncoming, IsIncoming && !WasAnswered && !IsDeclined);
                }
                catch (Exception e)
                {
                    Endpoint.instance()?.utilLogWrite((int) LogLevelEnum.Error, "SipCall", "Cannot record call: " + e.Message);
                }
            }

            Model.OnCallEnded();
        }
    }
}
