/*
 * Declares the launcher's run modes, a progress callback with done and total counts, and the
 * outcome states a run can end in.
 */
using System.Security.Cryptography;
using System.Windows.Forms;

namespace AldaRio
{
    public enum Mode { Check, Install, Repair }
    public delegate void ProgressFn(string status, long done, long total, string detail);

    public enum State
    {
        UpToDate,
        Updated,
        Offline,
        ServerError,
        NotInstalled,
        GameRunning,
        DiskFull,
        DownloadFailed,
        ApplyFailed,
        SelfUpdated,
        BadFolder,
    }
}
