/*
 * Static wrappers over Tunnel.Service that bring the tunnel up or down and total the per-peer byte
 * counters.
 */
using System.IO;

namespace CalriFen
{
    public class TunnelController
    {
        public static void ToggleUp(string configFile)
        {
            Tunnel.Service.Add(configFile, true);
        }

        public static void ToggleDown(string configFile)
        {
            Tunnel.Service.Remove(true);
            try
            {
                // The config file is deleted after the tunnel is removed, and any failure is
                // ignored so ToggleDown still completes.
                File.Delete(configFile);
            }
            catch { }
        }

        public static void Halt()
        {
            Tunnel.Service.Remove(true);
        }

        public static ulong[] getTransferRates(string configFile)
        {
            var adapter = Tunnel.Service.GetAdapter(configFile);

            ulong rxBytes = 0;
            ulong txBytes = 0;

            // Sums the counters of every peer: peers with 100 and 50 received bytes give rxBytes
            // 150. The result holds received bytes first, then sent bytes.
            foreach (var peer in adapter.GetConfiguration().Peers)
            {
                rxBytes += peer.RxBytes;
                txBytes += peer.TxBytes;
            }

            return new[] { rxBytes, txBytes };
        }
    }
}
