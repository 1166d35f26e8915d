using System;
using System.IO;
using System.Threading;
using Xunit;
using ZALRELIN;
using ZALRELIN.Common;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.IOS;

namespace SocialAppTransfer.Tests
{
    /// <summary>
    /// A fresh folder per test, and tasks run to their end.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("sat-").FullName;

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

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

        protected static AMDevice Device(int major)
        {
            return new AMDevice { IsArrived = true, Info = { UDID = "UDID", ProductVersion = new Version(major, 0) } };
        }

        /// <summary>
        /// Starts the task that make builds and waits for its completion; returns its outcome.
        /// </summary>
        internal static (bool ok, int code, string text) Run(Func<SyncCompletedHandler, AsyncTask> make)
        {
            var done = new ManualResetEventSlim();
            (bool, int, string) outcome = default;
            var task = make((ok, code, text, state) => { outcome = (ok, code, text); done.Set(); });
            task.Start(default);
            Assert.True(done.Wait(TimeSpan.FromMinutes(1)), "the task did not end");
            return outcome;
        }
    }
}
