/*
 * Generates a WireGuard key pair by having the native tunnel library fill two raw key buffers,
 * then stores both keys as read-only Base64 strings.
 */
using System;
using System.Runtime.InteropServices;

namespace Tunnel
{
    public class Keypair
    {
        public readonly string Public;
        public readonly string Private;

        [DllImport("tunnel.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WireGuardGenerateKeypair(byte[] publicKey, byte[] privateKey);

        public Keypair(string pub, string priv)
        {
            this.Public = pub;
            this.Private = priv;
        }

        public static Keypair Generate()
        {
            // Each buffer is 32 bytes, the size of a Curve25519 key, so each key encodes to a
            // 44-character Base64 string.
            byte[] pub = new byte[32], priv = new byte[32];
            WireGuardGenerateKeypair(pub, priv);
            return new Keypair(Convert.ToBase64String(pub), Convert.ToBase64String(priv));
        }
    }
}
