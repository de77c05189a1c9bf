/*
 * Holds one run's settings as plain mutable fields. Only Server, AccountWaitMinutes and QrMask
 * start with set values; every other field starts as false, null or zero.
 */
namespace HedgeSetup
{
    internal sealed class Options
    {
        public bool ServerGiven;
        public string Server = "https://hedge.sollatix.com";
        public string Headless;
        public bool DryRun;
        public bool Status;
        public bool Undo;
        public bool Insecure;
        public string Serial;
        public string Apk;
        public string AdbPath;
        public string LogPath;
        public string QrText;
        public string QrPng;
        public int AccountWaitMinutes = 10;
        public int QrMask = -1;
        public string Screenshots;
        public string FakeTraits;
        public bool Help;
    }
}
