// Stand-ins' copy of the game's framing (shared by stubs/Portal and stubs/RFClient): each frame is a
// u16 little-endian length of the whole frame (the 4-byte header included), a type, a subtype and
// the body. TCP may split or merge frames, so Feed keeps a partial frame for the next call; a
// length below 4 means the stream is out of step, and nothing more is parsed.
using System;
using System.Collections.Generic;

namespace Standin
{
    public sealed class Frames
    {
        private byte[] _buf = new byte[0];
        public bool Desync;

        public List<Tuple<byte, byte, byte[]>> Feed(byte[] data, int off, int count)
        {
            var got = new List<Tuple<byte, byte, byte[]>>();
            if (Desync) return got;
            var all = new byte[_buf.Length + count];
            Buffer.BlockCopy(_buf, 0, all, 0, _buf.Length);
            Buffer.BlockCopy(data, off, all, _buf.Length, count);
            int p = 0;
            while (all.Length - p >= 2)
            {
                int len = all[p] | (all[p + 1] << 8);
                if (len < 4) { Desync = true; return got; }
                if (all.Length - p < len) break;
                var body = new byte[len - 4];
                Buffer.BlockCopy(all, p + 4, body, 0, body.Length);
                got.Add(Tuple.Create(all[p + 2], all[p + 3], body));
                p += len;
            }
            _buf = new byte[all.Length - p];
            Buffer.BlockCopy(all, p, _buf, 0, _buf.Length);
            return got;
        }

        public static byte[] Make(byte type, byte sub, byte[] body)
        {
            var f = new byte[4 + body.Length];
            f[0] = (byte)f.Length; f[1] = (byte)(f.Length >> 8); f[2] = type; f[3] = sub;
            Buffer.BlockCopy(body, 0, f, 4, body.Length);
            return f;
        }

        /// <summary>"a.b.c.d:port" from an IPv4 address and a little-endian port at body[at..at+6).</summary>
        public static string Endpoint(byte[] body, int at)
        {
            return body[at] + "." + body[at + 1] + "." + body[at + 2] + "." + body[at + 3] + ":" + (body[at + 4] | (body[at + 5] << 8));
        }
    }
}
