/*
 * Holds process-wide application settings as static members that the rest of the program reads
 * directly. Some setters have side effects. Setting Name records debugger and designer state.
 * Setting AppDir creates the folder and derives the file and picture folders from it. Setting Url
 * decrypts the value and computes the root that VirtualUrl depends on, so Url must be assigned
 * before VirtualUrl.
 */
using Flurl;

namespace TLibs
{
    public static class TApp
    {
        public static string Name
        {
            get { return appName; }
            set
            {
                // Stored lowercased, so LogFile's name is lowercase too; IsDebug and DesignMode
                // keep their default true until this setter runs.
                appName = value.ToLower();
                DesignMode = System.Diagnostics.Process.GetCurrentProcess().ProcessName == "devenv";
                IsDebug = System.Diagnostics.Debugger.IsAttached;
                LocalAppDataDir = TFile.LocalAppDataDir();
                // Turns off the Expect: 100-continue handshake for HTTP requests made through
                // ServicePointManager.
                System.Net.ServicePointManager.Expect100Continue = false;
            }
        }

        public static string AppDir
        {
            get { return appDir; }
            set
            {
                appDir = value;
                System.IO.Directory.CreateDirectory(value);
                // Plain concatenation, so the value needs a trailing backslash: "C:\App\" gives
                // "C:\App\files\".
                FileDir = value + @"files\";
                PicDir = value + @"pics\";
            }
        }

        public static string FileDir
        {
            get { return fileDir; }
            set { fileDir = value; System.IO.Directory.CreateDirectory(value); }
        }

        public static string CpuInfo
        {
            get { return cpuInfo; }
            set { cpuInfo = value; }
        }

        public static string Url
        {
            get { return url; }
            // The value arrives encrypted; the urlRoot computed from it feeds VirtualUrl.
            set { url = TSecurity.Decrypt256Ex(value); urlRoot = TString.UrlRoot(url); }
        }

        public static string LocalParentUrl
        {
            get { return localParentUrl; }
            set { localParentUrl = value; }
        }

        public static string VirtualUrl
        {
            get { return virtualUrl; }
            set
            { virtualUrl = urlRoot.Contains(@"localhost") ? url : Flurl.Url.Combine(urlRoot, value); }
        }

        public static string PicDir
        {
            get { return picDir; }
            set { picDir = value; System.IO.Directory.CreateDirectory(value); }
        }

        public static string TempDir
        {
            get { return tempDir; }
            set { tempDir = value; System.IO.Directory.CreateDirectory(value); }
        }

        public static string LogFile
        {
            // Example: AppDir "C:\App\" and Name "Demo" give "C:\App\demo.txt".
            get { return System.IO.Path.Combine(appDir, Name + ".txt"); }
        }
        public static string DebugUserCode
        {
            get { return TSecurity.Decrypt256Ex(@"sQDLo+2L6nS3PIdWITnYsk3qrgJ009A5p8OdZq91aL4="); }
        }

        public static string DebugUserPassword
        {
            // The field keeps the encrypted form; each read decrypts it again.
            get { return TSecurity.Decrypt256Ex(debugUserPassword); }
            set { debugUserPassword = value; }
        }

        static string appName = string.Empty;
        static string cpuInfo = string.Empty;
        static string appDir = string.Empty;
        static string tempDir = string.Empty;
        static string fileDir = string.Empty;
        static string picDir = string.Empty;
        public static string Title = string.Empty;
        public static string Version = string.Empty;
        public static string UpgradeVersion = string.Empty;
        public static string Author = string.Empty;
        public static string LocalAppDataDir = string.Empty;
        public static int UserId;
        public static int UserChallenge;
        public static MyTicks Ticks = new MyTicks();
        public static bool IsDebug = true;
        public static bool DesignMode = true;

        static string url;
        static string localParentUrl;
        static string urlRoot;
        static string virtualUrl;
        public static string Server;
        public static string Database;
        public static string Uid;
        public static string Pwd;
        public static bool ConnectAsMaster;
        static string debugUserPassword;
    }
}
