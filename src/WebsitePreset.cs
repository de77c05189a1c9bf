namespace HedgeSetup {
    // A named list of websites a parent can pick in one go.
    internal sealed class WebsitePreset {
        public string Name;
        public string[] Names;
    }
}
