/*
 * Keeps the launcher's secrets (launcher_token, status_token, vpn_conf) per user, one file each in
 * the state folder, protected with the data protection of the current user and never in the plain
 * state.ini. A value that cannot be stored is kept in a session copy for the life of the process.
 * No call throws: a failure is logged without the value and kept as "<code> <detail>" in LastError
 * (storing) or LastReadError (reading), with the code dpapi for the protection and io for the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AldaRio
{
    public static class Secret
    {
        /// <summary>
        /// The last failure to store a value. A later success leaves it as it is, so that callers
        /// combining several saves can still read why one of them failed.
        /// </summary>
        public static string LastError;
        /// <summary>
        /// The last failure to read a stored value; cleared by the next successful read of one.
        /// </summary>
        public static string LastReadError;

        private static readonly Dictionary<string, string> Session = new Dictionary<string, string>();
        private static readonly object Lk = new object();

        private static string PathOf(Env env, string name) { return Path.Combine(env.StateDir, name + ".bin"); }

        /// <summary>True when the value is stored on this computer; false when it only lasts this session.</summary>
        public static bool Save(Env env, string name, string value)
        {
            lock (Lk)
            {
                Session.Remove(name);
                string code = "dpapi";
                try
                {
                    var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
                    code = "io";
                    // Written beside the file and then swapped in, so a failed write keeps the old one whole.
                    string path = PathOf(env, name), tmp = path + ".tmp";
                    File.WriteAllBytes(tmp, data);
                    if (File.Exists(path)) File.Replace(tmp, path, null, true);
                    else File.Move(tmp, path);
                    return true;
                }
                catch (Exception x)
                {
                    Session[name] = value;
                    LastError = code + " " + x.Message;
                    env.Log("secret " + name + ": not stored, kept for this session (" + LastError + ")");
                    return false;
                }
            }
        }

        /// <summary>The session copy, else the stored value; null when there is none or it cannot be read.</summary>
        public static string Load(Env env, string name)
        {
            lock (Lk)
            {
                string v;
                if (Session.TryGetValue(name, out v)) return v;
                string path = PathOf(env, name), code = "io";
                try
                {
                    if (!File.Exists(path)) return null;
                    var data = File.ReadAllBytes(path);
                    code = "dpapi";
                    v = Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
                    LastReadError = null;
                    return v;
                }
                catch (Exception x)
                {
                    LastReadError = code + " " + x.Message;
                    env.Log("secret " + name + ": not readable (" + LastReadError + ")");
                    return null;
                }
            }
        }

        public static void Delete(Env env, string name)
        {
            lock (Lk)
            {
                Session.Remove(name);
                try { File.Delete(PathOf(env, name)); }
                catch (Exception x) { env.Log("secret " + name + ": not removed (io " + x.Message + ")"); }
            }
        }
    }
}
