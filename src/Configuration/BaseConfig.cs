/*
 * Builds the per-user paths once, when the type initializes. They sit under a SocialAppTransfer
 * folder in local application data. The Create option only makes sure the system folder exists;
 * nothing here creates SocialAppTransfer or the cache folder below it.
 */
using System;
using System.IO;

namespace ZALRELIN.Configuration
{
    /// <summary>
    /// Where the program keeps its per-user data.
    /// </summary>
    public class BaseConfig
    {
        public static readonly string MyAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SocialAppTransfer");
        public static readonly BaseConfig Instance = new BaseConfig();

        public WorkingDirectories WorkingDirectory { get; } = new WorkingDirectories();

        public class WorkingDirectories
        {
            /// <summary>
            /// Only computes the path "&lt;MyAppDataPath&gt;/Cache/iOS"; callers must create the
            /// folder.
            /// </summary>
            public string iOSCachePath { get; } = Path.Combine(MyAppDataPath, "Cache", "iOS");
        }
    }
}
