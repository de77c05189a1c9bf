/*
 * Holds the error type that carries a user-facing title, plus small text helpers that validate
 * email and host input and phrase counts and delays.
 */
using System.Text.RegularExpressions;

namespace HedgeSetup {
    /// <summary>
    /// An error carrying a title to show the user.
    /// </summary>
    internal sealed class SetupException : System.Exception {
        public string Title { get; private set; }
        public SetupException(string title, string message) : base(message) { Title = title; }
    }

    internal static class Texts {
        static readonly Regex EmailPattern = new Regex("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$");
        static readonly Regex HostPattern = new Regex("^(\\*\\.)?([a-z0-9]([a-z0-9-]*[a-z0-9])?\\.)+[a-z][a-z0-9-]*[a-z0-9]$");

        public static bool IsEmail(string text) { return !string.IsNullOrEmpty(text) && text.Length <= 254 && EmailPattern.IsMatch(text); }

        public static string NormalizeHost(string text) {
            if (text == null) return null;
            string host = text.Trim().ToLowerInvariant();
            int scheme = host.IndexOf("://", System.StringComparison.Ordinal);
            if (scheme >= 0) host = host.Substring(scheme + 3);
            int stop = host.IndexOfAny(new[] { '/', '?', '#', ':' });
            if (stop >= 0) host = host.Substring(0, stop);
            host = host.TrimEnd('.');
            return HostPattern.IsMatch(host) ? host : null;
        }

        public static string Plural(int count, string one, string many) { return count + " " + (count == 1 ? one : many); }

        public static string Delay(int hours) {
            // Whole days are used only from 48 hours up, so 48 gives "2 days" but 24 stays "24
            // hours".
            if (hours % 24 == 0 && hours >= 48) return (hours / 24) + " days";
            return hours == 1 ? "1 hour" : hours + " hours";
        }

        public static string DelayMinutes(int minutes) {
            // 120 gives "2 hours" through Delay, while 90 stays "90 minutes".
            return minutes % 60 == 0 ? Delay(minutes / 60) : minutes + " minutes";
        }
    }
}
