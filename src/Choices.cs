/*
 * Gathers a person's phone setup choices (network, websites, apps, installs, factory reset,
 * monitoring and who manages the phone), reads them from a JSON settings file, checks them and
 * turns them into the dictionaries of an enrol request. Load fills the fields from the file.
 * ResolveApps, given the phone's launcher apps, turns the explicit allow list or preset plus the
 * hide and uninstall lists into the per-package Apps map. SettingsDocument and EnrolRequest then
 * read that map. Problems returns readable messages for values outside the accepted sets, and an
 * empty list means the choices passed every check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace HedgeSetup {
    /// <summary>
    /// Holds one set of choices as public fields whose initial values match the defaults Load falls
    /// back to when a key is missing.
    /// </summary>
    internal sealed class Choices {
        /// <summary>
        /// Monitoring flags, sent both inside the settings and as monitoring consent; an unset flag
        /// is false.
        /// </summary>
        public bool ScreenTime;
        public bool Browsing;
        public bool Location;
        public bool CallLog;
        public bool MessagesMeta;
        public bool MessagesText;

        /// <summary>
        /// Reports "full" when any of location, call log or message sharing is on; for example,
        /// only ScreenTime and Browsing on gives "core".
        /// </summary>
        public string Flavor {
            get {
                return Location || CallLog || MessagesMeta || MessagesText ? "full" : "core";
            }
        }

        /// <summary>
        /// Settings are kept as the exact strings sent in the JSON; Problems accepts only "off" or
        /// "on" here and "blocked" or "on" for MobileData.
        /// </summary>
        public string Wifi = "on";
        public string MobileData = "blocked";
        public List<string> DataAllowedApps = new List<string>();

        /// <summary>
        /// Either "any" or "allowlist"; WebsitesAllow is only sent when this is "allowlist".
        /// </summary>
        public string WebsitesMode = "any";
        public List<string> WebsitesAllow = new List<string>();

        /// <summary>
        /// Preset name used by ResolveApps when there is no explicit allow list; null is treated as
        /// "keep_everything".
        /// </summary>
        public string AppPreset;
        /// <summary>
        /// Null means the settings file had no "allowed" key; a non-null list, even an empty one,
        /// makes ResolveApps ignore AppPreset.
        /// </summary>
        public List<string> AppsAllowedExplicit;
        /// <summary>
        /// Per-package action filled by ApplyPreset or ResolveApps; packages the phone always keeps
        /// are removed from it.
        /// </summary>
        public Dictionary<string, AppAction> Apps = new Dictionary<string, AppAction>();

        public string Installs = "blocked";
        public string FactoryReset = "blocked";

        /// <summary>
        /// Only "partner" changes the manager JSON; any other value, including a bad one that
        /// Problems reports, is written as "self".
        /// </summary>
        public string ManagerMode = "self";
        public string ManagerEmail = "";
        public string OwnerEmail = "";
        /// <summary>
        /// Used only in self mode and must be one of LoosenDelays (hours) and PauseDelays
        /// (minutes).
        /// </summary>
        public int LoosenDelayHours = 24;
        public int PauseDelayMinutes = 60;

        /// <summary>
        /// Raw lists from the settings file, applied on top of the preset or allow list by
        /// ResolveApps.
        /// </summary>
        public List<string> AppsHide = new List<string>();
        public List<string> AppsUninstall = new List<string>();

        /// <summary>
        /// A package with no entry counts as Keep, so apps not in the map are treated as allowed.
        /// </summary>
        public AppAction ActionFor(string package) {
            AppAction action;
            return Apps.TryGetValue(package, out action) ? action : AppAction.Keep;
        }

        /// <summary>
        /// Lazily enumerates the map, so it reflects Apps at the time it is iterated; packages
        /// added from AppsUninstall that are not on the phone still appear here.
        /// </summary>
        public IEnumerable<string> ToUninstall {
            get {
                return Apps.Where(delegate(KeyValuePair<string, AppAction> pair) {
                    return pair.Value == AppAction.Uninstall;
                }).Select(delegate(KeyValuePair<string, AppAction> pair) {
                    return pair.Key;
                });
            }
        }

        /// <summary>
        /// Builds the "settings" object of the enrol request from the current fields and the
        /// resolved Apps map.
        /// </summary>
        public Dictionary<string, object> SettingsDocument(PhoneReport phone) {
            // "apps": {"allowed": [...]} is the full list of apps that should be
            // on the phone.  Apps the phone always keeps show up in that list,
            // whatever the person designs.
            var allowed = new List<string>();
            // With a phone, every launcher app that is always kept or whose action is Keep goes
            // in, including apps missing from Apps because ActionFor defaults to Keep; packages in
            // Apps that are not on the phone are left out.
            if (phone != null) {
                allowed.AddRange(phone.Apps
                    .Where(delegate(LauncherApp app) { return app.AlwaysKept != null || ActionFor(app.Package) == AppAction.Keep; })
                    .Select(delegate(LauncherApp app) { return app.Package; }));
            } else {
                // Without a phone there is no launcher list, so only packages explicitly marked
                // Keep in Apps are listed.
                allowed.AddRange(Apps.Where(delegate(KeyValuePair<string, AppAction> pair) {
                    return pair.Value == AppAction.Keep;
                }).Select(delegate(KeyValuePair<string, AppAction> pair) {
                    return pair.Key;
                }));
            }
            // Removes duplicate package names while keeping the first-seen order.
            allowed = allowed.Distinct().ToList();
            // Lists are deduplicated and the website list is sent empty unless the mode is
            // "allowlist", so an allow list left over from an earlier choice never reaches the
            // phone.
            return new Dictionary<string, object> {
                {"wifi", Wifi},
                {"mobile_data", MobileData},
                {"data_allowed_apps", DataAllowedApps.Distinct().ToList()},
                {"websites", new Dictionary<string, object> {
                    {"mode", WebsitesMode},
                    {"allow", WebsitesMode == "allowlist" ? WebsitesAllow.Distinct().ToList() : new List<string>()}
                }},
                {"apps", new Dictionary<string, object> {{"allowed", allowed}}},
                {"installs", Installs},
                {"factory_reset", FactoryReset},
                {"monitoring", Monitoring()}
            };
        }

        /// <summary>
        /// Returns a new dictionary on each call, so the settings copy and the consent copy in
        /// EnrolRequest are separate objects with the same values.
        /// </summary>
        public Dictionary<string, object> Monitoring() {
            return new Dictionary<string, object> {
                {"screen_time", ScreenTime},
                {"browsing", Browsing},
                {"location", Location},
                {"call_log", CallLog},
                {"messages_meta", MessagesMeta},
                {"messages_text", MessagesMeta && MessagesText}
            };
        }

        /// <summary>
        /// Emails are trimmed before sending; the two modes carry different keys, so the delays are
        /// never sent for a partner.
        /// </summary>
        public Dictionary<string, object> ManagerJson() {
            if (ManagerMode == "partner") {
                var partner = new Dictionary<string, object> {{"mode", "partner"}, {"email", ManagerEmail.Trim()}};
                // The owner email is optional and only added when it has non-blank content.
                if (!string.IsNullOrEmpty(OwnerEmail) && OwnerEmail.Trim().Length > 0) {
                    partner["owner_email"] = OwnerEmail.Trim();
                }
                return partner;
            }
            // Self mode sends the manager email together with both waiting times and never an
            // owner email.
            return new Dictionary<string, object> {{"mode", "self"}, {"email", ManagerEmail.Trim()}, {"loosen_delay_hours", LoosenDelayHours}, {"pause_delay_minutes", PauseDelayMinutes}};
        }

        /// <summary>
        /// Needs a non-null phone, because DeviceJson is called on it directly; Apps should already
        /// be resolved so the settings carry the intended app list.
        /// </summary>
        public Dictionary<string, object> EnrolRequest(PhoneReport phone) {
            return new Dictionary<string, object> {
                {"setup_version", Version.Current},
                {"device", phone.DeviceJson()},
                {"settings", SettingsDocument(phone)},
                {"manager", ManagerJson()},
                {"monitoring_consent", Monitoring()}
            };
        }

        /// <summary>
        /// Collects every failing check instead of stopping at the first, so the person sees all
        /// problems at once.
        /// </summary>
        public List<string> Problems() {
            var problems = new List<string>();
            if (Wifi != "off" && Wifi != "on") problems.Add("Wi-Fi must be \"off\" or \"on\".");
            if (MobileData != "blocked" && MobileData != "on") problems.Add("Mobile data must be \"blocked\" or \"on\".");
            if (WebsitesMode != "any" && WebsitesMode != "allowlist") problems.Add("Websites must be \"any\" or \"allowlist\".");
            if (Installs != "blocked" && Installs != "allowed") problems.Add("Installs must be \"blocked\" or \"allowed\".");
            if (FactoryReset != "blocked" && FactoryReset != "allowed") problems.Add("Factory reset must be \"blocked\" or \"allowed\".");
            if (ManagerMode != "self" && ManagerMode != "partner") problems.Add("Who manages the phone must be \"self\" or \"partner\".");
            // The manager email is required in both modes; the message wording depends on the
            // mode.
            if (!Texts.IsEmail(ManagerEmail.Trim())) problems.Add(ManagerMode == "partner" ? "Enter your partner's email address." : "Enter your email address.");
            if (ManagerMode == "partner" && OwnerEmail.Trim().Length > 0 && !Texts.IsEmail(OwnerEmail.Trim())) problems.Add("Your own email address doesn't look right (or leave it empty).");
            if (ManagerMode == "partner" && string.Equals(OwnerEmail.Trim(), ManagerEmail.Trim(), StringComparison.OrdinalIgnoreCase)) problems.Add("Your partner's email must be different from yours.");
            // The delay checks are skipped in partner mode because ManagerJson does not send the
            // delays there.
            if (ManagerMode == "self" && !LoosenDelays.Contains(LoosenDelayHours)) problems.Add("The waiting time for changes must be 1, 24, 72 or 168 hours.");
            if (ManagerMode == "self" && !PauseDelays.Contains(PauseDelayMinutes)) problems.Add("The waiting time for a pause must be 15, 60 or 1440 minutes.");
            foreach (var name in WebsitesAllow) {
                // Load already replaces entries with their normalized form where one exists, so
                // only entries that don't normalize back to themselves are reported here.
                if (Texts.NormalizeHost(name) != name) problems.Add("\"" + name + "\" isn't a website name (use example.com or *.example.com).");
            }
            // Matches Monitoring, which sends message text as false unless who and when is also
            // shared.
            if (MessagesText && !MessagesMeta) problems.Add("Message text can only be shared together with who and when.");
            return problems;
        }

        /// <summary>
        /// Rebuilds Apps from the phone's launcher list. "essentials" hides every app that
        /// IsEssential rejects, and any other preset name keeps all apps; always-kept apps get no
        /// entry.
        /// </summary>
        public void ApplyPreset(string preset, PhoneReport phone) {
            Apps.Clear();
            foreach (var app in phone.Apps) {
                if (app.AlwaysKept != null) continue;  // the phone always keeps these
                Apps[app.Package] = preset == "essentials" && !IsEssential(app.Package) ? AppAction.Hide : AppAction.Keep;
            }
        }

        /// <summary>
        /// Order matters: the base map comes first, hide then uninstall override it, and
        /// always-kept apps are removed last so no list can hide or remove them.
        /// </summary>
        public void ResolveApps(PhoneReport phone) {
            // An explicit allow list wins over any preset: listed apps are kept and every other
            // removable app is hidden, so an empty list hides all of them.
            if (AppsAllowedExplicit != null) {
                Apps.Clear();
                foreach (var app in phone.Apps.Where(delegate(LauncherApp a) { return a.AlwaysKept == null; })) {
                    Apps[app.Package] = AppsAllowedExplicit.Contains(app.Package) ? AppAction.Keep : AppAction.Hide;
                }
            } else {
                ApplyPreset(AppPreset ?? "keep_everything", phone);
            }
            // Uninstall runs after hide, so a package named in both lists ends up marked
            // Uninstall.
            foreach (var package in AppsHide) Apps[package] = AppAction.Hide;
            foreach (var package in AppsUninstall) Apps[package] = AppAction.Uninstall;
            // Entries for always-kept apps are dropped with a log line.
            foreach (var app in phone.Apps.Where(delegate(LauncherApp a) { return a.AlwaysKept != null; })) {
                if (Apps.ContainsKey(app.Package)) {
                    Log.Write("settings", app.Package + " is always kept on the phone (" + app.AlwaysKept + "), so it can't be hidden or removed.");
                    Apps.Remove(app.Package);
                }
            }
            // Packages named in hide or uninstall that the phone does not report stay in Apps but
            // are logged, since SettingsDocument with a phone only walks the phone's apps.
            var unknown = AppsHide.Concat(AppsUninstall).Where(delegate(string package) {
                return phone.Apps.All(delegate(LauncherApp app) { return app.Package != package; });
            }).ToList();
            if (unknown.Count > 0) {
                Log.Write("settings", "Not on this phone (ignored for the app list): " + string.Join(", ", unknown));
            }
        }

        // ---------------- settings file ----------------

        public static Choices Load(string path, out Dictionary<string, object> file) {
            // Read and parse failures become SetupExceptions that name the file path plus the
            // underlying message.
            string text;
            try {
                text = File.ReadAllText(path);
            } catch (Exception e) {
                throw new SetupException("Can't read the settings file", path + ": " + e.Message);
            }
            try {
                file = Json.ParseObject(text);
            } catch (Exception e) {
                throw new SetupException("The settings file isn't valid JSON", path + ": " + e.Message);
            }
            var c = new Choices();
            // A missing "settings" object means an empty one, so every setting falls back to its
            // default.
            var s = Json.Obj(file, "settings") ?? new Dictionary<string, object>();
            c.Wifi = Json.Str(s, "wifi") ?? "on";
            c.MobileData = Json.Str(s, "mobile_data") ?? "blocked";
            c.DataAllowedApps = Json.StrList(s, "data_allowed_apps");
            var web = Json.Obj(s, "websites");
            c.WebsitesMode = Json.Str(web, "mode") ?? "any";
            // Each website name is replaced by its normalized host when one is returned; otherwise
            // the raw text is kept so Problems can report it.
            c.WebsitesAllow = Json.StrList(web, "allow").Select(delegate(string name) { return Texts.NormalizeHost(name) ?? name; }).ToList();
            var apps = Json.Obj(s, "apps");
            // AppsAllowedExplicit is set only when the "allowed" key is present, which is what
            // makes an empty list mean "hide everything".
            if (apps != null && Json.Get(apps, "allowed") != null) c.AppsAllowedExplicit = Json.StrList(apps, "allowed");
            c.AppPreset = Json.Str(apps, "preset");
            c.AppsHide = Json.StrList(apps, "hide");
            // The uninstall list is read from the top level of the file, not from "settings".
            c.AppsUninstall = Json.StrList(file, "uninstall");
            c.Installs = Json.Str(s, "installs") ?? "blocked";
            c.FactoryReset = Json.Str(s, "factory_reset") ?? "blocked";
            var monitoring = Json.Obj(s, "monitoring");
            // Only a true value turns a monitoring flag on, so a missing monitoring object leaves
            // all of them off.
            c.ScreenTime = Json.Bool(monitoring, "screen_time") == true;
            c.Browsing = Json.Bool(monitoring, "browsing") == true;
            c.Location = Json.Bool(monitoring, "location") == true;
            c.CallLog = Json.Bool(monitoring, "call_log") == true;
            c.MessagesMeta = Json.Bool(monitoring, "messages_meta") == true;
            c.MessagesText = Json.Bool(monitoring, "messages_text") == true;
            // The manager section is also top-level, and the waiting times default to 24 hours and
            // 60 minutes.
            var mgr = Json.Obj(file, "manager") ?? new Dictionary<string, object>();
            c.ManagerMode = Json.Str(mgr, "mode") ?? "self";
            c.ManagerEmail = Json.Str(mgr, "email") ?? "";
            c.OwnerEmail = Json.Str(mgr, "owner_email") ?? "";
            c.LoosenDelayHours = Json.Int(mgr, "loosen_delay_hours", 24);
            c.PauseDelayMinutes = Json.Int(mgr, "pause_delay_minutes", 60);
            return c;
        }

        // ---------------- app facts used for presets and names ----------------

        public static readonly int[] LoosenDelays = new int[] {1, 24, 72, 168};
        /// <summary>
        /// Accepted waiting times for LoosenDelays (hours) and PauseDelays (minutes); Problems
        /// rejects other values in self mode.
        /// </summary>
        public static readonly int[] PauseDelays = new int[] {15, 60, 1440};

        /// <summary>
        /// Matches exact package names first, then any name containing one of the words, ignoring
        /// case; for example "org.example.gallery.pro" counts as essential through "gallery".
        /// </summary>
        public static bool IsEssential(string package) {
            if (EssentialPackages.Contains(package)) return true;
            var lower = package.ToLowerInvariant();
            string[] words = {"camera", "deskclock", "clockpackage", "calculator", "contacts", "calendar", "gallery", "dialer"};
            return words.Any(delegate(string word) { return lower.Contains(word); });
        }

        /// <summary>
        /// Uses the Names table when possible; otherwise it guesses from the package name.
        /// </summary>
        public static string FriendlyName(string package) {
            string name;
            if (Names.TryGetValue(package, out name)) return name;
            var skip = new HashSet<string> {"com", "org", "net", "android", "google", "apps", "app", "sec", "samsung", "mobile", "client", "main", "www"};
            // Drops single-letter parts and common filler words, then takes the last part left:
            // "org.example.my_notes" keeps "example" and "my_notes", giving "My Notes".
            var parts = package.Split('.').Where(delegate(string part) { return part.Length > 1 && !skip.Contains(part.ToLowerInvariant()); }).ToList();
            // If every part was dropped, the whole package name is title-cased instead.
            var guess = parts.Count > 0 ? parts.Last() : package;
            return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(guess.Replace('_', ' '));
        }

        /// <summary>
        /// A package is a browser when it is in the list or its name contains "browser" in any
        /// case.
        /// </summary>
        public static bool IsBrowser(string package) {
            string[] browsers = {"org.mozilla.firefox", "com.opera.browser", "com.opera.mini.native", "com.brave.browser", "com.microsoft.emmx", "com.duckduckgo.mobile.android", "com.sec.android.app.sbrowser", "com.UCMobile.intl", "com.vivaldi.browser", "com.kiwibrowser.browser"};
            return browsers.Contains(package) || package.ToLowerInvariant().Contains("browser");
        }

        // Ready-made groups of sites for an "only these sites" list.
        public static readonly WebsitePreset[] WebsitePresets = {
            new WebsitePreset {Name = "Google Maps", Names = new string[] {
                "maps.google.com", "maps.googleapis.com", "maps.gstatic.com",
                "mt0.google.com", "mt1.google.com", "khms0.google.com", "khms1.google.com",
                "lh3.googleusercontent.com"}},
            new WebsitePreset {Name = "Google sign-in and Play services", Names = new string[] {
                "accounts.google.com", "android.clients.google.com", "www.googleapis.com",
                "oauth2.googleapis.com", "gstatic.com"}},
            new WebsitePreset {Name = "WhatsApp", Names = new string[] {"whatsapp.com", "whatsapp.net", "wa.me"}},
            new WebsitePreset {Name = "Gmail", Names = new string[] {
                "mail.google.com", "gmail.com", "inbox.google.com", "googleusercontent.com"}},
            new WebsitePreset {Name = "Outlook email", Names = new string[] {
                "outlook.com", "outlook.office.com", "outlook.office365.com", "login.microsoftonline.com", "live.com"}},
            new WebsitePreset {Name = "Wikipedia", Names = new string[] {"wikipedia.org", "wikimedia.org"}},
            new WebsitePreset {Name = "Weather (weather.com)", Names = new string[] {"weather.com", "wxug.com"}}
        };

        /// <summary>
        /// Exact package names IsEssential accepts before its word test; this also covers messaging
        /// and settings apps that no word matches.
        /// </summary>
        private static readonly string[] EssentialPackages = {
            "com.google.android.contacts", "com.android.contacts", "com.samsung.android.app.contacts",
            "com.google.android.GoogleCamera", "com.android.camera2", "com.sec.android.app.camera",
            "com.motorola.camera3", "com.motorola.camera2",
            "com.google.android.deskclock", "com.android.deskclock", "com.sec.android.app.clockpackage",
            "com.google.android.calculator", "com.android.calculator2", "com.sec.android.app.popupcalculator",
            "com.google.android.calendar", "com.android.calendar", "com.samsung.android.calendar",
            "com.google.android.apps.photos", "com.sec.android.gallery3d", "com.android.gallery3d", "com.motorola.gallery",
            "com.google.android.dialer", "com.samsung.android.dialer", "com.android.dialer",
            "com.google.android.apps.messaging", "com.samsung.android.messaging", "com.android.mms",
            "com.android.settings", "com.sollatix.hedge"
        };

        /// <summary>
        /// Display names FriendlyName returns before guessing; several packages map to the same
        /// name.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string> {
            {"com.android.chrome", "Chrome"}, {"com.android.vending", "Play Store"}, {"com.android.settings", "Settings"},
            {"com.google.android.dialer", "Phone"}, {"com.samsung.android.dialer", "Phone"},
            {"com.google.android.apps.messaging", "Messages"}, {"com.samsung.android.messaging", "Messages"},
            {"com.google.android.contacts", "Contacts"}, {"com.samsung.android.app.contacts", "Contacts"},
            {"com.google.android.GoogleCamera", "Camera"}, {"com.sec.android.app.camera", "Camera"},
            {"com.google.android.deskclock", "Clock"}, {"com.sec.android.app.clockpackage", "Clock"},
            {"com.google.android.calculator", "Calculator"}, {"com.sec.android.app.popupcalculator", "Calculator"},
            {"com.google.android.calendar", "Calendar"}, {"com.samsung.android.calendar", "Calendar"},
            {"com.google.android.apps.photos", "Photos"}, {"com.sec.android.gallery3d", "Gallery"},
            {"com.google.android.apps.maps", "Maps"}, {"com.google.android.youtube", "YouTube"},
            {"com.google.android.apps.youtube.music", "YouTube Music"},
            {"com.google.android.gm", "Gmail"}, {"com.google.android.googlequicksearchbox", "Google"},
            {"com.google.android.apps.docs", "Drive"}, {"com.google.android.keep", "Keep Notes"},
            {"com.google.android.apps.tachyon", "Meet"}, {"com.google.android.apps.walletnfcrel", "Wallet"},
            {"com.google.android.apps.nbu.files", "Files"}, {"com.google.android.documentsui", "Files"},
            {"com.google.android.apps.wellbeing", "Digital Wellbeing"}, {"com.google.android.apps.recorder", "Recorder"},
            {"com.google.android.apps.safetyhub", "Personal Safety"}, {"com.google.android.apps.googleassistant", "Assistant"},
            {"com.google.android.apps.podcasts", "Podcasts"}, {"com.google.android.apps.subscriptions.red", "Google One"},
            {"com.google.android.videos", "Google TV"}, {"com.google.android.apps.magazines", "Google News"},
            {"com.google.ar.lens", "Lens"},
            {"com.sec.android.app.sbrowser", "Samsung Internet"}, {"com.sec.android.app.myfiles", "My Files"},
            {"com.samsung.android.app.notes", "Samsung Notes"}, {"com.samsung.android.oneconnect", "SmartThings"},
            {"com.sec.android.app.samsungapps", "Galaxy Store"}, {"com.samsung.android.game.gamehome", "Game Launcher"},
            {"com.samsung.android.spay", "Samsung Wallet"},
            {"com.whatsapp", "WhatsApp"}, {"com.facebook.katana", "Facebook"}, {"com.facebook.orca", "Messenger"},
            {"com.instagram.android", "Instagram"}, {"com.zhiliaoapp.musically", "TikTok"}, {"com.ss.android.ugc.trill", "TikTok"},
            {"com.snapchat.android", "Snapchat"}, {"com.twitter.android", "X (Twitter)"}, {"com.reddit.frontpage", "Reddit"},
            {"com.netflix.mediaclient", "Netflix"}, {"com.spotify.music", "Spotify"}, {"com.amazon.mShop.android.shopping", "Amazon"},
            {"org.mozilla.firefox", "Firefox"}, {"com.opera.browser", "Opera"}, {"com.brave.browser", "Brave"},
            {"com.microsoft.emmx", "Edge"}, {"com.duckduckgo.mobile.android", "DuckDuckGo"},
            {"org.telegram.messenger", "Telegram"}, {"org.thoughtcrime.securesms", "Signal"},
            {"com.microsoft.office.outlook", "Outlook"}, {"com.discord", "Discord"}, {"com.pinterest", "Pinterest"},
            {"com.linkedin.android", "LinkedIn"}, {"com.ubercab", "Uber"},
            {"com.motorola.camera3", "Camera"}, {"com.motorola.gallery", "Gallery"}
        };
    }

    /// <summary>
    /// A step of the setup, held as an id and a title.
    /// </summary>
    internal sealed class SetupStep {
        public string Id;
        public string Title;
    }

    /// <summary>
    /// Holds a failure flag and a list of warning texts; the list starts empty rather than null, so
    /// callers can add to it directly.
    /// </summary>
    internal sealed class Outcome {
        public bool CallingFailed;
        public List<string> Warnings = new List<string>();
    }
}
