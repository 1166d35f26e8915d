/*
 * Base class giving each test a temp folder that is deleted on Dispose. It also provides helpers
 * to write files and run SQL through SqliteHelper, and a connected AMDevice with a chosen iOS
 * major version. Run turns a task that reports through a callback into a blocking call.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using ZALRELIN;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.IOS;

namespace SocialAppTransfer.Tests
{
    /// <summary>
    /// A fresh folder per test, and tasks run to their end.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        /// <summary>
        /// Created when the instance is built, so each test instance gets its own "sat-" folder.
        /// </summary>
        protected readonly string Root = Directory.CreateTempSubdirectory("sat-").FullName;

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Missing parent folders are created first. The full path is returned.
        /// </summary>
        protected string WriteFile(string relativePath, string content)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        protected static void Sql(string dbPath, string sql)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
            using (var helper = new SqliteHelper(dbPath))
            {
                helper.ExecuteNonQuery(sql);
            }
        }

        /// <summary>
        /// rows is raw VALUES text spliced into the insert, for example "('Media/a.jpg',
        /// '/Media/a.jpg', 0)". _id is left for SQLite to assign.
        /// </summary>
        protected static void WsApp(string dbPath, string rows)
        {
            Sql(dbPath, "CREATE TABLE media_info(_id INTEGER PRIMARY KEY, p_path, i_path, modify_flag); INSERT INTO media_info(p_path, i_path, modify_flag) VALUES " + rows);
        }

        protected static AMDevice Device(int major)
        {
            // The UDID is fixed to "UDID", which is why tests look for folders of that name.
            return new AMDevice { IsArrived = true, Info = { UDID = "UDID", ProductVersion = new Version(major, 0) } };
        }

        /// <summary>
        /// Calls start with a completion handler and waits for it; returns the outcome.
        /// </summary>
        internal static (bool ok, int code, string text) Run(Action<SyncCompletedHandler> start)
        {
            // The callback may fire on another thread. outcome is written before Set, and Wait
            // fails the test after one minute.
            var done = new ManualResetEventSlim();
            (bool, int, string) outcome = default;
            start((ok, code, text, state) => { outcome = (ok, code, text); done.Set(); });
            Assert.True(done.Wait(TimeSpan.FromMinutes(1)), "the task did not end");
            return outcome;
        }
    }
}
