/*
 * Checks that the WhatsApp and Line store creators leave empty SQLite stores with Z-prefixed
 * tables and a metadata plist. Each test creates a store at a path under its own temp folder and
 * hands it to AssertStore. AssertStore opens the store through SqliteHelper and compares the
 * schema version, the primary-key row count, the entity table, the optional model cache table and
 * the plist keys. The WhatsApp theory calls CreateNewDB twice on one path, and both calls must
 * succeed.
 */
using System.IO;
using Claunia.PropertyList;
using Xunit;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.AppTransfer.AppData;
using ZALRELIN.Device.AppTransfer.AppData.Line;

namespace SocialAppTransfer.Tests
{
    /// <summary>
    /// The empty iOS chat stores that the conversion fills.
    /// </summary>
    public class ChatStoreTests : TempFolderTest
    {
        /// <summary>
        /// The entity name is upper-cased and prefixed with Z to find its table, so "WAMessage"
        /// looks for ZWAMESSAGE. The same unchanged name must be a key in
        /// NSStoreModelVersionHashes. Exactly one metadata row is required before the plist is
        /// parsed.
        /// </summary>
        private static void AssertStore(string path, int schemaVersion, int entities, string entity, bool modelCache)
        {
            using (var helper = new SqliteHelper(path))
            {
                Assert.Equal(schemaVersion, helper.ExecuteIntScalar("PRAGMA schema_version"));
                Assert.Equal(entities, helper.ExecuteIntScalar("SELECT count(*) FROM Z_PRIMARYKEY"));
                Assert.Equal(1, helper.ExecuteIntScalar("SELECT count(*) FROM sqlite_master WHERE name = 'Z" + entity.ToUpperInvariant() + "'"));
                Assert.Equal(modelCache ? 1 : 0, helper.ExecuteIntScalar("SELECT count(*) FROM sqlite_master WHERE name = 'Z_MODELCACHE'"));
                Assert.Equal(1, helper.ExecuteIntScalar("SELECT count(*) FROM Z_METADATA"));
                var plist = (NSDictionary)PropertyListParser.Parse(GetPlist(helper));
                Assert.Equal("SQLite", plist["NSStoreType"].ToString());
                Assert.True(((NSDictionary)plist["NSStoreModelVersionHashes"]).ContainsKey(entity));
            }
        }

        /// <summary>
        /// Takes the first metadata row only; AssertStore has already required that there is
        /// exactly one.
        /// </summary>
        private static byte[] GetPlist(SqliteHelper helper)
        {
            return helper.ExecuteDataList<MetadataRow>("SELECT Z_PLIST FROM Z_METADATA")[0].Z_PLIST;
        }

        /// <summary>
        /// Row shape for ExecuteDataList, with a field named like the selected column.
        /// </summary>
        private class MetadataRow
        {
            public byte[] Z_PLIST;
        }

        /// <summary>
        /// Each row pairs an iOS major version with the expected model cache and schema_version: 14
        /// expects the cache table and 81, 9 expects no cache and 80.
        /// </summary>
        [Theory]
        [InlineData(14, true, 81)]
        [InlineData(9, false, 80)]
        public void WhatsappStoreIsCreatedOnceWithItsMetadata(int vermajor, bool modelCache, int schemaVersion)
        {
            string path = Path.Combine(Root, "7c", "db");
            // A second CreateNewDB on an existing store must still return true and leave exactly
            // 15 entity rows and one metadata row.
            for (int i = 0; i < 2; i++)
            {
                using (var db = new WhatsappDB(path))
                {
                    Assert.True(db.CreateNewDB(vermajor));
                }
            }
            // Z_MODELCACHE is created after schema_version is pinned, and counts one more.
            AssertStore(path, schemaVersion, 15, "WAMessage", modelCache);
        }

        [Fact]
        public void LineStoreIsCreatedWithItsMetadata()
        {
            // The Line store expects schema_version 46, 12 entity rows, a ZMESSAGE table and no
            // model cache.
            string path = Path.Combine(Root, "Databases", "ios_line.db");
            using (var db = new LineDB(path))
            {
                Assert.True(db.CreateNewDB());
            }
            AssertStore(path, 46, 12, "Message", false);
        }
    }
}
