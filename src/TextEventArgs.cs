using System;

namespace WelraRix.Eftpos.SmartConnect
{
    /// <summary>
    /// IsRecovery is true only for status updates from a timed poll started by GetTransResult. Log
    /// messages always carry false.
    /// </summary>
    public class TextEventArgs : EventArgs
    {
        /// <summary>
        /// Used as args for StatusUpdateEvent and LogEvent
        /// </summary>
        public TextEventArgs(String text, bool isRecovery)
        {
            Text = text;
            IsRecovery = isRecovery;
        }

        public String Text { get; private set; }
        public bool IsRecovery { get; private set; }
    }
}
