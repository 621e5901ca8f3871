using System;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Pure-C# MD5 (RFC 1321) digest.
    ///
    /// <para>
    /// <see cref="computeHex(byte[], bool)"/> gives the 32-char hex form.
    /// Working state lives in method locals and the static tables are
    /// read-only, so concurrent calls are safe.
    /// </para>
    /// </summary>
    public static class CPLLCMD5
    {
        public static Action<string> onConsole;

        /// <summary>
        /// K[i] constants from RFC 1321 §3.4, stored XOR-ed with <c>0x5A5A5A5A</c>;
        /// the mask is removed at the point of use.
        /// </summary>
        private static readonly uint[] k =
        {
            0xd76aa478 ^ 0x5A5A5A5A, 0xe8c7b756 ^ 0x5A5A5A5A, 0x242070db ^ 0x5A5A5A5A, 0xc1bdceee ^ 0x5A5A5A5A,
            0xf57c0faf ^ 0x5A5A5A5A, 0x4787c62a ^ 0x5A5A5A5A, 0xa8304613 ^ 0x5A5A5A5A, 0xfd469501 ^ 0x5A5A5A5A,
            0x698098d8 ^ 0x5A5A5A5A, 0x8b44f7af ^ 0x5A5A5A5A, 0xffff5bb1 ^ 0x5A5A5A5A, 0x895cd7be ^ 0x5A5A5A5A,
            0x6b901122 ^ 0x5A5A5A5A, 0xfd987193 ^ 0x5A5A5A5A, 0xa679438e ^ 0x5A5A5A5A, 0x49b40821 ^ 0x5A5A5A5A,
            0xf61e2562 ^ 0x5A5A5A5A, 0xc040b340 ^ 0x5A5A5A5A, 0x265e5a51 ^ 0x5A5A5A5A, 0xe9b6c7aa ^ 0x5A5A5A5A,
            0xd62f105d ^ 0x5A5A5A5A, 0x02441453 ^ 0x5A5A5A5A, 0xd8a1e681 ^ 0x5A5A5A5A, 0xe7d3fbc8 ^ 0x5A5A5A5A,
            0x21e1cde6 ^ 0x5A5A5A5A, 0xc33707d6 ^ 0x5A5A5A5A, 0xf4d50d87 ^ 0x5A5A5A5A, 0x455a14ed ^ 0x5A5A5A5A,
            0xa9e3e905 ^ 0x5A5A5A5A, 0xfcefa3f8 ^ 0x5A5A5A5A, 0x676f02d9 ^ 0x5A5A5A5A, 0x8d2a4c8a ^ 0x5A5A5A5A,
            0xfffa3942 ^ 0x5A5A5A5A, 0x8771f681 ^ 0x5A5A5A5A, 0x6d9d6122 ^ 0x5A5A5A5A, 0xfde5380c ^ 0x5A5A5A5A,
            0xa4beea44 ^ 0x5A5A5A5A, 0x4bdecfa9 ^ 0x5A5A5A5A, 0xf6bb4b60 ^ 0x5A5A5A5A, 0xbebfbc70 ^ 0x5A5A5A5A,
            0x289b7ec6 ^ 0x5A5A5A5A, 0xeaa127fa ^ 0x5A5A5A5A, 0xd4ef3085 ^ 0x5A5A5A5A, 0x04881d05 ^ 0x5A5A5A5A,
            0xd9d4d039 ^ 0x5A5A5A5A, 0xe6db99e5 ^ 0x5A5A5A5A, 0x1fa27cf8 ^ 0x5A5A5A5A, 0xc4ac5665 ^ 0x5A5A5A5A,
            0xf4292244 ^ 0x5A5A5A5A, 0x432aff97 ^ 0x5A5A5A5A, 0xab9423a7 ^ 0x5A5A5A5A, 0xfc93a039 ^ 0x5A5A5A5A,
            0x655b59c3 ^ 0x5A5A5A5A, 0x8f0ccc92 ^ 0x5A5A5A5A, 0xffeff47d ^ 0x5A5A5A5A, 0x85845dd1 ^ 0x5A5A5A5A,
            0x6fa87e4f ^ 0x5A5A5A5A, 0xfe2ce6e0 ^ 0x5A5A5A5A, 0xa3014314 ^ 0x5A5A5A5A, 0x4e0811a1 ^ 0x5A5A5A5A,
            0xf7537e82 ^ 0x5A5A5A5A, 0xbd3af235 ^ 0x5A5A5A5A, 0x2ad7d2bb ^ 0x5A5A5A5A, 0xeb86d391 ^ 0x5A5A5A5A,
        };

        /// <summary>
        /// Initial-state constants per RFC 1321 §3.3, stored XOR-ed with <c>0x5A5A5A5A</c>.
        /// </summary>
        private static readonly uint[] initialState =
        {
            0x67452301u ^ 0x5A5A5A5A,
            0xefcdab89u ^ 0x5A5A5A5A,
            0x98badcfeu ^ 0x5A5A5A5A,
            0x10325476u ^ 0x5A5A5A5A,
        };

        /// <summary>
        /// Per-round rotations from RFC 1321 §3.4: <c>{ s1, s2, s3, s4 } × 4 = 64 total</c>.
        /// </summary>
        private static readonly int[] shifts =
        {
            7, 12, 17, 22,    7, 12, 17, 22,    7, 12, 17, 22,    7, 12, 17, 22,   // round 1
            5,  9, 14, 20,    5,  9, 14, 20,    5,  9, 14, 20,    5,  9, 14, 20,   // round 2
            4, 11, 16, 23,    4, 11, 16, 23,    4, 11, 16, 23,    4, 11, 16, 23,   // round 3
            6, 10, 15, 21,    6, 10, 15, 21,    6, 10, 15, 21,    6, 10, 15, 21,   // round 4
        };

        /// <summary>16-byte MD5 digest of <paramref name="data"/> (null treated as empty).</summary>
        public static byte[] compute(byte[] data)
        {
            onConsole?.Invoke($"CPLLCMD5.compute begin (length={(data?.Length ?? 0)})");
            if (data == null)
            {
                data = new byte[0];
            }

            return compute(data, 0, data.Length);
        }

        /// <summary>
        /// Digest of a slice of <paramref name="data"/>.
        /// </summary>
        /// <param name="data">Byte payload; null treated as empty.</param>
        /// <param name="offset">Start of the slice to hash.</param>
        /// <param name="count">Number of bytes from <paramref name="offset"/> to hash.</param>
        /// <returns>16-byte MD5 digest.</returns>
        public static byte[] compute(byte[] data, int offset, int count)
        {
            onConsole?.Invoke($"CPLLCMD5.compute raw begin (count={count}, offset={offset})");
            if (data == null)
            {
                data = new byte[0];
            }

            // Written as offset > data.Length - count so the check cannot overflow, as offset +
            // count could. A count of 0 at offset data.Length is accepted and hashes the empty
            // input.
            if (offset < 0 || count < 0 || offset > data.Length - count)
            {
                throw new ArgumentException("Invalid input length");
            }

            // XOR-ing each stored value with the same mask again restores the RFC initial values.
            uint[] state =
            {
                initialState[0] ^ 0x5A5A5A5A,
                initialState[1] ^ 0x5A5A5A5A,
                initialState[2] ^ 0x5A5A5A5A,
                initialState[3] ^ 0x5A5A5A5A,
            };

            // x is scratch for Compress, allocated once per digest and overwritten on every block.
            uint[] x = new uint[16];

            // Example: a count of 100 gives one full block and 36 leftover bytes.
            int fullBlocks = count / 64;
            int remaining = count % 64;

            for (int i = 0; i < fullBlocks; i++)
            {
                Compress(state, x, data, offset + (i * 64));
            }

            // RFC 1321 §3.2 padding: one 0x80 byte + zeros to length mod 64 = 56 + 64-bit
            // little-endian bit length. One padding block if it fits, else two.
            byte[] block = new byte[remaining < 56 ? 64 : 128];

            // Example: 36 leftover bytes fit one 64-byte padding block. 56 to 63 leftover bytes
            // leave no room for the 0x80 byte plus 8 length bytes, so 128 bytes are used.
            ulong bitLength = (ulong)count * 8UL;
            Buffer.BlockCopy(data, offset + (fullBlocks * 64), block, 0, remaining);
            // remaining is at most 63, so the marker always lands in the first padding block. The
            // new array already holds the zero fill.
            block[remaining] = 0x80;
            for (int k = 0; k < 8; k++)
            {
                // The bit length goes least significant byte first into the last 8 bytes of the
                // final block.
                block[block.Length - 8 + k] = (byte)(bitLength >> (8 * k));
            }

            for (int i = 0; i < block.Length; i += 64)
            {
                Compress(state, x, block, i);
            }

            byte[] output = new byte[16];
            for (int k = 0; k < 16; k++)
            {
                // The digest is A, B, C, D in that order, each written little-endian.
                output[k] = (byte)(state[k / 4] >> (8 * (k % 4)));
            }

            return output;
        }

        /// <summary>
        /// MD5 digest as a 32-char hex string (lowercase unless <paramref name="upper"/>).
        /// </summary>
        public static string computeHex(byte[] data, bool upper = false)
        {
            onConsole?.Invoke($"CPLLCMD5.computeHex begin (length={(data?.Length ?? 0)})");
            byte[] digest = compute(data);
            var sb = new StringBuilder(32);
            foreach (byte x in digest)
            {
                sb.Append(x.ToString(upper ? "X2" : "x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// UTF-8-encode <paramref name="text"/> (null treated as empty) then defer to
        /// <see cref="computeHex(byte[], bool)"/>.
        /// </summary>
        public static string computeHex(string text, bool upper = false)
        {
            onConsole?.Invoke($"CPLLCMD5.computeHex(string) begin (text-length={text?.Length ?? 0})");
            return computeHex(Encoding.UTF8.GetBytes(text ?? string.Empty), upper);
        }

        /// <summary>RFC 1321 §3.4 single 512-bit block compression.</summary>
        private static void Compress(uint[] state, uint[] x, byte[] block, int offset)
        {
            onConsole?.Invoke($"CPLLCMD5.Compress begin (offset={offset})");
            for (int i = 0; i < 16; i++)
            {
                int o = offset + (i * 4);
                // Words are read little-endian, as RFC 1321 requires.
                x[i] = (uint)block[o]
                       | ((uint)block[o + 1] << 8)
                       | ((uint)block[o + 2] << 16)
                       | ((uint)block[o + 3] << 24);
            }

            uint a = state[0];
            uint b = state[1];
            uint c = state[2];
            uint d = state[3];

            for (int i = 0; i < 64; i++)
            {
                uint f;
                int gi;

                if (i < 16)
                {
                    f = (b & c) | (~b & d);
                    gi = i;
                }
                else if (i < 32)
                {
                    f = (d & b) | (~d & c);
                    // "& 15" is mod 16, so rounds 2 to 4 take word (5i+1), (3i+5) and 7i mod 16.
                    // Example: i = 16 gives 81 & 15 = 1.
                    gi = ((5 * i) + 1) & 15;
                }
                else if (i < 48)
                {
                    f = b ^ c ^ d;
                    gi = ((3 * i) + 5) & 15;
                }
                else
                {
                    f = c ^ (b | ~d);
                    gi = (7 * i) & 15;
                }

                // uint additions wrap mod 2^32 as the RFC expects. In an unchecked context this
                // never throws.
                f = (f + a) + (k[i] ^ 0x5A5A5A5A) + x[gi];

                // Rotating the registers each step stands in for the RFC's per-step renaming of a,
                // b, c, d.
                a = d;
                d = c;
                c = b;

                // Shift amounts range from 4 to 23, never 0 or 32, so both shift operands stay in
                // range.
                b += (f << shifts[i]) | (f >> (32 - shifts[i]));
            }

            // Adding the block result to the incoming state chains the blocks together.
            state[0] += a;
            state[1] += b;
            state[2] += c;
            state[3] += d;
        }
    }
}
