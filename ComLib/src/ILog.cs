using System.ServiceModel;

namespace ComLib
{
    /// <summary>
    /// Logging interface
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface ILog
    {
        /// <summary>
        /// Initializes the log manager should be the first call
        /// </summary>
        /// <param name="path">Path to log file. Overwrites this file every time</param>
        /// <param name="level">Log level</param>
        [OperationContract]
        void Init(string path, LogLevel level);

        /// <summary>
        /// Generic logging method
        /// </summary>
        /// <param name="entry"></param>
        [OperationContract(IsOneWay = true)]
        void LogMessage(LogEntry entry);

        /// <summary>
        /// Pings the service (blocks)
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        bool Ping();
    }
}
