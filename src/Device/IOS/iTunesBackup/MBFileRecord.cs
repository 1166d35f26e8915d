/*
 * Describes the files of an iOS backup and reads and writes the mbdb 5.0 manifest that lists them.
 * A record's FileId comes from its domain and relative path through BackupService, and
 * GetBackupPath turns that id into the file's place in the backup folder. ReadMbdb and WriteMbdb
 * walk the same layout for each record: five strings, each with a two-byte big-endian length
 * prefix, then a 40-byte big-endian fixed block. When reading, any property strings after the
 * block are skipped. Writing fills the block with a fixed owner and group and a running inode
 * count, and writes no properties.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    public static class BackupService
    {
        /// <summary>
        /// The name of a file in an iOS backup: the lower-case hex SHA-1 of "domain-relativePath".
        /// </summary>
        public static string GetBackupFileId(string domain, string relativePath)
        {
            // Domain "AppDomain" with path "Documents/a.db" hashes the UTF-8 text
            // "AppDomain-Documents/a.db" into 40 lower-case hex characters.
            return Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(domain + "-" + relativePath)));
        }
    }

    /// <summary>
    /// One file or folder of an iOS backup, and the Manifest.mbdb (version 5.0) layout of a list
    /// of them.
    /// </summary>
    public class MBFileRecord
    {
        /// <summary>
        /// Unix mode bits: 0x8000 marks a regular file with permissions 0644, and DirectoryMode is
        /// 0x4000 with permissions 0755.
        /// </summary>
        public const ushort FileMode = 0x81A4;
        public const ushort DirectoryMode = 0x41ED;
        /// <summary>
        /// The ASCII magic "mbdb" followed by the version bytes 5 and 0; ReadMbdb rejects any file
        /// that does not start with these six bytes.
        /// </summary>
        private static readonly byte[] MbdbHeader = { (byte)'m', (byte)'b', (byte)'d', (byte)'b', 5, 0 };

        public string Domain;
        public string RelativePath;
        public string FileId;
        /// <summary>The file on this machine to copy into the backup; null when it is there already.</summary>
        public string LocalPath;
        public long Size;
        public ushort Mode = FileMode;
        /// <summary>
        /// Defaults to the time the record was built; the readers and builders overwrite it when
        /// they know a better value.
        /// </summary>
        public DateTime Time = DateTime.UtcNow;
        public byte[] DataHash;

        public MBFileRecord(string domain, string relativePath)
        {
            Domain = domain;
            RelativePath = relativePath;
            FileId = BackupService.GetBackupFileId(domain, relativePath);
        }

        public bool IsDirectory
        {
            // Masks off the permission bits: 0x41ED & 0xF000 gives 0x4000, a directory, while
            // 0x81A4 gives 0x8000, not one.
            get { return (Mode & 0xF000) == 0x4000; }
        }

        /// <summary>
        /// Where the file with this id lies in the backup: in a folder named by its first two
        /// characters from iOS 10 on (Manifest.db), at the top before.
        /// </summary>
        public static string GetBackupPath(string backupDir, string fileId, bool manifestDB)
        {
            // For example, id "ab34…" lies at backupDir/ab/ab34… under Manifest.db and at
            // backupDir/ab34… otherwise; an id shorter than two characters throws in Substring.
            return manifestDB ? Path.Combine(backupDir, fileId.Substring(0, 2), fileId) : Path.Combine(backupDir, fileId);
        }

        public static List<MBFileRecord> ReadMbdb(string path)
        {
            var records = new List<MBFileRecord>();
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < MbdbHeader.Length || !data.AsSpan(0, MbdbHeader.Length).SequenceEqual(MbdbHeader))
            {
                throw new InvalidDataException("Not an mbdb 5.0 file: " + path);
            }
            int pos = MbdbHeader.Length;
            while (pos < data.Length)
            {
                // A domain or path stored as null (length 0xFFFF) makes GetString throw, so both
                // must be present.
                string domain = Encoding.UTF8.GetString(ReadBytes(data, ref pos));
                var record = new MBFileRecord(domain, Encoding.UTF8.GetString(ReadBytes(data, ref pos)));
                // The third and fifth strings are read past and dropped; WriteMbdb writes both as
                // null.
                ReadBytes(data, ref pos);
                record.DataHash = ReadBytes(data, ref pos);
                ReadBytes(data, ref pos);
                // pos now points at the fixed 40-byte block: mode at 0, time at 18, size at 30 and
                // the property count at 39; the other bytes are not kept.
                record.Mode = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos));
                record.Time = DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos + 18))).UtcDateTime;
                record.Size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(pos + 30));
                int properties = data[pos + 39];
                pos += 40;
                // Each property takes two strings, so a count of 3 skips six strings.
                for (int i = 0; i < properties * 2; i++)
                {
                    ReadBytes(data, ref pos);
                }
                records.Add(record);
            }
            return records;
        }

        private static byte[] ReadBytes(byte[] data, ref int pos)
        {
            // For example, bytes 00 03 'a' 'b' 'c' return those three bytes and move pos on by 5;
            // a length that runs past the data throws from the span slicing.
            int length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos));
            pos += 2;
            if (length == 0xFFFF)
            {
                return null;
            }
            pos += length;
            return data.AsSpan(pos - length, length).ToArray();
        }

        public static void WriteMbdb(string path, IEnumerable<MBFileRecord> records)
        {
            using (var stream = new MemoryStream())
            {
                stream.Write(MbdbHeader);
                // Inodes are numbered 1, 2, 3… in write order; ReadMbdb does not keep them, so
                // they are renumbered on every rewrite.
                ulong inode = 1;
                foreach (MBFileRecord record in records)
                {
                    WriteString(stream, Encoding.UTF8.GetBytes(record.Domain));
                    WriteString(stream, Encoding.UTF8.GetBytes(record.RelativePath));
                    WriteString(stream, null);
                    WriteString(stream, record.DataHash);
                    WriteString(stream, null);
                    // A Utc Time converts as is, while an Unspecified or Local value is taken as
                    // local time by DateTimeOffset.
                    uint time = (uint)new DateTimeOffset(record.Time).ToUnixTimeSeconds();
                    var fixedPart = new byte[40];
                    Span<byte> span = fixedPart;
                    BinaryPrimitives.WriteUInt16BigEndian(span, record.Mode);
                    BinaryPrimitives.WriteUInt64BigEndian(span.Slice(2), inode++);
                    // Every record gets owner and group id 501.
                    BinaryPrimitives.WriteUInt32BigEndian(span.Slice(10), 501);
                    BinaryPrimitives.WriteUInt32BigEndian(span.Slice(14), 501);
                    // The same time goes into all three time slots; ReadMbdb reads back only the
                    // first, at offset 18.
                    BinaryPrimitives.WriteUInt32BigEndian(span.Slice(18), time);
                    BinaryPrimitives.WriteUInt32BigEndian(span.Slice(22), time);
                    BinaryPrimitives.WriteUInt32BigEndian(span.Slice(26), time);
                    // A directory always gets size 0, whatever Size holds; bytes 38 and 39 stay
                    // zero, so no properties follow.
                    BinaryPrimitives.WriteUInt64BigEndian(span.Slice(30), record.IsDirectory ? 0UL : (ulong)record.Size);
                    stream.Write(fixedPart);
                }
                // The whole file is built in memory and written in one go, replacing any existing
                // manifest.
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        private static void WriteString(Stream stream, byte[] value)
        {
            var length = new byte[2];
            // null becomes the marker 0xFFFF, while an empty array gets length 0, so the two stay
            // distinct when read back.
            BinaryPrimitives.WriteUInt16BigEndian(length, value == null ? (ushort)0xFFFF : (ushort)value.Length);
            stream.Write(length);
            if (value != null)
            {
                stream.Write(value);
            }
        }
    }
}
