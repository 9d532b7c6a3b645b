using System;
using System.IO;

namespace AldaRio
{
    public static class TunnelConfig
    {
        public const string ServiceName = "AldaRioTunnel";
        public const string DisplayName = "RF Unity Connection Service";
        public const string PipeName = "AldaRioTunnel";
        public const string RegKey = "SOFTWARE\\RF Unity\\Tunnel";
        /// <summary>
        /// Protocol number of the pipe exchange with the service; both sides need to agree on it.
        /// </summary>
        public const int Protocol = 1;
        /// <summary>Default game server endpoint.</summary>
        public const string DefaultEndpoint = "203.0.113.10:51821";
        public static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RF Unity Tunnel"); } }
        public static string ServiceExe { get { return Path.Combine(InstallDir, "AldaRioTunnel.exe"); } }

        /// <summary>
        /// The game host through the tunnel: host 1 of the game /24 that holds the profile's
        /// Address (Parse drops the prefix, and WgConf keeps .1 for the server). A profile that
        /// does not parse gives host 1 of the game network.
        /// </summary>
        public static string GameHostFor(string conf)
        {
            try { return WgConf.Ip((WgConf.Parse(conf, null, true).Address & 0xFFFFFF00u) | 1u); }
            catch (FormatException) { return WgConf.Ip(WgConf.Net | 1u); }
        }
    }
}
