/*
 * Rewrites address fields in a stream of little-endian length-prefixed frames so that the game
 * connects to local ports. Each instance matches one type/subtype pair and patches matching
 * payloads in place. Feed carries partial frames over to the next call, so its output can lag its
 * input. After a bad length sets Desync, every later call copies bytes through unchanged.
 */
using System.Net.Sockets;
using System;
using System.Linq;

namespace AldaRio
{
    // The stream is length-prefixed throughout so it still holds the packet boundaries:
    // walk the frames and patch the two that carry addresses. If it ever loses sync it
    // hands the bytes through untouched rather than corrupting the game.
    public sealed class FramePatcher
    {
        private readonly byte _type, _sub;
        private readonly Action<byte[], int, int> _patch;
        private byte[] _buf = new byte[4096];
        private int _len;
        public bool Desync;
        /// <summary>
        /// Counts every type/subtype match, even when the patch skipped the frame as too short.
        /// </summary>
        public int Patched;

        private FramePatcher(byte type, byte sub, Action<byte[], int, int> patch)
        { _type = type; _sub = sub; _patch = patch; }

        private static void Loopback(byte[] b, int at)
        {
            b[at] = 127; b[at + 1] = 0; b[at + 2] = 0; b[at + 3] = 1;
        }

        // 0x1508: a zero byte, then ip+port; pointed at the local zone port.
        public static FramePatcher Gate(int zonePort)
        {
            return new FramePatcher(0x15, 0x08, delegate (byte[] b, int o, int n) {
                // Requires 7 payload bytes: the zero marker, 4 IP bytes and 2 port bytes; the port
                // is written low byte first, so 0x1234 becomes 34 12.
                if (n < 7 || b[o] != 0) return;
                Loopback(b, o + 1);
                b[o + 5] = (byte)(zonePort & 0xFF);
                b[o + 6] = (byte)(zonePort >> 8); });
        }

        // 0x5A01: the voice endpoint as ip+port at [21..27), pointed at the local voice port.
        public static FramePatcher Voice(int voicePort)
        {
            return new FramePatcher(0x5A, 0x01, delegate (byte[] b, int o, int n) {
                if (n < 30) return;
                Loopback(b, o + 21);
                b[o + 25] = (byte)(voicePort & 0xFF);
                b[o + 26] = (byte)(voicePort >> 8); });
        }

        // One pass over a slice. The returned bytes are what the game should see.
        public byte[] Feed(byte[] data, int off, int count)
        {
            if (Desync) { byte[] raw = new byte[count]; Buffer.BlockCopy(data, off, raw, 0, count); return raw; }
            if (_len + count > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + count));
            Buffer.BlockCopy(data, off, _buf, _len, count);
            _len += count;
            int p = 0;
            while (_len - p >= 2)
            {
                // The length covers the whole frame, prefix and type/subtype included, so the
                // payload is flen-4 bytes at p+4; 0A 00 15 08 gives 6 bytes.
                int flen = _buf[p] | (_buf[p + 1] << 8);
                // Setting p to _len releases every buffered byte, the bad prefix included,
                // unparsed.
                if (flen < 4) { Desync = true; p = _len; break; } // nonsense length, give up
                if (_len - p < flen) break;                       // frame not complete yet
                if (_buf[p + 2] == _type && _buf[p + 3] == _sub)
                { _patch(_buf, p + 4, flen - 4); Patched++; }
                p += flen;
            }
            byte[] outp = new byte[p];
            Buffer.BlockCopy(_buf, 0, outp, 0, p);
            Buffer.BlockCopy(_buf, p, _buf, 0, _len - p);
            _len -= p;
            // Once the buffer has grown past 256 KB, it shrinks back as soon as the tail fits in 4
            // KB.
            if (_buf.Length > 256 * 1024 && _len < 4096) Array.Resize(ref _buf, 4096);
            return outp;
        }
    }

}
