/*
 * Windows service entry point that hosts a TunnelHost. OnStart builds the host from registry
 * settings and runs its pipe loop on a background thread, and stopping or system shutdown calls
 * Shutdown. When the host reports idleness, the service stops itself from a separate thread. Log
 * appends timestamped lines to tunnel.log in the install directory.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Threading;

namespace AldaRio
{
    /// <summary>
    /// The service process. No UI: it reads its own configuration and
    /// serves one pipe.
    /// </summary>
    public sealed class TunnelService : ServiceBase
    {
        private static readonly string LogPath = Path.Combine(TunnelConfig.InstallDir, "tunnel.log");

        /// <summary>
        /// Every logging failure is swallowed. Past 1 MiB the file is deleted rather than rotated,
        /// so earlier lines are lost.
        /// </summary>
        public static void Log(string s)
        {
            try
            {
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 1024 * 1024) File.Delete(LogPath);
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + "\r\n");
            }
            catch (Exception) { }
        }

        private TunnelHost _host;
        private Thread _th;

        public TunnelService()
        {
            ServiceName = TunnelConfig.ServiceName;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            // Throws when the registry key is missing, which makes OnStart fail.
            _host = TunnelHost.FromRegistry(Log);
            // Stops itself from another thread once idle.
            _host.IdleStop = delegate
            {
                // Stop runs on a fresh thread, so the watcher can return and release the host lock
                // while the service stops.
                try { ThreadStart f = delegate { Stop(); }; new Thread(f).Start(); }
                catch (Exception) { }
            };
            // Anything Run throws is logged with its full text and ends the thread.
            _th = new Thread(delegate () { try { _host.Run(); } catch (Exception ex) { Log("host: " + ex); } });
            _th.IsBackground = true;
            _th.Start();
        }

        protected override void OnStop()
        {
            if (_host != null) _host.Shutdown();
        }

        /// <summary>
        /// System shutdown takes the tunnel down the same way as a service stop.
        /// </summary>
        protected override void OnShutdown()
        {
            OnStop();
        }
    }
}
