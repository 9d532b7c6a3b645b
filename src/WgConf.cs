using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace AldaRio
{
    /// <summary>Parser and validator for one wg-quick profile.
    ///
    /// Unless any network is allowed, the profile must keep the tunnel address and AllowedIPs
    /// inside the game network and point at one of the accepted endpoints.</summary>
    public sealed class WgConf
    {
        /// <summary>
        /// 32 bytes each when set, as Key enforces; PresharedKey stays null when the profile has
        /// none.
        /// </summary>
        public byte[] PrivateKey;
        public byte[] PeerPublicKey;
        public byte[] PresharedKey;
        public uint Address;                 // IPv4, host order
        /// <summary>
        /// Pairs of (host-order network address, prefix length) in profile order.
        /// </summary>
        public readonly List<KeyValuePair<uint, int>> AllowedIps = new List<KeyValuePair<uint, int>>();
        /// <summary>
        /// The endpoint exactly as written in the profile; Parse compares this text against the
        /// accepted list.
        /// </summary>
        public string EndpointText;
        public IPEndPoint Endpoint;
        /// <summary>
        /// 0 means no keepalive; Parse limits it to 600.
        /// </summary>
        public ushort Keepalive;

        public const uint Net = 0x0A090000;  // 10.9.0.0
        /// <summary>
        /// Minimum AllowedIPs prefix length when the game network is enforced.
        /// </summary>
        public const int NetPrefix = 24;

        public string AddressText { get { return Ip(Address); } }
        public static string Ip(uint a)
        {
            return string.Format("{0}.{1}.{2}.{3}", a >> 24, (a >> 16) & 255, (a >> 8) & 255, a & 255);
        }
        private static uint ParseIp(string s)
        {
            IPAddress a;
            if (!IPAddress.TryParse(s.Trim(), out a) || a.AddressFamily != AddressFamily.InterNetwork)
                throw new FormatException("not an IPv4 address: " + s);
            byte[] b = a.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
        private static byte[] Key(string s)
        {
            byte[] k;
            // Base64 that fails to decode and keys of any length but 32 bytes both end as
            // FormatException.
            try { k = Convert.FromBase64String(s.Trim()); }
            catch (FormatException) { throw new FormatException("bad key"); }
            if (k.Length != 32) throw new FormatException("bad key length");
            return k;
        }

        /// <param name="allowedEndpoints">Accepted peer endpoints; checked only when anyNet is false.</param>
        public static WgConf Parse(string text, IEnumerable<string> allowedEndpoints, bool anyNet)
        {
            var c = new WgConf();
            string section = null;
            int peers = 0;
            bool haveAddr = false;
            // Drops CR characters so CRLF and LF profiles split the same way.
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                int hash = line.IndexOf('#');
                // Everything from '#' onward is a comment, even after a value.
                if (hash >= 0) line = line.Substring(0, hash).Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("["))
                {
                    // Section names compare case-insensitively. A second [Peer] still counts and
                    // makes the one-peer check below fail.
                    section = line.ToLowerInvariant();
                    if (section == "[peer]") peers++;
                    continue;
                }
                int eq = line.IndexOf('=');
                // Rejects a line with no '=' or with nothing before it.
                if (eq <= 0) throw new FormatException("bad line");
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                if (section == "[interface]")
                {
                    if (key == "privatekey") c.PrivateKey = Key(val);
                    else if (key == "address")
                    {
                        foreach (string a in val.Split(','))
                        {
                            string s = a.Trim();
                            if (s.Contains(":")) continue;                 // IPv6 is skipped
                            int slash = s.IndexOf('/');
                            c.Address = ParseIp(slash > 0 ? s.Substring(0, slash) : s);
                            haveAddr = true;
                            break;
                        }
                    }
                    else if (key == "dns" || key == "mtu" || key == "listenport") { }
                    else throw new FormatException("unsupported interface key " + key);
                }
                else if (section == "[peer]")
                {
                    if (key == "publickey") c.PeerPublicKey = Key(val);
                    else if (key == "presharedkey") c.PresharedKey = Key(val);
                    else if (key == "endpoint")
                    {
                        c.EndpointText = val;
                        // The last colon splits host from port. The host must be an IPv4 literal,
                        // so ParseIp refuses names.
                        int colon = val.LastIndexOf(':');
                        int port;
                        if (colon <= 0 || !int.TryParse(val.Substring(colon + 1), out port) || port <= 0 || port > 65535)
                            throw new FormatException("bad endpoint");
                        uint ip = ParseIp(val.Substring(0, colon));
                        c.Endpoint = new IPEndPoint(new IPAddress(new[] { (byte)(ip >> 24), (byte)(ip >> 16), (byte)(ip >> 8), (byte)ip }), port);
                    }
                    else if (key == "allowedips")
                    {
                        foreach (string a in val.Split(','))
                        {
                            string s = a.Trim();
                            if (s.Length == 0) continue;
                            if (s.Contains(":")) throw new FormatException("IPv6 AllowedIPs are not allowed");
                            int slash = s.IndexOf('/');
                            // An entry without '/' is a single host, /32.
                            int plen = 32;
                            // The prefix length is not range-checked here; only the game-network
                            // check below bounds it.
                            if (slash > 0 && !int.TryParse(s.Substring(slash + 1), out plen)) throw new FormatException("bad AllowedIPs");
                            c.AllowedIps.Add(new KeyValuePair<uint, int>(ParseIp(slash > 0 ? s.Substring(0, slash) : s), plen));
                        }
                    }
                    else if (key == "persistentkeepalive")
                    {
                        ushort k;
                        // Accepts 0 to 600 seconds.
                        if (!ushort.TryParse(val, out k) || k > 600) throw new FormatException("bad keepalive");
                        c.Keepalive = k;
                    }
                    else throw new FormatException("unsupported peer key " + key);
                }
                else throw new FormatException("key outside a section");
            }
            // Runs after all lines are read: a private key and an IPv4 address are both required.
            if (c.PrivateKey == null || !haveAddr) throw new FormatException("no PrivateKey / Address");
            if (peers != 1 || c.PeerPublicKey == null || c.Endpoint == null)
                throw new FormatException("exactly one peer with PublicKey and Endpoint is required");
            if (c.AllowedIps.Count == 0) throw new FormatException("no AllowedIPs");
            if (!anyNet)
            {
                // The portal must not be able to route anything but the game network through the tunnel.
                uint mask32 = 0xFFFFFF00;
                // Host part of the address within its /24.
                uint host = c.Address & ~mask32;
                if ((c.Address & mask32) != Net || host == 0 || host == 1 || host == 255)
                    throw new FormatException("address outside the game VPN: " + c.AddressText);
                foreach (KeyValuePair<uint, int> r in c.AllowedIps)
                    if (r.Value < NetPrefix || r.Value > 32 || (r.Key & mask32) != Net)
                        throw new FormatException("AllowedIPs outside 10.9.0.0/24: " + Ip(r.Key) + "/" + r.Value);
                // The endpoint text must equal a trimmed list entry, ignoring case; a null list
                // refuses every endpoint.
                if (allowedEndpoints == null || !System.Linq.Enumerable.Any(allowedEndpoints, e => string.Equals(e.Trim(), c.EndpointText, StringComparison.OrdinalIgnoreCase)))
                    throw new FormatException("endpoint " + c.EndpointText + " is not the game server");
            }
            return c;
        }
    }
}
