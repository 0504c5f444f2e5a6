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
            Tunnel.Driver.Adapter adapter = null;
            if (adapter == null) adapter = Tunnel.Service.GetAdapter(configFile);

            ulong rxBytes = 0;
            ulong txBytes = 0;

            foreach (var PeerConfig in adapter.GetConfiguration().Peers)
            {
                rxBytes += PeerConfig.RxBytes;
                txBytes += PeerConfig.TxBytes;
            }

            ulong[] rates = { rxBytes, txBytes };

            return rates;
        }
    }
}
