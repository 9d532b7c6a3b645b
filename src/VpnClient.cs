/*
 * Client side of the tunnel service: checks whether it is installed, starts it, and exchanges one
 * newline-terminated request and one reply line over a named pipe. On the service's own pipe, Call
 * first asks Windows which process serves the pipe and compares it with the service's main process
 * id from the service control manager. A pipe of the same name created by any other process is
 * refused. Failures are raised as ConnException with a short code: C3 elevation, C5 service start,
 * C6 pipe timeout or I/O, C7 access or server mismatch. The file also restarts the launcher
 * elevated and reads the end of the service log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace AldaRio
{
    /// <summary>
    /// Carries a short code for the failing stage. Native holds the Windows error and stays 0
    /// unless a throw site sets it.
    /// </summary>
    public sealed class ConnException : Exception
    {
        public readonly string Code;
        public int Native;
        public ConnException(string code, string detail) : base(detail) { Code = code; }
        public ConnException(string code, string detail, Exception inner) : base(detail, inner) { Code = code; }
    }

    public static class VpnClient
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr h, uint flags, StringBuilder name, ref uint size);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManagerW(string machine, string db, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenServiceW(IntPtr scm, string name, uint access);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatusEx(IntPtr s, int level, byte[] buf, int size, out int needed);
        [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr h);

        /// <summary>
        /// True only when the service is registered and its executable exists; any failure while
        /// enumerating counts as not installed.
        /// </summary>
        public static bool Installed()
        {
            try
            {
                return System.ServiceProcess.ServiceController.GetServices()
                    .Any(s => s.ServiceName == TunnelConfig.ServiceName) && File.Exists(TunnelConfig.ServiceExe);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Reads the SID stored by TunnelInstaller.Install. Returns null when the key, the value or
        /// access is missing. Used here only to explain access-denied errors.
        /// </summary>
        public static string AllowedSid()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(TunnelConfig.RegKey))
                    return k == null ? null : k.GetValue("AllowedSid") as string;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Starts the service only if it is stopped or stopping, then waits up to 15 s for Running
        /// in every case, so a service already running returns at once. before records the first
        /// status read, for the error text.
        /// </summary>
        public static void StartService(string name)
        {
            var before = "?";
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController(name))
                {
                    // For a service that does not exist, reading Status throws
                    // InvalidOperationException and before stays "?".
                    before = sc.Status.ToString();
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped
                        || sc.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
                    {
                        // A stop in progress must finish before Start can succeed, so this waits
                        // up to 10 s for it.
                        if (sc.Status == System.ServiceProcess.ServiceControllerStatus.StopPending)
                            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                        sc.Start();
                    }
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                }
            }
            catch (InvalidOperationException ex)
            {
                // When the inner exception is a Win32Exception, its native code goes into both the
                // message and Native.
                var w = ex.InnerException as System.ComponentModel.Win32Exception;
                var e = new ConnException("C5", "service " + name + " (" + before + "): " + ex.Message
                    + (w != null ? " [Windows error " + w.NativeErrorCode + "]" : ""), ex);
                e.Native = w != null ? w.NativeErrorCode : 0;
                throw e;
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                throw new ConnException("C5", "service " + name + " (" + before + "): not running after 15 s", ex);
            }
        }

        /// one request, one reply
        public static string Call(string request, string pipe, bool startService, int timeoutMs)
        {
            // Starting the service first gives it the chance to create its pipe before Connect
            // waits for it.
            if (startService) StartService(TunnelConfig.ServiceName);
            // Requests are newline-terminated, e.g. "status" is sent as "status\n".
            if (!request.EndsWith("\n")) request += "\n";
            using (var c = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
            {
                // Connect raises TimeoutException when no server appears within timeoutMs,
                // UnauthorizedAccessException when the pipe's security refuses this user, and
                // IOException for other pipe errors; each is mapped to a ConnException.
                try { c.Connect(timeoutMs); }
                catch (System.TimeoutException e) { throw new ConnException("C6", "pipe " + pipe + ": no answer within " + timeoutMs + " ms", e); }
                catch (UnauthorizedAccessException e) { throw new ConnException("C7", "pipe " + pipe + ": access denied (the service accepts " + (AllowedSid() ?? "?") + ", this is " + CurrentSid() + ")", e); }
                catch (IOException e) { throw new ConnException("C6", "pipe " + pipe + ": " + e.Message, e); }
                // The server check applies only to the service's own pipe name; other pipe names
                // skip it.
                if (pipe == TunnelConfig.PipeName)
                {
                    // the service must be the tunnel service itself, not something that grabbed the name
                    var bad = VerifyServer(c, TunnelConfig.ServiceName);
                    if (bad != null)
                        throw new ConnException("C7", "pipe " + pipe + ": " + bad);
                }
                try
                {
                    // The request is written as UTF-8 bytes and flushed before reading, so all of
                    // it is sent before the reply is awaited.
                    var b = Encoding.UTF8.GetBytes(request);
                    c.Write(b, 0, b.Length);
                    c.Flush();
                    // Only the first reply line is read, and disposing the reader also closes the
                    // pipe stream. If the server closes without replying, the result is "err no
                    // answer".
                    using (var r = new StreamReader(c, Encoding.UTF8))
                        return (r.ReadLine() ?? "err no answer").Trim();
                }
                catch (IOException e) { throw new ConnException("C6", "pipe " + pipe + ": broken (" + e.Message + ")", e); }
            }
        }

        /// null when the pipe is served by the service's own main process, otherwise the reason
        public static string VerifyServer(NamedPipeClientStream c, string service)
        {
            uint pipePid;
            // Asks Windows for the process id of the server end of this pipe.
            if (!GetNamedPipeServerProcessId(c.SafePipeHandle, out pipePid))
                return "pipe server unknown (" + Marshal.GetLastWin32Error() + ")";
            int err;
            // Matching ids mean the service's main process serves the pipe. E.g. pipe pid 4120
            // against service pid 4120 returns null, while 4120 against 3888 returns the mismatch
            // text.
            var svcPid = ServicePid(service, out err);
            // A service that is not running reports process id 0, so it is rejected here as well,
            // with err still 0.
            if (svcPid == 0) return "service " + service + " process unknown (" + err + ")";
            if (svcPid != pipePid) return "pipe served by pid " + pipePid + ", not by the service " + service + " (pid " + svcPid + ")";
            return null;
        }

        /// main process id of a running service, 0 on error with its error code
        public static uint ServicePid(string service, out int err)
        {
            err = 0;
            // Each handle is closed in its own finally: the service handle before the manager
            // handle.
            var scm = OpenSCManagerW(null, null, 0x0001);   // SC_MANAGER_CONNECT: read only
            if (scm == IntPtr.Zero) { err = Marshal.GetLastWin32Error(); return 0; }
            try
            {
                var sv = OpenServiceW(scm, service, 0x0004); // SERVICE_QUERY_STATUS only, nothing more
                if (sv == IntPtr.Zero) { err = Marshal.GetLastWin32Error(); return 0; }
                try
                {
                    // 36 bytes hold the structure's nine 32-bit fields; needed matters only if the
                    // buffer is too small.
                    var buf = new byte[36];   // SERVICE_STATUS_PROCESS, level SC_STATUS_PROCESS_INFO
                    int needed;
                    if (!QueryServiceStatusEx(sv, 0, buf, buf.Length, out needed))
                    { err = Marshal.GetLastWin32Error(); return 0; }
                    // Read as a little-endian uint, matching the native layout on Windows.
                    return BitConverter.ToUInt32(buf, 28);   // dwProcessId at offset 28
                }
                finally { CloseServiceHandle(sv); }
            }
            finally { CloseServiceHandle(scm); }
        }

        /// <summary>
        /// Returns the full image path of pid. When the process cannot be opened or queried, it
        /// returns a "(not readable: n)" text with the Win32 error instead of throwing.
        /// </summary>
        public static string ProcessImage(uint pid)
        {
            var h = OpenProcess(0x1000, false, pid);   // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == IntPtr.Zero) return "(not readable: " + Marshal.GetLastWin32Error() + ")";
            try
            {
                var sb = new StringBuilder(1024);
                // n goes in as the buffer capacity in characters and comes back as the length
                // written.
                uint n = (uint)sb.Capacity;
                return QueryFullProcessImageNameW(h, 0, sb, ref n) ? sb.ToString() : "(not readable: " + Marshal.GetLastWin32Error() + ")";
            }
            finally { CloseHandle(h); }
        }

        // sends the config lines after "up", ended by a line with a single dot
        public static string Up(string conf, string pipe, bool startService)
        {
            // Carriage returns and trailing newlines are removed so the dot line is the only end
            // marker. E.g. "A=1\r\nB=2\r\n" becomes "up\nA=1\nB=2\n.\n". 8000 ms is the connect
            // timeout.
            return Call("up\n" + conf.Replace("\r", "").TrimEnd('\n') + "\n.\n", pipe, startService, 8000);
        }

        /// When the running exe carries the internet zone mark, an unmarked identical
        /// AldaRio.exe in the game folder is used for the elevated start instead.
        public static string ElevationExe(Env env)
        {
            // Falls back to the running exe whenever in doubt: no mark, same path, copy missing or
            // marked itself, hashes differing, or any exception, which is logged.
            try
            {
                if (!Motw.Has(env.ExePath)) return env.ExePath;
                var copy = Path.Combine(env.GameDir, "AldaRio.exe");
                bool samePath = string.Equals(copy, env.ExePath, StringComparison.OrdinalIgnoreCase);
                if (samePath || !File.Exists(copy) || Motw.Has(copy)) return env.ExePath;
                // The copy is used only when its Updater.Sha256Of value equals that of the running
                // exe.
                if (Updater.Sha256Of(copy) == Updater.Sha256Of(env.ExePath)) return copy;
            }
            catch (Exception ex) { env.Log("elevate: " + ex.Message); }
            return env.ExePath;
        }

        /// Starts this program as administrator and waits for it to exit.
        ///   true: it was started and has exited, exitCode set. false: the prompt was declined.
        ///   ConnException C3: it could not be started.
        public static bool RunElevated(Env env, string args, out int exitCode)
        {
            // This overload picks the executable through ElevationExe and then delegates.
            exitCode = -1;
            var exe = ElevationExe(env);
            return RunElevated(env, exe, args, out exitCode);
        }

        /// <summary>
        /// UseShellExecute with the runas verb is needed for the elevation prompt. WorkingDirectory
        /// is set to the exe's folder.
        /// </summary>
        public static bool RunElevated(Env env, string exe, string args, out int exitCode)
        {
            exitCode = -1;
            env.Log("elevate: " + exe + (Motw.Has(exe) ? " (internet zone mark)" : ""));
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            Process p;
            // With shell execute, Process.Start can return null when no new process was created;
            // that case is handled below.
            try { p = Process.Start(psi); }
            catch (System.ComponentModel.Win32Exception e)
            {
                // the user declined the prompt: not an error
                if (e.NativeErrorCode == 1223) { env.Log("elevate: declined (UAC / SmartScreen: ERROR_CANCELLED)"); return false; }
                // Any other Win32 failure is a real error and keeps its native code.
                var ee = new ConnException("C3", "elevated start of " + exe + " failed: Windows error " + e.NativeErrorCode + " " + e.Message, e);
                ee.Native = e.NativeErrorCode;
                throw ee;
            }
            catch (Exception e) { throw new ConnException("C3", "elevated start of " + exe + " failed: " + e.Message, e); }
            if (p == null) throw new ConnException("C3", "elevated start of " + exe + ": Windows started no process");
            using (p)
            {
                // Blocks the calling thread until the elevated process exits, with no timeout.
                p.WaitForExit();
                // If ExitCode cannot be read, C3 is thrown instead of returning true.
                try { exitCode = p.ExitCode; }
                catch (Exception e) { throw new ConnException("C3", "elevated process: exit code not readable: " + e.Message, e); }
            }
            env.Log("elevate: exit code " + exitCode);
            return true;
        }

        public static string CurrentSid()
        {
            // This is the SID that access-denied messages compare against AllowedSid. A platform
            // without SIDs (Mono leaves WindowsIdentity.User unimplemented) gives null.
            try { using (var id = WindowsIdentity.GetCurrent()) return id.User?.Value; }
            catch (NotImplementedException) { return null; }
        }

        /// <summary>
        /// Returns the last lines of the service log, each prefixed with "  | " for embedding in a
        /// report. A missing or unreadable log yields a text instead of an exception.
        /// </summary>
        public static string ServiceLogTail(int lines)
        {
            try
            {
                var l = Path.Combine(TunnelConfig.InstallDir, "tunnel.log");
                if (!File.Exists(l)) return "(no service log)";
                // Sharing ReadWrite and Delete lets the read proceed while another process keeps
                // the log open for writing.
                using (var f = new FileStream(l, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(f, Encoding.UTF8))
                {
                    var all = r.ReadToEnd().Replace("\r", "").TrimEnd('\n').Split('\n');
                    return string.Join("\n", all.Skip(Math.Max(0, all.Length - lines)).Select(x => "  | " + x));
                }
            }
            catch (Exception e) { return "(service log not readable: " + e.Message + ")"; }
        }
    }
}
