/*
 * Holds one queued item: the JSON packet that is sent, the backup file deleted after a successful
 * send, and the originating SentryMessage.
 */
using SharpRaven.Data;

namespace Calmedor.Common
{
    public partial class SentryLogger
    {
        private class SentryPacket
        {
            private JsonPacket packet;

            private string backupFile;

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
            /// The packet's backup file; null when no backup folder was set.
            /// </summary>
            public string BackupFile
            {
                get
                {
                    return backupFile;
                }
                set
                {
                    backupFile = value;
                }
            }

            /// <summary>
            /// Null for packets reloaded from backup files; when set, SendMessage stores the
            /// returned event id in it.
            /// </summary>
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
