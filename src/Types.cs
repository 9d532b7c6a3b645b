/*
 * Shared enums for the run mode and result state, plus the progress callback signature.
 */
namespace AldaRio
{
    public enum Mode { Check, Install, Repair }
    public enum State { UpToDate, Updated, Offline, ServerError, NotInstalled, GameRunning, DiskFull, DownloadFailed, ApplyFailed, SelfUpdated, BadFolder }

    public delegate void ProgressFn(string status, long done, long total, string detail);
}
