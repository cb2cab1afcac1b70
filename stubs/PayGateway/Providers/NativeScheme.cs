// Gateway side of the stand-in crypto scheme of the native SDK stand-ins (stubs/PayNative/paynative.h, where the
// scheme is written out): group p = 2^61-1, g = 37, keys as 16 hex digits, SHA-256, Schnorr-style sign/verify,
// seal/open to a public key and a symmetric box with tag. Used by the JH2 (CCBMisSdk) and lsy2 (SADK.CMBC) stand-ins.
using System;
using System.Security.Cryptography;
using System.Text;

namespace PayGateway.Providers
{
    internal static class NativeScheme
    {
        private const ulong P = 0x1FFFFFFFFFFFFFFFUL;
        private const ulong G = 37;
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        private static ulong MulMod(ulong a, ulong b, ulong m)
        {
            ulong r = 0;
            a %= m;
            while (b != 0)
            {
                if ((b & 1) != 0) { r += a; if (r >= m) r -= m; }
                a += a; if (a >= m) a -= m;
                b >>= 1;
            }
            return r;
        }

        public static ulong PowMod(ulong b, ulong e)
        {
            ulong r = 1;
            b %= P;
            while (e != 0)
            {
                if ((e & 1) != 0) r = MulMod(r, b, P);
                b = MulMod(b, b, P);
                e >>= 1;
            }
            return r;
        }

        public static byte[] RandomBytes(int n)
        {
            byte[] b = new byte[n];
            Rng.GetBytes(b);
            return b;
        }

        public static ulong RandomExp()
        {
            return BitConverter.ToUInt64(RandomBytes(8), 0) % (P - 3) + 2;
        }

        public static ulong PublicKey(ulong x)
        {
            return PowMod(G, x);
        }

        private static byte[] Be64(ulong v)
        {
            byte[] b = new byte[8];
            for (int i = 0; i < 8; i++) b[i] = (byte)(v >> (56 - 8 * i));
            return b;
        }

        private static ulong Rd64(byte[] b, int off)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v = v << 8 | b[off + i];
            return v;
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] Unhex(string s)
        {
            if (s == null || s.Length % 2 != 0) return null;
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                if (!byte.TryParse(s.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber, null, out b[i])) return null;
            return b;
        }

        /// <summary>16 hex digits → key (0 = not a key)</summary>
        public static ulong ParseKey(string hex)
        {
            byte[] b = hex != null && hex.Length == 16 ? Unhex(hex) : null;
            return b == null ? 0 : Rd64(b, 0);
        }

        public static string KeyHex(ulong v)
        {
            return Hex(Be64(v));
        }

        private static byte[] Sha256(params byte[][] parts)
        {
            using (SHA256 sha = SHA256.Create())
            {
                foreach (byte[] p in parts) sha.TransformBlock(p, 0, p.Length, null, 0);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return sha.Hash;
            }
        }

        public static byte[] Hmac(byte[] key, byte[] data)
        {
            using (HMACSHA256 h = new HMACSHA256(key)) return h.ComputeHash(data);
        }

        private static ulong Challenge(ulong r, byte[] m)
        {
            return Rd64(Sha256(Be64(r), m), 0) % (P - 1);
        }

        public static byte[] Sign(ulong x, byte[] m)
        {
            ulong k = RandomExp(), e = Challenge(PowMod(G, k), m), xe = MulMod(x, e, P - 1);
            ulong s = k >= xe ? k - xe : k + (P - 1) - xe;
            byte[] sig = new byte[16];
            Array.Copy(Be64(e), 0, sig, 0, 8);
            Array.Copy(Be64(s), 0, sig, 8, 8);
            return sig;
        }

        public static bool Verify(ulong y, byte[] m, byte[] sig)
        {
            if (y == 0 || sig == null || sig.Length != 16) return false;
            ulong e = Rd64(sig, 0), s = Rd64(sig, 8);
            return Challenge(MulMod(PowMod(G, s), PowMod(y, e), P), m) == e;
        }

        private static void Stream(byte[] key, byte[] nonce, byte[] data, int off, int n)
        {
            for (int i = 0; i < n; i += 32)
            {
                int ctr = i / 32;
                byte[] ks = Sha256(key, nonce, new[] { (byte)(ctr >> 24), (byte)(ctr >> 16), (byte)(ctr >> 8), (byte)ctr });
                for (int j = 0; j < 32 && i + j < n; j++) data[off + i + j] ^= ks[j];
            }
        }

        /// <summary>box with a 32-byte key: nonce(8) || ct || tag(16)</summary>
        public static byte[] Box(byte[] key, byte[] m)
        {
            byte[] nonce = RandomBytes(8), outb = new byte[m.Length + 24];
            Array.Copy(nonce, outb, 8);
            Array.Copy(m, 0, outb, 8, m.Length);
            Stream(key, nonce, outb, 8, m.Length);
            Array.Copy(Hmac(key, Sub(outb, 0, 8 + m.Length)), 0, outb, 8 + m.Length, 16);
            return outb;
        }

        /// <summary>opens a box; null when the tag does not match</summary>
        public static byte[] Unbox(byte[] key, byte[] box)
        {
            if (box == null || box.Length < 24) return null;
            byte[] tag = Hmac(key, Sub(box, 0, box.Length - 16));
            for (int i = 0; i < 16; i++) if (tag[i] != box[box.Length - 16 + i]) return null;
            byte[] m = Sub(box, 8, box.Length - 24);
            Stream(key, Sub(box, 0, 8), m, 0, m.Length);
            return m;
        }

        /// <summary>box keyed by a text key (the JH2 work key): K = SHA-256(key)</summary>
        public static byte[] KeyOf(string key)
        {
            return Sha256(Encoding.UTF8.GetBytes(key));
        }

        private static byte[] KemKey(ulong shared)
        {
            return Sha256(Encoding.ASCII.GetBytes("PAYSTUB"), Be64(shared));
        }

        public static byte[] Seal(ulong y, byte[] m)
        {
            ulong k = RandomExp();
            byte[] box = Box(KemKey(PowMod(y, k)), m), outb = new byte[box.Length + 8];
            Array.Copy(Be64(PowMod(G, k)), outb, 8);
            Array.Copy(box, 0, outb, 8, box.Length);
            return outb;
        }

        public static byte[] Open(ulong x, byte[] sealedData)
        {
            if (sealedData == null || sealedData.Length < 32) return null;
            return Unbox(KemKey(PowMod(Rd64(sealedData, 0), x)), Sub(sealedData, 8, sealedData.Length - 8));
        }

        private static byte[] Sub(byte[] b, int off, int n)
        {
            byte[] r = new byte[n];
            Array.Copy(b, off, r, 0, n);
            return r;
        }
    }
}
