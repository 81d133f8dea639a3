namespace ComLib
{
    /// <summary>
    /// State of the VPN connection
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Not connected
        /// </summary>
        Disconnected,

        /// <summary>
        /// Connection is being established
        /// </summary>
        Connecting,

        /// <summary>
        /// Connected
        /// </summary>
        Connected,

        /// <summary>
        /// Connection is being closed
        /// </summary>
        Disconnecting,

        /// <summary>
        /// The state could not be determined
        /// </summary>
        Invalid
    }
}
