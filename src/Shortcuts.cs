/*
 * Answers whether a file carries the Internet download mark and removes it, and places "RF Unity"
 * shortcuts on the desktop and in the Start menu. Ensure drives the shortcut work: it reads the
 * stored verdicts, asks Target for a path to point at, then calls Make once per location, and Make
 * either reuses a shortcut or writes one through Create. Target may copy a launcher found in a
 * download or temporary folder into the state folder, stripping the mark with Motw.Remove. Every
 * outcome goes to the log, and the shortcut verdicts go to the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace AldaRio
{
	public static class Motw
		// Whether a file comes from the Internet: Windows writes a Zone.Identifier data stream next to a downloaded file.
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern uint GetFileAttributesW(string path);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool DeleteFileW(string path);

		public static bool Has(string path)
		{
			try
			{
				// A null or empty path gives false without calling Windows. Otherwise the stream
				// is looked up by the name "path:Zone.Identifier"; all bits set means no such
				// stream could be read, and any other value counts as marked.
				return !string.IsNullOrEmpty(path) && GetFileAttributesW(path + ":Zone.Identifier") != uint.MaxValue;
			}
			catch(Exception)
			{
				return false;
			}
		}

		public static void Remove(string path)	// best effort
		{
			try
			{
				// Only the stream is deleted, not the file. DeleteFileW's result is ignored, so a
				// failed delete leaves the mark without any notice.
				if(Has(path)) DeleteFileW(path + ":Zone.Identifier");
			}
			catch(Exception)
			{
			}
		}
	}

	// "RF Unity" shortcuts to AldaRio.exe on the desktop and in the Start menu. Each is made once; the verdict is kept in
	// the state (desktop_shortcut / startmenu_shortcut).
	public static class Shortcuts
	{
		public const string Name = "RF Unity";

		[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
		static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);
		/// <summary>
		/// Returns a localized message only when the desktop shortcut was created in this call, and
		/// null in every other case, including a new Start menu shortcut. A location is tried only
		/// while its state key is empty, and any verdict stored for it, even "failed: …", keeps it
		/// from being tried again.
		/// </summary>
		public static string Ensure(Env env)
		{
			try
			{
				var desktop = env.DesktopDir != null && Ini.Get(env.State, "desktop_shortcut", "") == "";
				var startMenu = env.StartMenuDir != null && Ini.Get(env.State, "startmenu_shortcut", "") == "";
				if(!desktop && !startMenu) return null;
				// The stored verdicts are checked first, so an install that is not finished
				// records nothing and a later run can try again.
				if(!env.Installed) return null;
				var target = Target(env);
				// With no target, both state keys stay empty, so the next call retries.
				if(target == null) return null;
				string dialog = null;

				if(desktop)
				{
					var verdict = Make(env, env.DesktopDir, env.CommonDesktopDir, target);
					env.SetState("desktop_shortcut", verdict);
					// For example, the verdict "created C:\Users\x\Desktop\RF Unity.lnk" gives the
					// dialog text, while "found …" or "failed: …" gives none.
					if(verdict.StartsWith("created", StringComparison.Ordinal)) dialog = L.S("shortcut_created");
				}

				if(startMenu)
				{
					env.SetState("startmenu_shortcut", Make(env, env.StartMenuDir, env.CommonStartMenuDir, target));
				}

				return dialog;
			}
			catch(Exception e)
			{
				env.Log("shortcut: " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Checks run in order: the exact file name in dir, then any .lnk in dir or alsoDir, and
		/// only when neither matches is a new shortcut written.
		/// </summary>
		static string Make(Env env, string dir, string alsoDir, string target)
			// A shortcut verdict for the state: "created <path>", "found <path>" (an existing one), or "failed: <why>".
		{
			try
			{
				var lnk = Path.Combine(dir, "RF Unity.lnk");

				if(File.Exists(lnk))
				{
					env.Log("shortcut: " + lnk + " exists, left as it is");
					return "found " + lnk;
				}

				// A shortcut in either folder that already points at AldaRio.exe counts as ours.
				string[] where = {dir, alsoDir};

				foreach(var folder in where)
				{
					if(folder == null || !Directory.Exists(folder)) continue;

					foreach(var file in Directory.EnumerateFiles(folder, "*.lnk"))
					{
						var pointsTo = ReadTarget(file);
						// Only the file name is compared, so a shortcut to AldaRio.exe in any
						// folder counts as ours, while a renamed exe does not.
						if(pointsTo == null || !string.Equals(Path.GetFileName(pointsTo), "AldaRio.exe", StringComparison.OrdinalIgnoreCase)) continue;
						env.Log("shortcut: " + file + " already points to " + pointsTo + ", none added");
						return "found " + file;
					}
				}

				// Creates dir if it is missing and does nothing if it already exists.
				Directory.CreateDirectory(dir);
				Create(lnk, target, Path.GetDirectoryName(target), L.S("shortcut_desc"));
				env.Log("shortcut: created " + lnk + " -> " + target);
				return "created " + lnk;
			}
			catch(Exception e)
			{
				env.Log("shortcut: " + dir + ": " + e.GetType().Name + " " + e.Message);
				return "failed: " + e.Message;
			}
		}

		public static string Target(Env env)
			// Where a shortcut opens: the launcher in the game folder; else the running exe; else, when that runs from a
			// download or temporary folder, a copy of it in the state folder without the download mark.
			// null: there is no thing to point at.
		{
			var launcher = Path.Combine(env.GameDir, "AldaRio.exe");
			if(File.Exists(launcher)) return launcher;
			// The running exe is used where it stands when the game folder has no launcher and the
			// exe is not in a download or temporary folder.
			if(!IsTemporary(env.ExePath)) return env.ExePath;

			try
			{
				var dir = Path.Combine(env.StateDir, "launcher");
				var target = Path.Combine(dir, "AldaRio.exe");
				Directory.CreateDirectory(dir);
				// The copy is written under a .tmp name and the mark is removed from it before it
				// takes the final name, so a half-written copy never sits at the target path.
				// File.Replace is used when a target already exists, with no backup kept.
				File.Copy(env.ExePath, target + ".tmp", true);
				Motw.Remove(target + ".tmp");
				if(File.Exists(target)) File.Replace(target + ".tmp", target, null, true);
				else File.Move(target + ".tmp", target);

				// The launcher.ini beside the running exe goes along, unless the copy already has one.
				var named = Path.Combine(env.ExeDir, "launcher.ini");
				if(File.Exists(named) && !File.Exists(Path.Combine(dir, "launcher.ini")))
				{
					File.Copy(named, Path.Combine(dir, "launcher.ini"));
				}

				env.Log("shortcut: launcher copied to " + target);
				return target;
			}
			catch(Exception e)
			{
				env.Log("shortcut: copying the launcher to the state folder: " + e.Message);
				return null;
			}
		}

		public static bool IsTemporary(string path)
			// Whether the path lies in the Downloads folder or the temporary folder.
		{
			var p = Path.GetFullPath(path);

			foreach(var dir in new[]{Downloads(), Path.GetTempPath()})
				if(!string.IsNullOrEmpty(dir) && (p + Path.DirectorySeparatorChar).StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
					return true;

			return false;
		}

		public static string Downloads()	// the Shell's Downloads folder, or null; SHGetKnownFolderPath, not Environment.GetFolderPath: the latter has no arm for it
		{
			IntPtr p;
			// A nonzero HRESULT means the folder is unknown, and null is returned.
			if(SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) != 0) return null;
			// The string is copied out before the shell's CoTaskMem buffer is freed.
			try { return Marshal.PtrToStringUni(p); } finally { Marshal.FreeCoTaskMem(p); }
		}

		static void Create(string lnk, string target, string workDir, string description)
			// The COM object is released even when the shortcut cannot be saved.
		{
			var link = (IShellLinkW)new CShellLink();
			try
			{
				link.SetPath(target);
				link.SetWorkingDirectory(workDir);

				// The launcher's own icon.
				link.SetIconLocation(target, 0);

				// Long descriptions are cut to 250 characters; for example, 300 characters keep
				// the first 250.
				link.SetDescription(description.Length > 250 ? description.Substring(0, 250) : description);
				((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
			}
			finally { Marshal.FinalReleaseComObject(link); }
		}

		/// <summary>Where a shortcut points. null: not a readable .lnk, or no path in it.</summary>
		public static string ReadTarget(string lnk)
		{
			object shell = null;

			try
			{
				shell = new CShellLink();
				((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Load(lnk, 0);	// STGM_READ
				// The path is read into a 1024-character buffer, with no find data and flags 0.
				var path = new StringBuilder(1024);
				((IShellLinkW)shell).GetPath(path, path.Capacity, IntPtr.Zero, 0);
				// A shortcut that holds no file-system path yields an empty buffer and gives null.
				return path.Length > 0 ? path.ToString() : null;
			}
			catch(Exception)
			{
				return null;
			}
			finally
			{
				if(shell != null) Marshal.FinalReleaseComObject(shell);
			}
		}

		/// <summary>
		/// COM calls go through the vtable by position, so these methods must stay in this exact
		/// order; reordering or removing one would send calls to the wrong method.
		/// </summary>
		[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IShellLinkW
		{
			void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr findData, uint flags);
			void GetIDList(out IntPtr pidl);
			void SetIDList(IntPtr pidl);
			void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
			void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
			void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
			void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
			void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
			void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
			void GetHotkey(out short hotkey);
			void SetHotkey(short hotkey);
			void GetShowCmd(out int showCmd);
			void SetShowCmd(int showCmd);
			void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int cch, out int icon);
			void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
			void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string rel, uint reserved);
			void Resolve(IntPtr hwnd, uint flags);
			void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
		}

		/// <summary>The shell's link object (CLSID_ShellLink); off Windows, creating it throws.</summary>
		[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
		class CShellLink { }

	}
}
