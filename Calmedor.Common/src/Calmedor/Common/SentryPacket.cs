using SharpRaven.Data;

namespace Calmedor.Common
{
    public partial class SentryLogger
    {
        /// <summary>
        /// One queued report: the built JSON packet, its backup file path, and the originating
        /// message when there is one.
        /// </summary>
        private class SentryPacket
        {
            private JsonPacket packet;

            private string failedLogFolder;

            /// <summary>
            /// Null for packets reloaded from disk, since only the packet JSON is saved.
            /// </summary>
            private SentryMessage sentryMessage;

            public JsonPacket Packet
            {
                get
                {
                    return packet;
                }
                set
                {
                    packet = value;
                }
            }

            /// <summary>
            /// Despite its name, holds a file path; null when no backup folder was set.
            /// </summary>
            public string FailedLogFolder
            {
                get
                {
                    return failedLogFolder;
                }
                set
                {
                    failedLogFolder = value;
                }
            }

            public SentryMessage SentryMessage
            {
                get
                {
                    return sentryMessage;
                }
                set
                {
                    sentryMessage = value;
                }
            }
        }
    }
}
