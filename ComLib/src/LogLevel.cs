namespace ComLib
{
    /// <summary>
    /// Each log entry has a corresponding log level
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Protocol output, high details
        /// </summary>
        Debug,
        
        /// <summary>
        /// Less details
        /// </summary>
        Info,
        
        /// <summary>
        /// Something's wrong but the library wasn't stopped
        /// </summary>
        Warning,
       
        /// <summary>
        /// An exception occured and the library has stopped
        /// </summary>
        Error
    }
}
