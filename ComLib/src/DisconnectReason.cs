namespace ComLib
{
    /// <summary>
    /// Reason of a disconnect
    /// </summary>
    public enum DisconnectReason
    {
        /// <summary>
        /// An error occurred
        /// </summary>
        Error = -1,

        /// <summary>
        /// Requested by the user
        /// </summary>
        User = 0,

        /// <summary>
        /// The connection timed out
        /// </summary>
        TimeOut = 1,

        /// <summary>
        /// An exception occurred
        /// </summary>
        Exception = 2,

        /// <summary>
        /// Authentication failed
        /// </summary>
        AuthFailed = 3,

        /// <summary>
        /// The VPN adapter could not be found
        /// </summary>
        AdapterNotFound = 4,

        /// <summary>
        /// The reason is not known
        /// </summary>
        Unknown = 5,

        /// <summary>
        /// No reason has been set
        /// </summary>
        None = 6
    }
}
