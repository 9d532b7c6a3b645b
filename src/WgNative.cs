/*
 * Loads wireguard.dll from a given path, binds its adapter functions to delegates, and serialises
 * a parsed WgConf into the binary interface/peer/allowed-IP layout the DLL's configuration call
 * takes. Load must succeed before any delegate is used. Tunnel calls Create, SetConfig, GetLuid,
 * SetState, GetConfig and Close through the returned instance, and calls the IpHlpApi imports
 * directly to assign the tunnel address.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;

namespace AldaRio
{
    /// <summary>Embedded WireGuard (wireguard.dll) used as a library: the adapter functions are
    /// resolved by name from the DLL. The unicast address of the tunnel is set through IpHlpApi.</summary>
    public sealed class WgNative
    {
        /// <summary>
        /// Byte sizes of the records laid out above BuildConfig; BuildConfig and Tunnel.Stats
        /// locate fields by these offsets.
        /// </summary>
        public const int IfaceSize = 80;
        public const int PeerSize = 136;
        public const int AllowedIpSize = 24;
        /// <summary>
        /// Size of the address row Tunnel allocates and zeroes.
        /// </summary>
        public const int UnicastRowSize = 80;

        /// <summary>
        /// SetLastError lets callers read the DLL's failure code with Marshal.GetLastWin32Error
        /// right after a call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode, SetLastError = true)]
        public delegate IntPtr CreateAdapterFn(string name, string type, ref Guid guid);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        public delegate void CloseAdapterFn(IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        public delegate void GetLuidFn(IntPtr adapter, out ulong luid);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        public delegate bool SetConfigFn(IntPtr adapter, byte[] cfg, uint bytes);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        public delegate bool GetConfigFn(IntPtr adapter, byte[] cfg, ref uint bytes);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        public delegate bool SetStateFn(IntPtr adapter, int state);
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        public delegate uint DriverVersionFn();

        public CreateAdapterFn Create;
        public CloseAdapterFn Close;
        public GetLuidFn GetLuid;
        public SetConfigFn SetConfig;
        public GetConfigFn GetConfig;
        public SetStateFn SetState;
        public DriverVersionFn DriverVersion;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr mod, string name);
        [DllImport("iphlpapi.dll")]
        public static extern void InitializeUnicastIpAddressEntry(IntPtr row);
        [DllImport("iphlpapi.dll")]
        public static extern int CreateUnicastIpAddressEntry(IntPtr row);

        public static WgNative Load(string dllPath)
        {
            // LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_SYSTEM32: dependencies resolve next to the DLL or in System32.
            IntPtr h = LoadLibraryExW(Path.GetFullPath(dllPath), IntPtr.Zero, 0x900);
            // A failed load reports the Win32 error together with the given path.
            if (h == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "LoadLibrary " + dllPath);
            // Every export is resolved here, so a DLL lacking any one of them fails at load rather
            // than at first use.
            return new WgNative
            {
                Create = Fn<CreateAdapterFn>(h, "WireGuardCreateAdapter"),
                Close = Fn<CloseAdapterFn>(h, "WireGuardCloseAdapter"),
                GetLuid = Fn<GetLuidFn>(h, "WireGuardGetAdapterLUID"),
                SetConfig = Fn<SetConfigFn>(h, "WireGuardSetConfiguration"),
                GetConfig = Fn<GetConfigFn>(h, "WireGuardGetConfiguration"),
                SetState = Fn<SetStateFn>(h, "WireGuardSetAdapterState"),
                DriverVersion = Fn<DriverVersionFn>(h, "WireGuardGetRunningDriverVersion")
            };
        }
        private static T Fn<T>(IntPtr h, string name) where T : class
        {
            IntPtr p = GetProcAddress(h, name);
            // A missing export throws with its name.
            if (p == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        // WIREGUARD_INTERFACE: Flags u32; ListenPort u16@+4, PrivateKey[32]@+6, PeerCount u32@+72 → 80.
        // WIREGUARD_PEER: Flags u32@0, PublicKey[32]@8, PresharedKey[32]@40, Keepalive u16@72,
        //   endpoint sockaddr_in (AF u16@76, port be16@78, addr 4@80), AllowedIPsCount u32@128 → 136.
        // WIREGUARD_ALLOWED_IP: Address@0, AddressFamily u16@16, Cidr u8@18 → 24.
        public static byte[] BuildConfig(WgConf c, ushort listenPort)
        {
            // One interface record, one peer record, then one record per AllowedIPs entry: one
            // route gives 80 + 136 + 24 = 240 bytes.
            var buf = new byte[IfaceSize + PeerSize + AllowedIpSize * c.AllowedIps.Count];
            // Flags are 10, or 14 when a listen port is given; port 0 leaves the port unset.
            W32(buf, 0, 2 | 8 | (listenPort != 0 ? 4 : 0));      // HAS_PRIVATE_KEY|REPLACE_PEERS|HAS_LISTEN_PORT
            W16(buf, 4, listenPort);
            Buffer.BlockCopy(c.PrivateKey, 0, buf, 6, 32);
            W32(buf, 72, 1);                                     // one peer
            const int p = IfaceSize;
            // A keepalive adds 4 and a preshared key adds 2; with both present the flags are 41 +
            // 4 + 2 = 47.
            int pflags = 1 | 8 | 32 | (c.Keepalive > 0 ? 4 : 0) | (c.PresharedKey != null ? 2 : 0); // HAS_PUBLIC_KEY|HAS_ENDPOINT|REPLACE_ALLOWED_IPS
            W32(buf, p + 0, pflags);
            Buffer.BlockCopy(c.PeerPublicKey, 0, buf, p + 8, 32);
            if (c.PresharedKey != null) Buffer.BlockCopy(c.PresharedKey, 0, buf, p + 40, 32);
            W16(buf, p + 72, c.Keepalive);
            W16(buf, p + 76, 2);                                 // AF_INET
            // Stores the port big-endian: 51820 becomes 0xCA, 0x6C.
            buf[p + 78] = (byte)(c.Endpoint.Port >> 8);
            buf[p + 79] = (byte)c.Endpoint.Port;
            // Parse builds Endpoint from four bytes, so GetAddressBytes yields the 4 bytes of
            // sin_addr.
            Buffer.BlockCopy(c.Endpoint.Address.GetAddressBytes(), 0, buf, p + 80, 4);
            W32(buf, p + 128, c.AllowedIps.Count);
            for (int i = 0; i < c.AllowedIps.Count; i++)
            {
                int o = IfaceSize + PeerSize + AllowedIpSize * i;
                uint ip = c.AllowedIps[i].Key;                   // network byte order
                buf[o + 0] = (byte)(ip >> 24); buf[o + 1] = (byte)(ip >> 16);
                buf[o + 2] = (byte)(ip >> 8); buf[o + 3] = (byte)ip;
                W16(buf, o + 16, 2);
                // The prefix length fits one byte; Parse bounds it to 24..32 only when the game
                // network is enforced.
                buf[o + 18] = (byte)c.AllowedIps[i].Value;
            }
            return buf;
        }
        /// <summary>
        /// Little-endian writers for the records' integer fields.
        /// </summary>
        private static void W32(byte[] b, int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }
        private static void W16(byte[] b, int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
    }
}
