/*
 * Gathers everything read from one phone: device identity, the app's own status dictionary,
 * default apps, accounts, other users, launcher apps, keyboards and the check results. Derived
 * properties turn these raw fields into the yes/no answers and display name that the rest of the
 * setup reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace HedgeSetup
{
	// Everything the setup knows about one phone.
	internal sealed class PhoneReport
	{
		public string Serial, Model, Manufacturer, Brand, Android;
		public int Sdk;
		public string DeviceOwner;
		public int HedgeVersionCode;
		public string HedgeVersionName;
		public Dictionary<string, object> HedgeStatus;
		public string Dialer, Sms, Home;

		public CallingState Calling;

		public bool HedgeIsOwner { get { return DeviceOwner == "com.sollatix.hedge"; } }
		public bool HedgeEnrolled
		{
			get { return HedgeStatus != null && Json.Bool(HedgeStatus, "enrolled") == true; }
		}
		public bool HedgeArmed
		{
			get
			{
				// With no status dictionary, being device owner is taken as armed. With a
				// dictionary, a missing "armed" value also counts as armed, so only an explicit
				// false gives false.
				if (HedgeStatus == null) return HedgeIsOwner;
				var armed = Json.Bool(HedgeStatus, "armed");
				return armed == true || armed == null;
			}
		}

		public List<string> Accounts = new List<string>();
		public List<OtherUser> OtherUsers = new List<OtherUser>();
		public List<LauncherApp> Apps = new List<LauncherApp>();
		public List<string> Keyboards = new List<string>();
		public List<CheckItem> Checks = new List<CheckItem>();

		/// <summary>
		/// A single Block-level check is enough to block the whole setup.
		/// </summary>
		public bool Blocked { get { return Checks.Any(check => check.Level == CheckLevel.Block); } }
		public string Name
		{
			get
			{
				string m = Manufacturer ?? "", d = Model ?? "phone";
				// Avoids repeating the maker: Manufacturer "google" with Model "Pixel 7" gives
				// "Google Pixel 7", while Model "Samsung Galaxy" with Manufacturer "samsung" stays
				// "Samsung Galaxy". An empty or null Manufacturer also returns the model alone,
				// and a null Model becomes "phone".
				return d.StartsWith(m, StringComparison.OrdinalIgnoreCase) || m.Length == 0
					? d : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(m) + " " + d;
			}
		}

		public Dictionary<string, object> DeviceJson()
		{
			// Null strings become "" so every key is always present in the JSON.
			return new Dictionary<string, object>
			{
				{ "model", Model ?? "" }, { "manufacturer", Manufacturer ?? "" },
				{ "android", Android ?? "" }, { "sdk", Sdk }
			};
		}
	}
}
