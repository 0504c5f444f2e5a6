/*
 * Reads a WireGuard adapter's interface and peers through wireguard.dll. The handle opened by the
 * constructor is closed when the adapter is collected.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Tunnel.Driver
{
    public class Peer
    {
        public ulong TxBytes;
        public ulong RxBytes;
    }

    public class Interface
    {
        public Peer[] Peers;
    }

    public class Adapter
    {
        private const int ErrorMoreData = 234;
        /// <summary>
        /// Byte sizes that GetConfiguration walks the returned buffer with: one fixed header, then
        /// for each peer a fixed record followed by one entry per allowed IP.
        /// </summary>
        private const int InterfaceSize = 80, PeerSize = 136, AllowedIPSize = 24;

        [DllImport("wireguard.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr WireGuardOpenAdapter(string name);

        [DllImport("wireguard.dll", SetLastError = true)]
        private static extern bool WireGuardGetConfiguration(IntPtr adapter, [Out] byte[] config, ref uint bytes);

        [DllImport("wireguard.dll")]
        private static extern void WireGuardCloseAdapter(IntPtr adapter);

        private readonly IntPtr handle;

        public Adapter(string name)
        {
            handle = WireGuardOpenAdapter(name);
            if (handle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        ~Adapter()
        {
            if (handle != IntPtr.Zero)
                WireGuardCloseAdapter(handle);
        }

        public Interface GetConfiguration()
        {
            // The first call asks for only the header size; the loop relies on the call writing
            // the size it needs into bytes when it fails with ErrorMoreData, so the next pass
            // allocates a buffer that large. Any other failure throws with the call's error code.
            uint bytes = InterfaceSize;
            byte[] buffer;
            while (!WireGuardGetConfiguration(handle, buffer = new byte[bytes], ref bytes))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorMoreData)
                    throw new Win32Exception(error);
            }
            // The uint at offset 72 of the header sets the peer count, and the first peer record
            // starts right after the header.
            var peers = new Peer[BitConverter.ToUInt32(buffer, 72)];
            for (int i = 0, offset = InterfaceSize; i < peers.Length; ++i)
            {
                peers[i] = new Peer { TxBytes = BitConverter.ToUInt64(buffer, offset + 104), RxBytes = BitConverter.ToUInt64(buffer, offset + 112) };
                // A peer's record length varies with the allowed-IP count read at offset 128: a
                // peer at offset 80 with 2 allowed IPs puts the next peer at 80 + 136 + 24 * 2 =
                // 264.
                offset += PeerSize + AllowedIPSize * (int)BitConverter.ToUInt32(buffer, offset + 128);
            }
            return new Interface { Peers = peers };
        }
    }
}
