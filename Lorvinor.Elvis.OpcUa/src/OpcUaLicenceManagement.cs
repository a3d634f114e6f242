/*
 * Holds the licence activation call that the process driver makes first in Open.
 */
using Lorvinor.Elvis.Server;

namespace Lorvinor.Elvis.OpcUa
{
    public static class OpcUaLicenceManagement
    {
        public static void ActivateLicenceKey()
        {
        }
    }
}
