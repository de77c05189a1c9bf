namespace HedgeSetup
{
	// How one line of the check report reads: fine, worth knowing, worth a look, or a stop.
	internal enum CheckLevel
	{
		Ok,
		Info,
		Warn,
		Block
	}
}
