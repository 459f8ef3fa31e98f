namespace MinoTec.Models
{
    /// <summary>
    /// The settings of the settings window, stored as one record. Devices are named by device name
    /// and driver name.
    /// </summary>
    public class ApplicationSettingsModel
    {
        public string Speaker { get; set; }

        public string SpeakerDriver { get; set; }

        public string Microphone { get; set; }

        public string MicrophoneDriver { get; set; }

        /// <summary>
        /// The device that rings on an incoming call.
        /// </summary>
        public string CallingDevice { get; set; }

        public string CallingDeviceDriver { get; set; }

        public bool IsVadEnabled { get; set; }

        public bool IsEcEnabled { get; set; }

        /// <summary>
        /// The sound played on an incoming call.
        /// </summary>
        public string SoundNamePath { get; set; }

        public bool IsSoundEventsEnabled { get; set; }

        public bool AutoAnswer { get; set; }

        public bool RestrictIncoming { get; set; }

        public bool IsRandomAnswerWindowPosEnabled { get; set; }

        public bool IsLogFileEnabled { get; set; }
    }
}
