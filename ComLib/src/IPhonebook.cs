using System.ServiceModel;

namespace ComLib
{
    /// <summary>
    /// Contract that presents phonebook capacity
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IPhonebook
    {
        /// <summary>
        /// Provided by user to set the target path of the phonebook
        /// </summary>
        /// <param name="path">Phonebook path</param>
        [OperationContract]
        void SetPhoneBookPath(string path);
        /// <summary>
        /// Create a phonebook entry
        /// </summary>
        /// <param name="connectionName">Entry Name</param>
        /// <param name="options">options for this entry</param>
        /// <param name="force">Whether should force overwrite</param>
        [OperationContract]
        void CreateEntry(string connectionName, EntryOption options, bool force);
        /// <summary>
        /// Update all VPN servers, which represents the PublicServer address that your server can be reached please refer to MSDN
        /// for more information, you can use [VPN ServerAddress].[VPN Suffix] to reach this server
        /// </summary>
        [OperationContract]
        void UpdateAllServer(string server);
        /// <summary>
        /// Force update all DNS options for PPTP Entry. You may want to refer to MSDN for details.
        /// </summary>
        /// <param name="options">Options to use</param>
        [OperationContract]
        void UpdateAllDNS(DNSOptions options);
        /// <summary>
        /// Get all connection names of current phonebook.
        /// </summary>
        /// <returns>Connection Names</returns>
        [OperationContract]
        string[] GetConnectionNames();
    }
}
