/*
 * Installs and removes the tunnel Windows service from the launcher, which must already be
 * elevated. Install stops any running copy and copies the launcher itself and the tunnel driver
 * into the install folder. It rejects the driver unless its Authenticode signature verifies and
 * names the expected signer. It then stores the permitted user SID and the endpoints in the
 * registry, creates or reconfigures the service through sc.exe and replaces the service's security
 * descriptor. Uninstall stops the service, deletes it and its registry key, and retries the folder
 * removal. Both return numeric codes: 0 for success, and Install uses a separate nonzero value for
 * each failing step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AldaRio
{
    public static class TunnelInstaller
    {
        /// <summary>
        /// True only when the current token is in the Administrators role; Install and Uninstall
        /// refuse with code 2 otherwise.
        /// </summary>
        public static bool IsElevated()
        {
            using (var id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Runs sc.exe by its full system-directory path rather than a PATH lookup, and returns its
        /// exit code. Output is read to the end before WaitForExit so a full redirect buffer cannot
        /// block the child. The log names only the first word of args, e.g. "sc config: exit 0",
        /// and appends the output flattened to one line only on a nonzero exit.
        /// </summary>
        private static int Sc(Action<string> log, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true
            }))
            {
                var o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                log("sc " + args.Split(' ')[0] + ": exit " + p.ExitCode
                    + (p.ExitCode != 0 ? " " + o.Trim().Replace("\r\n", " ") : ""));
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Stops the service only if it is not already stopped, waiting up to 15 s. A missing
        /// service surfaces as InvalidOperationException and is ignored. Any other failure,
        /// including the wait timing out, is only logged, so Install goes on and relies on Retry
        /// for files still in use.
        /// </summary>
        private static void StopService(Action<string> log)
        {
            // while the old service holds the files, copying fails with "in use".
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController(TunnelConfig.ServiceName))
                {
                    if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(15));
                    }
                }
            }
            catch (InvalidOperationException) { /* noop: does not exist */ }
            catch (Exception e) { log("stop: " + e.Message); }
        }

        /// <summary>
        /// Returns 0 on success, otherwise the step that failed: 2 not elevated, 9 sid is not a SID
        /// string, 8 component missing, 6 copy failed, 3 driver signature rejected, 4 service
        /// create or config failed, 5 permissions not applied. Exceptions from the registry writes
        /// are not caught here and reach the caller.
        /// </summary>
        public static int Install(Action<string> log, string sid, string dll, string license, string endpoints)
        {
            if (!IsElevated()) { log("install: not elevated"); return 2; }
            // The account name only feeds the log line, so a failed lookup leaves "?" instead of
            // aborting.
            var who = "?";
            try { using (var id = WindowsIdentity.GetCurrent()) who = id.Name; }
            catch (Exception) { }
            log("install: elevated as " + who + " for " + sid + ", component "
                + dll + ", license " + (license ?? "-") + ", endpoint " + (endpoints ?? "-"));
            // Parsing as SecurityIdentifier rejects a malformed sid before it is written to the
            // registry or appended to the SDDL below.
            try { new SecurityIdentifier(sid); }
            catch (Exception e) { log("install: bad user id: " + e.Message); return 9; }
            if (string.IsNullOrEmpty(dll) || !File.Exists(dll))
            {
                log("install: the component file is missing (removed by an antivirus?): " + dll);
                return 8;
            }

            var dir = TunnelConfig.InstallDir;
            // Runs before the copies below, which overwrite the service's own executable.
            StopService(log);
            // The launcher's own assembly becomes the service executable; the service definition
            // below starts that copy with --service.
            var self = System.Reflection.Assembly.GetExecutingAssembly().Location;
            try
            {
                Directory.CreateDirectory(dir);
                // Overwrite true lets a reinstall or repair replace existing files, and Retry
                // absorbs transient locks.
                Retry(() => File.Copy(self, TunnelConfig.ServiceExe, true));
                Retry(() => File.Copy(dll, Path.Combine(dir, "wireguard.dll"), true));
                // The license copy is optional: a null or missing path skips it without a log
                // line.
                if (license != null && File.Exists(license))
                    Retry(() => File.Copy(license, Path.Combine(dir, "wireguard-nt-LICENSE.txt"), true));
                File.WriteAllText(Path.Combine(dir, "NOTICE.txt"),
                    "RF Unity game tunnel. Uses wireguard-nt (wireguard.dll, unmodified, " +
                    "see wireguard-nt-LICENSE.txt).\r\n");
                log("install: files copied to " + dir);
            }
            catch (IOException e) { log("install: copying the files failed: " + e); return 6; }
            catch (UnauthorizedAccessException e) { log("install: copying the files failed: " + e); return 6; }
            // The installed copy is checked, not the source, so the verified file is the one the
            // service will load. On rejection it is deleted so the failed driver is not left in
            // place.
            var bad = CheckSignature(Path.Combine(dir, "wireguard.dll"));
            if (bad != null)
            {
                log("install: wireguard.dll " + bad);
                try { File.Delete(Path.Combine(dir, "wireguard.dll")); }
                catch (Exception e) { log("install: " + e.Message); }
                return 3;
            }

            // CreateSubKey also opens an existing key, so a reinstall overwrites both values. A
            // null or empty endpoints argument falls back to the built-in default.
            using (var k = Registry.LocalMachine.CreateSubKey(TunnelConfig.RegKey))
            {
                k.SetValue("AllowedSid", sid);
                k.SetValue("Endpoints", string.IsNullOrEmpty(endpoints)
                    ? TunnelConfig.DefaultEndpoint : endpoints);
            }

            // An existing service is updated with config, so a reinstall changes its path and
            // account without a delete and create; otherwise it is created.
            var exists = System.ServiceProcess.ServiceController.GetServices()
                .Any(s => s.ServiceName == TunnelConfig.ServiceName);
            // Two levels of quoting: the outer pair keeps binPath as one sc.exe argument, and the
            // escaped inner pair quotes the exe path so spaces survive. E.g. for C:\Program
            // Files\X\svc.exe, sc receives binPath= "\"C:\Program Files\X\svc.exe\" --service".
            var binpath = "\"\\\"" + TunnelConfig.ServiceExe + "\\\" --service\"";
            var rc = exists
                ? Sc(log, "config " + TunnelConfig.ServiceName + " binPath= " + binpath + " start= demand obj= LocalSystem DisplayName= \"" + TunnelConfig.DisplayName + "\"")
                : Sc(log, "create " + TunnelConfig.ServiceName + " binPath= " + binpath + " start= demand obj= LocalSystem DisplayName= \"" + TunnelConfig.DisplayName + "\"");
            if (rc != 0) return 4;
            // The description's exit code is ignored, so a failure here does not stop the install.
            Sc(log, "description " + TunnelConfig.ServiceName + " \"Connects RF Unity to its game server while the game runs.\"");

            // SY and BA manage the service, interactive users may only query it,
            // the allowed user may also start and stop it.
            var sddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWRPWPLOCRRC;;;" + sid + ")";
            // sdset replaces the whole descriptor, so every ACE the service needs must be in this
            // one string. The sid appended here was validated above.
            if (Sc(log, "sdset " + TunnelConfig.ServiceName + " " + sddl) != 0) return 5;
            log("install: service " + TunnelConfig.ServiceName + " ready in " + dir);
            return 0;
        }

        // the security scan after a copy transiently locks files; up to 8 tries
        private static void Retry(Action a)
        {
            // Runs a once. On IOException or UnauthorizedAccessException it sleeps 400 ms and
            // tries again, and the eighth failure is rethrown, so the longest wait is 7 × 400 ms =
            // 2.8 s. Other exception types propagate at once.
            for (int i = 1; ; i++)
            {
                try { a(); return; }
                catch (IOException) { if (i >= 8) throw; }
                catch (UnauthorizedAccessException) { if (i >= 8) throw; }
                System.Threading.Thread.Sleep(400);
            }
        }

        /// <summary>
        /// Returns null when the file passes WinTrust.Verify and its signer's subject contains the
        /// expected publisher name, compared case-insensitively; otherwise it returns a reason for
        /// the log. The first check covers the signature and chain, the second which signer it is.
        /// </summary>
        public static string CheckSignature(string path)
        {
            var ok = WinTrust.Verify(path);
            // A nonzero code is shown as eight hex digits, e.g. -2146762496 becomes 0x800b0100.
            if (ok != 0) return "signature invalid (0x" + ok.ToString("x8") + ")";
            try
            {
                // CreateFromSignedFile throws when no signer certificate can be read; that becomes
                // a reason instead of an exception.
                var c = X509Certificate.CreateFromSignedFile(path);
                if (c.Subject.IndexOf("WireGuard LLC", StringComparison.OrdinalIgnoreCase) < 0)
                    return "unexpected signer " + c.Subject;
            }
            catch (Exception e) { return "no signer: " + e.Message; }
            return null;
        }

        /// <summary>
        /// Once elevated this always returns 0. Failures to stop, delete, remove the registry key
        /// or delete the folder are logged or swallowed, so a partial uninstall still reaches the
        /// end.
        /// </summary>
        public static int Uninstall(Action<string> log)
        {
            if (!IsElevated()) { log("uninstall: not elevated"); return 2; }
            StopService(log);
            // The exit code is ignored, so a missing service does not abort the rest.
            Sc(log, "delete " + TunnelConfig.ServiceName);
            // With throwOnMissingSubKey false, a missing key is a no-op.
            try { Registry.LocalMachine.DeleteSubKeyTree(TunnelConfig.RegKey, false); }
            catch (Exception e) { log("registry: " + e.Message); }
            // the files may still be locked for a moment, try several times
            for (int i = 0; i < 10; i++)
            {
                // Up to 10 attempts with 500 ms pauses, about 5 s in total. After the last failure
                // the loop simply ends and the folder may remain.
                try
                {
                    if (Directory.Exists(TunnelConfig.InstallDir)) Directory.Delete(TunnelConfig.InstallDir, true);
                }
                catch (Exception) { System.Threading.Thread.Sleep(500); continue; }
                // Reached only when the delete succeeded or the folder was already gone.
                break;
            }
            log("uninstall: done");
            return 0;
        }
    }

    // Authenticode check through WinVerifyTrust (wintrust.dll)
    internal static class WinTrust
    {
        /// <summary>
        /// Mirrors WINTRUST_FILE_INFO. The Unicode charset marshals the path as a wide string, as
        /// the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfoW
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }
        /// <summary>
        /// Mirrors WINTRUST_DATA field by field. cbStruct tells WinVerifyTrust which fields are
        /// present, so field order and widths must match the native layout.
        /// </summary>
        private struct Data
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref Data data);

        // 0 = Authenticode and chain ok, otherwise the TRUST_E_* code
        public static int Verify(string path)
        {
            // The action GUID selects the verification policy that WinVerifyTrust applies.
            var g = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var fi = new FileInfoW { cbStruct = (uint)Marshal.SizeOf(typeof(FileInfoW)), pcwszFilePath = path };
            // The file info lives in unmanaged memory because Data carries only a pointer to it.
            var pi = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfoW)));
            try
            {
                // fDeleteOld is false because the freshly allocated block holds nothing to free.
                Marshal.StructureToPtr(fi, pi, false);
                var d = new Data
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(Data)),
                    dwUIChoice = 2,                 // NO_UI
                    fdwRevocationChecks = 0,        // no CRL checking (offline)
                    dwUnionChoice = 1,              // WTD_CHOICE_FILE
                    pFile = pi,
                    dwStateAction = 1,              // WTD_STATEACTION_VERIFY
                    dwProvFlags = 0x00000080        // REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                // rc is kept from the verify call; the result of the close call is ignored.
                var rc = WinVerifyTrust(new IntPtr(-1), ref g, ref d);   // -1 = INVALID_HANDLE_VALUE
                d.dwStateAction = 2;                // WTD_STATEACTION_CLOSE, free the state data
                // The close must reuse the same Data, because the verify call filled hWVTStateData
                // and that state is released here.
                WinVerifyTrust(new IntPtr(-1), ref g, ref d);
                return rc;
            }
            finally
            {
                // DestroyStructure frees the marshalled path string before the block itself is
                // released; the finally releases both even when verification throws.
                Marshal.DestroyStructure(pi, typeof(FileInfoW));
                Marshal.FreeHGlobal(pi);
            }
        }
    }
}
