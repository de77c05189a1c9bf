namespace HedgeSetup
{
    // This tool's version and the version code of the Hedge app built into it.
    internal static class Version
    {
        public const string Current = "1.0.0";
        public const int CoreVersionCode = 13;
        public const int FullVersionCode = 13;
    }
}
