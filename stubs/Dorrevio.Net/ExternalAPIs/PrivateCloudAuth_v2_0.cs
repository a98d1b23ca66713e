// Stand-in for the maker's Dorrevio.Net library: a plain stand-in for the identity service's admin token, a new random token each call.
using System;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2
{
    public static class PrivateCloudAuth_v2_0
    {
        public static string GetAdminAuthToken(bool forceNew)
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
