using System;
using MinoTec.util;

namespace MinoTec.PjsuaClasses
{
    /// <summary>
    /// Plays the app's short sounds (messages) on the playback device through the SIP stack.
    /// </summary>
    public class SoundPlayer
    {
        private static readonly object PlayerLock = new object();

        /// <summary>
        /// The last sound's player stays alive until the next sound replaces it.
        /// </summary>
        private static SipAudioMediaPlayer _lastPlayer;

        /// <summary>
        /// A missing file or a stopped SIP stack is logged, not thrown.
        /// </summary>
        public void PlaySoundOnce(string fileName)
        {
            var endpoint = Endpoint.instance();
            if (endpoint == null)
                return;
            try
            {
                if (!endpoint.libIsThreadRegistered())
                    endpoint.libRegisterThread("SoundPlayer");
                var player = new SipAudioMediaPlayer(SipAudioMediaPlayer.GetSoundPath(fileName), false);
                lock (PlayerLock)
                {
                    _lastPlayer?.Dispose();
                    _lastPlayer = player;
                    player.Play(endpoint.audDevManager().getPlaybackDevMedia());
                }
            }
            catch (Exception e)
            {
                endpoint.utilLogWrite((int) LogLevelEnum.Debug, "SoundPlayer", $"Cannot play {fileName}: {e.Message}");
            }
        }
    }
}
