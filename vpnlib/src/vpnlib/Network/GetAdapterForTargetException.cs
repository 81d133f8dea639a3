#region Using Directives

using System;

#endregion Using Directives

namespace vpnlib.Network
{
    /// <summary>
    /// Represents the exception which is thrown when the adapter for a specific target can not be found.
    /// </summary>
    public class GetAdapterForTargetException : Exception
    {
        public GetAdapterForTargetException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
