/*
 * Computes an X25519 public key. It clamps a copy of the 32-byte private scalar, runs a Montgomery
 * ladder modulo 2^255-19 in projective X/Z form, then converts X/Z to an affine little-endian
 * u-coordinate.
 */
using System;
using System.Linq;
using System.Numerics;

namespace AldaRio
{
    // ------------------------------------------------------------ Curve25519 (RFC 7748)
    // Public key from private key: the private key is clamped, then multiplied by base point 9.
    public static class Curve25519
    {
        private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        public static byte[] PublicKey(byte[] k)
        {
            var k2 = (byte[])k.Clone();
            k2[0] &= 248; k2[31] &= 127; k2[31] |= 64;
            // The appended zero byte makes BigInteger read the little-endian scalar as positive
            // even when the top byte has its high bit set.
            var u = new BigInteger(k2.Concat(new byte[] { 0 }).ToArray());
            BigInteger x1 = 9, x2 = 1, z2 = 0, x3 = 9, z3 = 1, a24 = 121665;
            int swap = 0;
            // Clamping clears bit 255, so the ladder starts at bit 254.
            for (int t = 254; t >= 0; t--)
            {
                int kt = (int)((u >> t) & 1);
                swap ^= kt;
                if (swap == 1) { var sx = x2; x2 = x3; x3 = sx; var sz = z2; z2 = z3; z3 = sz; }
                swap = kt;
                var A = (x2 + z2) % P; var AA = A * A % P; var B = ((x2 - z2) % P + P) % P;
                var BB = B * B % P; var E = ((AA - BB) % P + P) % P; var C = (x3 + z3) % P;
                var D = ((x3 - z3) % P + P) % P; var DA = D * A % P; var CB = C * B % P;
                x3 = BigInteger.Pow((DA + CB) % P, 2) % P;
                z3 = x1 * BigInteger.Pow(((DA - CB) % P + P) % P, 2) % P;
                x2 = AA * BB % P; z2 = E * ((AA + a24 * E) % P) % P;
            }
            if (swap == 1) { x2 = x3; z2 = z3; }
            // This is a Fermat inverse: z2 raised to P-2 mod P equals 1/z2, which turns the
            // projective result into the affine u-coordinate.
            var r = x2 * BigInteger.ModPow(z2, P - 2, P) % P;
            var bytes = r.ToByteArray();
            var outK = new byte[32]; Array.Copy(bytes, outK, Math.Min(32, bytes.Length));
            return outK; // little-endian, which is what x25519 returns
        }
    }
}
