/*
 * Installs and removes the tunnel service from an elevated process. Install copies the running
 * executable and the WireGuard DLL into the install directory and checks the copied DLL's
 * Authenticode signature and signer. It then writes the allowed SID and endpoints to HKLM and
 * creates or reconfigures the service through sc.exe, finishing with its security descriptor. It
 * returns 0 on success, 2 when not elevated, 3 on a failed signature check, 4 when creating or
 * configuring the service fails and 5 when sdset fails. Uninstall reverses these steps, and
 * WinTrust wraps the WinVerifyTrust call used by the signature check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace AldaRio
{
    /// <summary>
    /// Installs and removes the optional game tunnel: one service, its
    /// configuration and the files we ship.
    /// </summary>
    public static class TunnelInstaller
    {
        /// <summary>
        /// Checks the current token's membership in the Administrators role.
        /// </summary>
        public static bool IsElevated()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Arguments are joined with single spaces, so any argument holding spaces must carry its
        /// own quotes. Output is read before WaitForExit, and it is logged only when the exit code
        /// is non-zero. The exit code is returned.
        /// </summary>
        private static int Sc(Action<string> log, params string[] a)
        {
            ProcessStartInfo si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), string.Join(" ", a));
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.RedirectStandardOutput = true;
            using (Process p = Process.Start(si))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                log("sc " + a[0] + ": exit " + p.ExitCode + (p.ExitCode == 0 ? "" : " " + o.Trim().Replace("\r\n", " ")));
                return p.ExitCode;
            }
        }

        /// <summary>Signed by WireGuard's certificate, as shipped.</summary>
        public static string CheckSignature(string path)
        {
            // Returns null when the file passes, otherwise a reason. WinVerifyTrust must return 0,
            // and the signing certificate's subject must then contain the expected name.
            int r = WinTrust.Verify(path);
            if (r != 0) return "signature invalid (0x" + r.ToString("x8") + ")";
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate c = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path);
                // Case-insensitive substring match on the subject text.
                if (c.Subject.IndexOf("WireGuard LLC", StringComparison.OrdinalIgnoreCase) < 0)
                    return "unexpected signer " + c.Subject;
            }
            catch (Exception e) { return "no signer: " + e.Message; }
            return null;
        }

        public static int Install(Action<string> log, string sid, string dll, string license, string endpoints)
        {
            // An invalid sid string makes the SecurityIdentifier constructor below throw before
            // any file or key is written.
            if (!IsElevated()) { log("install: not elevated"); return 2; }
            // Validate before anything is written.
            new SecurityIdentifier(sid);
            string dir = TunnelConfig.InstallDir;
            Directory.CreateDirectory(dir);
            // Stops a running service first, so its executable and DLL can be overwritten.
            StopService(log);

            string me = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The service runs this same executable, launched with --service.
            File.Copy(me, TunnelConfig.ServiceExe, true);
            File.Copy(dll, Path.Combine(dir, "wireguard.dll"), true);
            if (license != null && File.Exists(license))
                File.Copy(license, Path.Combine(dir, "wireguard-nt-LICENSE.txt"), true);
            File.WriteAllText(Path.Combine(dir, "NOTICE.txt"),
                "RF Unity game tunnel. Uses wireguard-nt (wireguard.dll, unmodified, see wireguard-nt-LICENSE.txt).\r\n");

            // Trust what's on disk, not what the argument said.
            string signed = CheckSignature(Path.Combine(dir, "wireguard.dll"));
            // On failure the copied DLL is deleted and Install returns 3; the executable and
            // notice already written stay in place.
            if (signed != null)
            {
                log("install: wireguard.dll " + signed);
                File.Delete(Path.Combine(dir, "wireguard.dll"));
                return 3;
            }

            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\RF Unity\Tunnel"))
            {
                k.SetValue("AllowedSid", sid);
                // An empty or null endpoints argument stores the default endpoint.
                k.SetValue("Endpoints", string.IsNullOrEmpty(endpoints) ? "203.0.113.10:51821" : endpoints);
            }

            bool exists = false;
            // Decides whether sc config or sc create runs below.
            foreach (ServiceController s in ServiceController.GetServices()) if (s.ServiceName == "AldaRioTunnel") exists = true;
            // The executable's path is quoted inside the quoted binPath value.
            string cmd = "\"\\\"" + TunnelConfig.ServiceExe + "\\\" --service\"";
            // Both paths register a demand-start service under LocalSystem with the same display
            // name.
            if (exists) {
                if (Sc(log, "config", "AldaRioTunnel", "binPath=", cmd, "start=", "demand", "obj=", "LocalSystem", "DisplayName=", "\"RF Unity Connection Service\"") != 0) return 4;
            } else {
                if (Sc(log, "create", "AldaRioTunnel", "binPath=", cmd, "start=", "demand", "obj=", "LocalSystem", "DisplayName=", "\"RF Unity Connection Service\"") != 0) return 4;
            }
            // The exit code of the description step is not checked.
            Sc(log, "description", "AldaRioTunnel", "\"Connects RF Unity to its game server while the game runs.\"");
            // Interactive users may query the service; the allowed user may
            // also start and stop it.
            string sd = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWRPWPLOCRRC;;;" + sid + ")";
            // The SID is inserted into the SDDL text as given; it was already parsed by
            // SecurityIdentifier at the start. A non-zero exit returns 5 after the service already
            // exists.
            if (Sc(log, "sdset", "AldaRioTunnel", sd) != 0) return 5;
            log("install: service " + "AldaRioTunnel" + " ready in " + dir);
            return 0;
        }

        /// <summary>
        /// Waits up to 15 s for Stopped. InvalidOperationException is taken as not installed, and
        /// any other error, including a wait timeout, is logged and ignored.
        /// </summary>
        private static void StopService(Action<string> log)
        {
            try
            {
                using (ServiceController s = new ServiceController("AldaRioTunnel"))
                    if (s.Status != ServiceControllerStatus.Stopped)
                    {
                        s.Stop();
                        s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    }
            }
            catch (InvalidOperationException) { /* not installed */ }
            catch (Exception e) { log("stop: " + e.Message); }
        }

        /// <summary>
        /// Returns 0 once elevated, whatever the later steps do; their failures are only logged,
        /// and the sc delete result is ignored.
        /// </summary>
        public static int Uninstall(Action<string> log)
        {
            if (!IsElevated()) { log("uninstall: not elevated"); return 2; }
            StopService(log);
            Sc(log, "delete", "AldaRioTunnel");
            try { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\RF Unity\Tunnel", false); }
            catch (Exception e) { log("registry: " + e.Message); }
            // Give the service host a moment to release the DLL, then remove
            // our files.
            for (int i = 0; i < 10; i++)
            {
                // Up to 10 attempts 500 ms apart, about 5 s in all; the loop ends on a successful
                // delete or when the directory is already gone.
                try { if (Directory.Exists(TunnelConfig.InstallDir)) Directory.Delete(TunnelConfig.InstallDir, true); break; }
                catch (Exception) { Thread.Sleep(500); }
            }
            log("uninstall: done");
            return 0;
        }
    }

    /// <summary>
    /// Authenticode verification through WinVerifyTrust.
    /// </summary>
    internal static class WinTrust
    {
        /// <summary>
        /// Sequential layouts passed to WinVerifyTrust by reference; Data points at a FileInfoW
        /// through pFile.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfoW { public uint cbStruct; public string pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }
        [StructLayout(LayoutKind.Sequential)]
        private struct Data
        {
            public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData; public uint dwUIChoice;
            public uint fdwRevocationChecks; public uint dwUnionChoice; public IntPtr pFile; public uint dwStateAction;
            public IntPtr hWVTStateData; public IntPtr pwszURLReference; public uint dwProvFlags; public uint dwUIContext; public IntPtr pSignatureSettings;
        }
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref Data data);

        /// <summary>
        /// Returns the verify call's result, 0 meaning the signature passed. The second call with
        /// state action 2 releases the state data that the first call left in hWVTStateData.
        /// </summary>
        public static int Verify(string path)
        {
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            FileInfoW fi = new FileInfoW();
            fi.cbStruct = (uint)Marshal.SizeOf(typeof(FileInfoW));
            fi.pcwszFilePath = path;
            // The file info lives in unmanaged memory because Data carries only a pointer to it.
            // DestroyStructure frees the marshalled path string before FreeHGlobal frees the
            // block.
            IntPtr fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfoW)));
            try
            {
                Marshal.StructureToPtr(fi, fiPtr, false);
                Data d = new Data();
                d.cbStruct = (uint)Marshal.SizeOf(typeof(Data));
                d.dwUIChoice = 2; // WTD_UI_NONE
                d.fdwRevocationChecks = 0;
                d.dwUnionChoice = 1; // file
                d.pFile = fiPtr;
                d.dwStateAction = 1; // WTD_STATEACTION_VERIFY
                d.dwProvFlags = 0x80;
                int r = WinVerifyTrust(new IntPtr(-1), ref action, ref d);
                d.dwStateAction = 2;
                // The result of the releasing call is ignored.
                WinVerifyTrust(new IntPtr(-1), ref action, ref d);
                return r;
            }
            finally { Marshal.DestroyStructure(fiPtr, typeof(FileInfoW)); Marshal.FreeHGlobal(fiPtr); }
        }
    }
}
