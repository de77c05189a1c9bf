/*
 * Keeps what is needed to undo one phone's setup in a per-serial file that is encrypted for the
 * current Windows user, together with the small record types for check results, launcher apps and
 * other users. Save and Load are paired through FileFor, so a state saved for a serial is found
 * again by that same serial. Load returns null both when no file exists and when it cannot be
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace HedgeSetup
{
	// ==================================================================
	//  The state worth remembering about one phone
	// ==================================================================
	internal sealed class SetupState
	{
		public string Serial, Server, DeviceId, DeviceToken, ClaimUrl, ManagerEmail;
		public List<string> Uninstalled = new List<string>();

		public static string FileFor(string serial)
		{
			// Each character outside letters, digits, '.', '_' and '-' becomes '_', so "ab:cd" is
			// stored as "ab_cd.dat"; a null serial uses "phone".
			string clean = Regex.Replace(serial ?? "phone", @"[^A-Za-z0-9._-]", "_");
			return Path.Combine(Log.DefaultFolder, "phones", clean + ".dat");
		}
		public void Save()
		{
			// saved_at is written as UTC, but Load does not read it back.
			string json = Json.Write(new Dictionary<string, object>
			{
				{ "serial", Serial }, { "server", Server }, { "device_id", DeviceId },
				{ "device_token", DeviceToken }, { "claim_url", ClaimUrl },
				{ "manager_email", ManagerEmail },
				{ "uninstalled", Uninstalled },
				{ "saved_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") }
			});
			// The token is sensitive, so encrypt it to this Windows account (DPAPI).
			string dest = FileFor(Serial);
			// The phones folder may not exist yet on first save, and WriteAllBytes would fail
			// without it.
			Directory.CreateDirectory(Path.GetDirectoryName(dest));
			// With CurrentUser scope and no extra entropy, only the same Windows account on this
			// machine can decrypt the file.
			File.WriteAllBytes(dest, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
			Log.Write("state", "Saved the undo information to " + dest);
		}
		public static SetupState Load(string serial)
		{
			string path = FileFor(serial);
			if (!File.Exists(path)) return null;
			try
			{
				// A file from another account, a damaged file or bad JSON all throw here and end
				// up in the catch, which logs the reason and returns null like a missing file.
				string json = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
				var d = Json.ParseObject(json);
				return new SetupState
				{
					Serial = Json.Str(d, "serial"), Server = Json.Str(d, "server"),
					DeviceId = Json.Str(d, "device_id"), DeviceToken = Json.Str(d, "device_token"),
					ClaimUrl = Json.Str(d, "claim_url"), ManagerEmail = Json.Str(d, "manager_email"),
					Uninstalled = Json.StrList(d, "uninstalled")
				};
			}
			catch (Exception ex) { Log.Write("state", "Couldn't read " + path + ": " + ex.Message); return null; }
		}
		public static void Delete(string serial)
		{
			// File.Delete does not throw for a missing file; other IO errors are ignored, but
			// other exception types still propagate.
			try { File.Delete(FileFor(serial)); } catch (IOException) { }
		}
	}

	// One line of the "is this going to work?" report.
	internal sealed class CheckItem
	{
		public CheckLevel Level;
		public string Title, Detail;
	}

	// One app on the phone's launcher.
	internal sealed class LauncherApp
	{
		public string Package, Label;
		public bool IsSystem;
		public string AlwaysKept;
		public bool Hidden;
	}

	// Someone else's account on the phone: a work profile, a guest user or a
	// second user.
	internal sealed class OtherUser
	{
		public int Id;
		public string Name;
		public int Flags;
		public string Kind
		{
			get
			{
				// Checks run in order and the first match wins: a Secure Folder name beats any
				// flag, and Flags 0x24 reports "work profile" because 0x20 is tested before 0x4.
				// No matching bit gives "second user".
				if (Name != null && Name.IndexOf("Secure Folder", StringComparison.OrdinalIgnoreCase) >= 0) return "Secure Folder";
				if ((Flags & 0x20) != 0) return "work profile";
				if ((Flags & 0x4) != 0) return "guest user";
				if ((Flags & 0x1000) != 0) return "private space";
				return "second user";
			}
		}
	}
}
