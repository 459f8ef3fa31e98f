using System;
using System.IO;

namespace MinoTec.PjsuaClasses
{
    /// <summary>
    /// A wav file played through the SIP stack's conference bridge, once or in a loop.
    /// </summary>
    public class SipAudioMediaPlayer : AudioMediaPlayer
    {
        /// <summary>
        /// The stack's option that plays a file once instead of looping.
        /// </summary>
        private const uint NoLoopOption = 1;

        private AudioMedia _sink;

        /// <summary>
        /// Opens the file; a missing file throws.
        /// </summary>
        public SipAudioMediaPlayer(string fileName, bool isLooping)
        {
            FileName = fileName;
            createPlayer(fileName, isLooping ? 0 : NoLoopOption);
        }

        public string FileName { get; }

        /// <summary>
        /// A sound of the app given by name is one of the wav files beside the executable; a rooted
        /// path is taken as it is.
        /// </summary>
        public static string GetSoundPath(string soundName) =>
            Path.IsPathRooted(soundName) ? soundName : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, soundName);

        public void Play(AudioMedia sink)
        {
            _sink = sink;
            startTransmit(sink);
        }

        public override void Dispose()
        {
            try
            {
                if (_sink != null)
                    stopTransmit(_sink);
            }
            catch (Exception)
            {
                // The bridge went with a destroyed library; there is nothing to disconnect.
            }
            _sink = null;
            base.Dispose();
        }
    }
}
