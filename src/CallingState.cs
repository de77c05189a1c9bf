/*
 * Holds one phone's voice, data, network operator and IMS readings, and turns them into a compact
 * summary string and a plain sentence for the user.
 */
using System.Collections.Generic;

namespace HedgeSetup
{
	// ==================================================================
	//  Whether this phone will make calls and send texts
	// ==================================================================
	internal sealed class CallingState
	{
		public string Voice, Data, Operator;   // TelephonyManager constants / network operator name
		public string Ims;
		public List<string> ImsLines = new List<string>();

		public bool InService { get { return Voice == "IN_SERVICE"; } }
		public string Summary
		{
			get
			{
				string s = "voice " + (Voice ?? "unknown") + ", data " + (Data ?? "unknown");
				if (!string.IsNullOrEmpty(Operator)) s += ", network " + Operator;
				return s + ", IMS " + (Ims ?? "unknown");
			}
		}
		public string Plain
		{
			get
			{
				// The order of checks matters: a null Voice means the state was never read, and
				// any other value than "IN_SERVICE" means no service. Only after that does Ims
				// equal to "registered" add the calling suffix, e.g. Operator "Acme", Ims
				// "registered" gives "Mobile service is on (Acme), with VoLTE / Wi-Fi calling
				// registered."
				if (Voice == null) return "Couldn't read the mobile service state.";
				if (!InService) return "No mobile service right now (no SIM card, or no signal).";
				return "Mobile service is on" + (string.IsNullOrEmpty(Operator) ? "" : " (" + Operator + ")") +
					(Ims == "registered" ? ", with VoLTE / Wi-Fi calling registered." : ".");
			}
		}
	}
}
