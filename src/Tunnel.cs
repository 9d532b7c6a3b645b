/*
 * Brings one WireGuard adapter up and down through the function table in WgNative and reads its
 * traffic counters. Up first closes any earlier adapter, then creates a new one and pushes the
 * binary configuration built from a parsed WgConf. It assigns the IPv4 tunnel address through
 * IpHlpApi and only then marks the adapter up and records Conf; any failure closes the adapter
 * again before rethrowing. IsUp, Stats and Down all key off the adapter handle, which Down resets
 * to zero.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace AldaRio
{
    /// <summary>One WireGuard tunnel: adapter, one peer and the tunnel address, written as a
    /// single configuration.</summary>
    public sealed class Tunnel : IDisposable
    {
        /// <summary>
        /// Up sets this only after every step has succeeded, and Down clears it.
        /// </summary>
        public WgConf Conf;
        private readonly WgNative _native;
        /// <summary>
        /// Zero means no adapter; IsUp, Stats and Down test it before touching the DLL.
        /// </summary>
        private IntPtr _adapter;

        public Tunnel(WgNative n) { _native = n; }
        public bool IsUp { get { return _adapter != IntPtr.Zero; } }

        /// <param name="prefix">On-link prefix length of the tunnel address.</param>
        public void Up(WgConf c, string name, Guid guid, int prefix, ushort listenPort)
        {
            // Closing first makes a repeated Up replace the earlier adapter instead of leaving it
            // open.
            Down();
            _adapter = _native.Create(name, "AldaRio", ref guid);
            if (_adapter == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "WireGuardCreateAdapter");
            try
            {
                byte[] cfg = WgNative.BuildConfig(c, listenPort);
                if (!_native.SetConfig(_adapter, cfg, (uint)cfg.Length)) throw new Win32Exception(Marshal.GetLastWin32Error(), "WireGuardSetConfiguration");
                ulong luid;
                _native.GetLuid(_adapter, out luid);
                // Tunnel address via IpHlpApi: a MIB_UNICASTIPADDRESS_ROW written directly.
                IntPtr row = Marshal.AllocHGlobal(WgNative.UnicastRowSize);
                try
                {
                    // Zeroes the row before the IpHlpApi initializer fills in its defaults;
                    // afterwards only the fields below are overwritten.
                    for (int i = 0; i < WgNative.UnicastRowSize; i++) Marshal.WriteByte(row, i, 0);
                    WgNative.InitializeUnicastIpAddressEntry(row);
                    Marshal.WriteInt16(row, 0, 2);                      // Family = AF_INET
                    uint ipb = c.Address;                               // network order on sin_addr
                    Marshal.WriteByte(row, 4, (byte)(ipb >> 24));
                    Marshal.WriteByte(row, 5, (byte)(ipb >> 16));
                    Marshal.WriteByte(row, 6, (byte)(ipb >> 8));
                    Marshal.WriteByte(row, 7, (byte)ipb);
                    Marshal.WriteInt64(row, 32, (long)luid);            // InterfaceLuid
                    Marshal.WriteByte(row, 60, (byte)prefix);           // OnLinkPrefixLength
                    Marshal.WriteInt32(row, 64, 4);                     // PREFIX_ORIGIN_MANUAL
                    int e = WgNative.CreateUnicastIpAddressEntry(row);
                    // Accepts an address that already exists on the interface, so bringing the
                    // same tunnel up again does not fail here.
                    if (e != 0 && e != 5010 /*ERROR_OBJECT_ALREADY_EXISTS*/)
                        throw new Win32Exception(e, "CreateUnicastIpAddressEntry");
                }
                finally { Marshal.FreeHGlobal(row); }
                // Switches the adapter up only once configuration and address are in place.
                if (!_native.SetState(_adapter, 1)) throw new Win32Exception(Marshal.GetLastWin32Error(), "WireGuardSetAdapterState");
                Conf = c;
            }
            catch { Down(); throw; }
        }

        /// <summary>First peer's handshake age (sec, -1 = never or no adapter) and bytes rx/tx.</summary>
        public void Stats(out long handshakeAgo, out long rx, out long tx)
        {
            handshakeAgo = -1; rx = tx = 0;
            if (_adapter == IntPtr.Zero) return;
            uint bytes = 4096;
            byte[] buf = new byte[bytes];
            // Starts with 4096 bytes. On error 234 (more data) the call has written the needed
            // size into bytes, so the buffer is reallocated and the call retried, at most four
            // tries. Any other error returns with the defaults.
            for (int tries = 0; tries < 4 && !_native.GetConfig(_adapter, buf, ref bytes); tries++) { if (Marshal.GetLastWin32Error() != 234) return; buf = new byte[bytes]; }
            // PeerCount sits at interface offset 72; with no peer the defaults stay.
            if (BitConverter.ToUInt32(buf, 72) < 1) return;
            const int p = WgNative.IfaceSize;                    // peer offset inside interface block
            tx = (long)BitConverter.ToUInt64(buf, p + 104);
            rx = (long)BitConverter.ToUInt64(buf, p + 112);
            long hs = (long)BitConverter.ToUInt64(buf, p + 120);
            // The handshake time is a UTC FILETIME, and zero means none yet. Example: a handshake
            // 25 seconds ago gives 25.
            if (hs > 0) handshakeAgo = (long)(DateTime.UtcNow - DateTime.FromFileTimeUtc(hs)).TotalSeconds;
        }

        public void Down()
        {
            // With no adapter, only Conf is cleared, so repeated calls are harmless.
            if (_adapter != IntPtr.Zero) { _native.Close(_adapter); _adapter = IntPtr.Zero; }
            Conf = null;
        }
        public void Dispose() { Down(); }

        /// <summary>Fixed adapter GUID, the same across reconnects.</summary>
        public static readonly Guid AdapterGuid = new Guid("5f1d3a4e-8b2c-4c7e-9a61-2f0e7c3b9d41");
    }
}
