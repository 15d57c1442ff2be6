namespace MostWantedWindowsSetup {
    /// <summary>
    /// The two languages of the online client, its launcher and this setup.
    /// </summary>
    internal static class ClientLanguage {
        internal static string Text(bool english, string russian, string englishText) { return english ? englishText : russian; }
    }
}
