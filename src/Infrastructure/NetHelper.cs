using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Fenriro.Infrastructure.Common.Helper
{
    public static class NetHelper
    {
        /// <summary>
        /// The first TCP port between the two bounds, in either order, that no listener on this
        /// machine uses; 0 when all are taken.
        /// </summary>
        public static int GetAvailablePort(int bound1, int bound2)
        {
            var used = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Select(e => e.Port).ToHashSet();
            for (var port = Math.Min(bound1, bound2); port <= Math.Max(bound1, bound2); port++)
            {
                if (!used.Contains(port)) return port;
            }
            return 0;
        }
    }
}
