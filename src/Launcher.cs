/*
 * Models the JSON manifest of a distribution: each shipped file with its size, SHA-256 hash and
 * optional flags, plus an optional launcher entry and a wireguard group of two such entries.
 * Manifest.Parse turns raw bytes into this object graph with DataContractJsonSerializer, which
 * matches members by the Name in each DataMember attribute, not by the C# field name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Cache;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace AldaRio
{
    // ---- dist/manifest.json ----
    [DataContract]
    public class FileEntry
    {
        [DataMember(Name = "path")]   public string Path;
        [DataMember(Name = "size")]   public long Size;
        [DataMember(Name = "sha256")] public string Sha256;
        /// <summary>
        /// The four nullable members use EmitDefaultValue = false, so they are left out when
        /// written as null and stay null when their key is absent from the JSON.
        /// </summary>
        [DataMember(Name = "mtime", EmitDefaultValue = false)] public long? MTime;
        [DataMember(Name = "gz",    EmitDefaultValue = false)] public bool? Gz;
        [DataMember(Name = "csize", EmitDefaultValue = false)] public long? CSize;
        [DataMember(Name = "once",  EmitDefaultValue = false)] public bool? Once;
        // on-the-wire size (gz files are decompressed locally on fetch)
        public long Stored { get { return Gz == true && CSize != null ? CSize.Value : Size; } }
        /// <summary>
        /// An absent "once" key and an explicit false both read as false.
        /// </summary>
        public bool IsOnce { get { return Once == true; } }
    }
    [DataContract]
    public class LauncherEntry
    {
        [DataMember(Name = "path")]    public string Path;
        [DataMember(Name = "size")]    public long Size;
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
    public class Manifest
    {
        [DataMember(Name = "format")]  public int Format;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "exe",    EmitDefaultValue = false)] public string Exe;
        [DataMember(Name = "blobs",  EmitDefaultValue = false)] public string Blobs;
        [DataMember(Name = "launcher",  EmitDefaultValue = false)] public LauncherEntry Launcher;
        [DataMember(Name = "wireguard", EmitDefaultValue = false)] public WgFiles Wireguard;
        /// <summary>
        /// Missing keys are not rejected, so Files stays null if the JSON has no "files" array, and
        /// callers must allow for that.
        /// </summary>
        [DataMember(Name = "files")]   public List<FileEntry> Files;

        /// <summary>
        /// Malformed JSON or a type mismatch surfaces as an exception from ReadObject. Nothing is
        /// caught here, so the caller decides how a bad manifest is handled.
        /// </summary>
        public static Manifest Parse(byte[] data)
        {
            var s = new DataContractJsonSerializer(typeof(Manifest));
            using (var ms = new MemoryStream(data)) { return (Manifest)s.ReadObject(ms); }
        }
    }

}
