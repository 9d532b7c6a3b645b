/*
 * Deserializes the update manifest JSON into data-contract classes with
 * DataContractJsonSerializer, then exposes the payload as one sequence. Parse builds the whole
 * object graph from raw bytes. All walks the top-level file list and then each group's list, and
 * Group finds one group by id. FileEntry keeps the original size and hash alongside an optional
 * compressed blob size, and Stored picks between them. Optional members use nullable types, so
 * their absence reads as null rather than as a real value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace AldaRio
// Read the manifest (manifest.json). Payload files are under files[], and under groups[n].files[]
// as well when the manifest carries groups. Once-only entries ("once": true) are flagged via IsOnce.
// Manifests without groups or once flags parse unchanged.
{
    [DataContract]
    public class FileEntry
    {
        [DataMember(Name = "path")]   public string Path;
        [DataMember(Name = "size")]   public long   Size;      // size of the original
        [DataMember(Name = "sha256")] public string Sha256;    // hash of the original
        [DataMember(Name = "mtime", EmitDefaultValue = false)]  public long?  MTime;
        [DataMember(Name = "gz",    EmitDefaultValue = false)]  public bool?  Gz;     // blob with gzip encoding
        [DataMember(Name = "csize", EmitDefaultValue = false)]  public long?  CSize;  // blob size; Size stays original
        [DataMember(Name = "once",  EmitDefaultValue = false)]  public bool?  Once;

        // Stored size: CSize when gz and CSize is present, otherwise Size.
        public long Stored { get { return (Gz ?? false) && CSize.HasValue ? CSize.Value : Size; } }
        /// <summary>
        /// A missing "once" member leaves Once null, which counts as false.
        /// </summary>
        public bool IsOnce { get { return Once ?? false; } }
    }
    [DataContract]
    public class LauncherEntry
    {
        [DataMember(Name = "path")]    public string Path;
        [DataMember(Name = "size")]    public long   Size;
        [DataMember(Name = "sha256")]  public string Sha256;
        [DataMember(Name = "version")] public string Version;
    }
    [DataContract]
    public class WgFiles
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "dll")]     public LauncherEntry Dll;
        [DataMember(Name = "license")] public LauncherEntry License;
    }
    [DataContract]
    public class FileGroup
    {
        [DataMember(Name = "id")]          public string Id;
        /// <summary>
        /// These counters are plain value types, so a group that omits them reads as 0, the same as
        /// a real zero.
        /// </summary>
        [DataMember(Name = "file_count", EmitDefaultValue = false)]  public int FileCount;
        [DataMember(Name = "total_size", EmitDefaultValue = false)]  public long TotalSize;
        [DataMember(Name = "stored_size", EmitDefaultValue = false)] public long StoredSize;
        /// <summary>
        /// May be null when a group omits "files"; All skips such groups.
        /// </summary>
        [DataMember(Name = "files")]       public List<FileEntry> Files;
    }
    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "format")]  public int Format;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "exe", EmitDefaultValue = false)]      public string Exe;       // path of the exe to launch
        [DataMember(Name = "blobs", EmitDefaultValue = false)]    public string Blobs;
        [DataMember(Name = "launcher", EmitDefaultValue = false)]  public LauncherEntry Launcher;
        [DataMember(Name = "wireguard", EmitDefaultValue = false)] public WgFiles Wireguard;
        [DataMember(Name = "groups", EmitDefaultValue = false)]   public List<FileGroup> Groups;
        [DataMember(Name = "files")]   public List<FileEntry> Files;

        public static Manifest Parse(byte[] data)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Manifest));
            // Malformed JSON makes ReadObject throw, and Parse does not catch it.
            using (MemoryStream ms = new MemoryStream(data))
                return (Manifest)ser.ReadObject(ms);
        }

        // All payload entries: top-level files[] plus the files[] of every group.
        // Callers choose their population with IsOnce.
        public IEnumerable<FileEntry> All()
        {
            // Concat is lazy, so group lists are read only when the result is enumerated. With 3
            // top-level entries and groups of 2 and 5 entries, it yields 10 entries, top-level
            // first, with duplicates kept.
            IEnumerable<FileEntry> all = Files ?? new List<FileEntry>();
            if (Groups != null)
            {
                foreach (FileGroup g in Groups)
                {
                    if (g != null && g.Files != null)
                        all = all.Concat(g.Files);
                }
            }
            return all;
        }

        // The named group, or null when the manifest has no such group.
        public FileGroup Group(string id)
        {
            if (Groups == null) return null;
            // Ids match case-insensitively, null groups are skipped, and the first match wins.
            return Groups.FirstOrDefault(g => g != null && string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase));
        }

    }
}
