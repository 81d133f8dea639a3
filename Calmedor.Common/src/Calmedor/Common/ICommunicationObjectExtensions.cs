/*
 * Extension methods that close or open a WCF communication object without letting the failure
 * escape: a failed Close falls back to Abort, and a failed Open tears the object down and returns
 * false.
 */
using System;
using System.ServiceModel;

namespace Calmedor.Common
{
    public static class ICommunicationObjectExtensions
    {
        public static void SafeClose(this ICommunicationObject e)
        {
            if (e == null)
                throw new ArgumentNullException("CommunicationObject");

            try
            {
                e.Close();
            }
            catch (Exception)
            {
                e.Abort();
            }
        }

        public static bool TryOpen(this ICommunicationObject e)
        {
            if (e == null)
                throw new ArgumentNullException("CommunicationObject");

            try
            {
                e.Open();
                return true;
            }
            catch (Exception)
            {
                // A failed open goes through SafeClose, so the object is left closed or aborted
                // rather than half-open.
                e.SafeClose();
                return false;
            }
        }
    }
}
