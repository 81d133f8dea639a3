using System.ServiceModel;

namespace ComLib
{
    /// <summary>
    /// Contract to provide log capacity
    /// </summary>
    [ServiceContract]
    public interface ILogCallback
    {
        /// <summary>
        /// Called when log comes
        /// </summary>
        /// <param name="messages">logs</param>
        [OperationContract(IsOneWay=true)]
        void MessagesLogged(LogEntry[] messages);
    }
}
