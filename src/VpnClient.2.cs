/*
 * Client side of the tunnel pipe. It checks that the service is installed, optionally starts it
 * and connects. For the service's own pipe name, it confirms the server process runs the installed
 * executable. It then writes one request and reads one reply line. Up frames a WireGuard config as
 * an up request, RunElevated relaunches the app with the runas verb, and CurrentSid supplies the
 * user SID.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;

namespace AldaRio
{
    /// <summary>Speaks to the tunnel service over its local named pipe.</summary>
    public static class VpnClient
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(IntPtr h, uint flags, StringBuilder name, ref uint size);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// True only when the service is registered and its executable exists; any error gives
        /// false.
        /// </summary>
        public static bool Installed()
        {
            try
            {
                foreach (ServiceController s in ServiceController.GetServices()) if (s.ServiceName == "AldaRioTunnel") return File.Exists(TunnelConfig.ServiceExe);
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sends one request and returns the single reply line, which
        /// starts with ok or err.
        /// </summary>
        public static string Call(string request, string pipe, bool startService, int timeoutMs)
        {
            // A stopped or stopping service is started, after up to 10 s waiting for Stopped. Then
            // it waits up to 15 s for Running, returning at once if it already runs.
            if (startService)
                using (ServiceController s = new ServiceController("AldaRioTunnel"))
                {
                    if (s.Status == ServiceControllerStatus.Stopped || s.Status == ServiceControllerStatus.StopPending)
                    {
                        if (s.Status == ServiceControllerStatus.StopPending) s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        s.Start();
                    }
                    s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                }
            // The trailing newline is what ends a non-up request in the server's ReadRequest.
            if (!request.EndsWith("\n")) request += "\n";
            using (NamedPipeClientStream p = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
            {
                // Throws when no server accepts within timeoutMs.
                p.Connect(timeoutMs);
                // A server that isn't our installed executable gets no
                // request at all.
                if (pipe == "AldaRioTunnel")
                {
                    uint spid;
                    // Only this pipe name is checked. The server PID is resolved to an image path
                    // and compared case-insensitively with ServiceExe, and any failure throws
                    // before a byte is written.
                    if (!GetNamedPipeServerProcessId(p.SafePipeHandle, out spid)) throw new IOException("pipe server unknown");
                    string img = ProcessImage(spid);
                    if (!string.Equals(img, TunnelConfig.ServiceExe, StringComparison.OrdinalIgnoreCase)) throw new IOException("unexpected pipe server " + (img ?? "?"));
                }
                byte[] w = Encoding.UTF8.GetBytes(request);
                p.Write(w, 0, w.Length);
                p.Flush();
                using (StreamReader r = new StreamReader(p, Encoding.UTF8))
                {
                    // Null, when the server closes without a line, becomes "err no answer".
                    string line = r.ReadLine();
                    return (line ?? "err no answer").Trim();
                }
            }
        }

        private static string ProcessImage(uint pid)
        {
            // Returns null when the process cannot be opened; the image path is read into a
            // 1024-character buffer.
            IntPtr h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return null;
            try { var sb = new StringBuilder(1024); uint n = (uint)sb.Capacity; return QueryFullProcessImageNameW(h, 0, sb, ref n) ? sb.ToString() : null; }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// Carriage returns are dropped and trailing newlines trimmed before the marker is added,
        /// so "a\r\nb\r\n" becomes "up\na\nb\n.\n". The connect timeout is 8 s.
        /// </summary>
        public static string Up(string conf, string pipe, bool startService)
        {
            // `up`, a newline, the WireGuard config, and a closing marker so
            // the server knows the body is complete.
            return Call("up\n" + conf.Replace("\r", "").TrimEnd('\n') + "\n.\n", pipe, startService, 8000);
        }

        /// <summary>
        /// Waits for the elevated process and reports its exit code. It returns false only for
        /// native error 1223, and any other launch error is rethrown.
        /// </summary>
        public static bool RunElevated(Env env, string args, out int exitCode)
        {
            exitCode = -1;
            ProcessStartInfo si = new ProcessStartInfo(env.ExePath, args);
            si.UseShellExecute = true;
            si.Verb = "runas";
            si.WorkingDirectory = env.ExeDir;
            try
            {
                using (Process p = Process.Start(si))
                {
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                    return true;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223) return false; // cancelled
                throw;
            }
        }

        public static string CurrentSid()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent()) return id.User.Value;
        }
    }
}
