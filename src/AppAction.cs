namespace HedgeSetup {
    // What happens to one launcher app; the names show as they are in the apps grid and the log.
    internal enum AppAction {
        Keep,
        Hide,
        Uninstall
    }
}
