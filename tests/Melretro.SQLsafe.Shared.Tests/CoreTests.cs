/*
 * Exercises shared helpers in isolation: filename macro expansion, ordering and checking of a
 * restore chain from LSN data, and wildcard listing of the file system. It also covers argument
 * checking and copying helpers, pooled unmanaged and managed buffers, a background worker, and two
 * legacy text formats, an old license string and a name/value options file. Each test class builds
 * its own inputs; the file-system and options tests create temporary files and delete them
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Compatibility;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    public class FilenameMacroTests
    {
        [Fact]
        public void ApplyFillsBothMacroSyntaxes()
        {
            // The timestamp macro writes 14:07 on 5 March 2024 as 202403051407.
            DateTime time = new DateTime(2024, 3, 5, 14, 7, 0, DateTimeKind.Local);
            Guid policy = Guid.NewGuid();
            // Both %name% and {name} forms are filled whatever their case, and the slash in the
            // database name becomes an underscore.
            string name = FilenameMacro.Apply("%INSTANCE%_{database}_%backuptype%_{timestamp}_%ordinal%of{total}_{policyguid}.safe",
                time, 2, 3, "Sales/2024", "HOST", BackupType.Differential, policy);
            Assert.Equal("HOST_Sales_2024_Diff_202403051407_2of3_" + policy.ToString("N") + ".safe", name);
            // An ordinal of 0 and a total of -1 are both written as 1; null instance and database
            // are accepted when no macro uses them.
            Assert.Equal("Log_1_1", FilenameMacro.Apply("{backuptype}_%ordinal%_{total}", time, 0, -1, null, null, BackupType.Log));
        }

        [Fact]
        public void ApplyForRestorePolicyKeepsTheTimestampMacro()
        {
            // Every macro except the timestamp is filled; the timestamp comes back in brace form
            // even though the input used percent signs.
            string name = FilenameMacro.ApplyForRestorePolicy("%database%_%timestamp%_%backuptype%", 1, 1, "db", "srv", BackupType.Full, Guid.Empty);
            Assert.Equal("db_{timestamp}_Full", name);
        }

        [Fact]
        public void FindsMacrosAndTheBasePath()
        {
            // The first macro is {instance}, which starts after the nine characters of /backups/,
            // so its index is 9.
            string path = "/backups/{instance}/x_%database%.safe";
            Assert.Equal("{instance}", FilenameMacro.FindFirstMacro(path));
            Assert.Equal(9, FilenameMacro.IndexOfFirstMacro(path));
            Assert.Null(FilenameMacro.FindFirstMacro("/plain/file.safe"));
            Assert.Equal(-1, FilenameMacro.IndexOfFirstMacro("/plain/file.safe"));
            // The base path is cut before the first macro; a path without macros is returned
            // whole.
            Assert.StartsWith("/backups/", FilenameMacro.GetBasePath(path));
            Assert.DoesNotContain("instance", FilenameMacro.GetBasePath(path));
            Assert.Equal("/plain/file.safe", FilenameMacro.GetBasePath("/plain/file.safe"));
            Assert.Equal("a_b", FilenameMacro.ReplaceInvalidCharacters("a/b"));
        }
    }

    public class RestoreChainEnumeratorTests
    {
        /// <summary>
        /// Minimal ILsnInfo whose file name is built from type and hour, for example Full1.safe.
        /// </summary>
        sealed class Lsn : ILsnInfo
        {
            public BackupType BackupType { get; set; }
            public DateTime Timestamp { get; set; }
            public decimal FirstLsn { get; set; }
            public decimal LastLsn { get; set; }
            public decimal CheckpointLsn { get; set; }
            public decimal DatabaseBackupLsn { get; set; }
            public string Filename { get; set; }

            public Lsn(BackupType type, int hour, decimal first, decimal last, decimal checkpoint, decimal baseLsn)
            {
                BackupType = type; Timestamp = new DateTime(2024, 1, 1, hour, 0, 0);
                FirstLsn = first; LastLsn = last; CheckpointLsn = checkpoint; DatabaseBackupLsn = baseLsn;
                Filename = type + hour.ToString() + ".safe";
            }
        }

        /// <summary>
        /// The chain holds one full backup (LSNs 10 to 20, checkpoint 15), a log at hour 2 covering
        /// 5 to 30, and a differential at hour 3 covering 30 to 40. Two logs follow, covering 30 to
        /// 50 and 50 to 60. Every later entry's DatabaseBackupLsn equals the full backup's
        /// checkpoint.
        /// </summary>
        static List<Lsn> Chain()
        {
            return new List<Lsn>
            {
                new Lsn(BackupType.Full, 1, 10, 20, 15, 0),
                new Lsn(BackupType.Log, 2, 5, 30, 0, 15),
                new Lsn(BackupType.Differential, 3, 30, 40, 35, 15),
                new Lsn(BackupType.Log, 4, 30, 50, 0, 15),
                new Lsn(BackupType.Log, 5, 50, 60, 0, 15),
            };
        }

        [Fact]
        public void GivesFullDifferentialAndLaterLogs()
        {
            List<Lsn> list = Chain();
            // With no stop time the hour-2 log is skipped once the differential is taken, and the
            // chain continues with the logs at hours 4 and 5.
            Assert.Equal(new[] { list[0], list[2], list[3], list[4] }, new RestoreChainEnumerator<Lsn>(list, false, null).ToArray());
            // A stop time before the full backup leaves nothing to restore.
            Assert.Empty(new RestoreChainEnumerator<Lsn>(list, false, new DateTime(2024, 1, 1, 0, 30, 0)));
            // Stopping at 2:30 excludes the differential taken at 3:00, giving the full backup,
            // the hour-2 log and the hour-4 log, the first log taken after the stop time.
            Assert.Equal(new[] { list[0], list[1], list[3] }, new RestoreChainEnumerator<Lsn>(list, false, new DateTime(2024, 1, 1, 2, 30, 0)).ToArray());
            // Stopping at 3:30 uses the differential and ends with the first log taken after the
            // stop time.
            Assert.Equal(new[] { list[0], list[2], list[3] }, new RestoreChainEnumerator<Lsn>(list, false, new DateTime(2024, 1, 1, 3, 30, 0)).ToArray());
        }

        [Fact]
        public void BrokenChainsRaise()
        {
            List<Lsn> list = Chain();
            // A differential whose base LSN no longer matches the full backup's checkpoint breaks
            // the chain.
            list[2].DatabaseBackupLsn = 99;
            Assert.Throws<BrokenRestoreChainException>(() => new RestoreChainEnumerator<Lsn>(list, false, null).ToArray());

            list = Chain();
            // Removing the hour-4 log leaves a gap between the differential's last LSN 40 and the
            // next log's first LSN 50.
            list.RemoveAt(3);
            Assert.Throws<BrokenRestoreChainException>(() => new RestoreChainEnumerator<Lsn>(list, false, null).ToArray());

            list = Chain();
            // An extra hour-3 log spanning 2 to 38 is tolerated by default, giving four entries,
            // but either extra constructor flag turns the same list into a broken chain.
            list.Insert(3, new Lsn(BackupType.Log, 3, 2, 38, 0, 15));
            Assert.Equal(4, new RestoreChainEnumerator<Lsn>(list, false, null).Count());
            Assert.Throws<BrokenRestoreChainException>(() => new RestoreChainEnumerator<Lsn>(list, false, null, true).ToArray());
            Assert.Throws<BrokenRestoreChainException>(() => new RestoreChainEnumerator<Lsn>(list, true, null).ToArray());
        }
    }

    public class FileSystemEnumeratorTests
    {
        [Fact]
        public void ListsFilesAndDirectoriesByWildcard()
        {
            // A uniquely named temporary folder holding a directory called sub.safe, a five-byte
            // and an empty .safe file, and a .txt file, so the wildcard checks can tell files from
            // directories.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub.safe"));
            File.WriteAllText(Path.Combine(dir, "a.safe"), "12345");
            File.WriteAllText(Path.Combine(dir, "b.safe"), "");
            File.WriteAllText(Path.Combine(dir, "c.txt"), "");
            try
            {
                // Names come back without their folder and in no promised order, hence the sort.
                // The directory matching *.safe is excluded and the empty file is included.
                Assert.Equal(new[] { "a.safe", "b.safe" }, FileSystemEnumerator.GetFileNames(Path.Combine(dir, "*.safe")).OrderBy(n => n).ToArray());
                Assert.Equal(new[] { "sub.safe" }, FileSystemEnumerator.GetDirectoryNames(Path.Combine(dir, "*")).ToArray());
                FileSystemEnumerator.FileSystemItem item = FileSystemEnumerator.GetFiles(Path.Combine(dir, "a.*")).Single();
                Assert.Equal(Path.Combine(dir, "a.safe"), item.FullName);
                Assert.False(item.IsDirectory);
                // Write time is compared with a one-second tolerance.
                Assert.Equal(File.GetLastWriteTimeUtc(item.FullName), item.LastWriteTimeUtc, TimeSpan.FromSeconds(1));
                // A pattern under a missing folder yields an empty result rather than an
                // exception.
                Assert.Empty(FileSystemEnumerator.GetFileNames(Path.Combine(dir, "none", "*")));
            }
            finally
            {
                // Deleted recursively in finally, so a failed assertion leaves no folder behind.
                Directory.Delete(dir, true);
            }
        }
    }

    public class ArgumentHelperTests
    {
        sealed class Plain
        {
            public int Number;
            public List<string> Names = new List<string>();
        }

        enum Color { Red, Green }

        [Fact]
        public void ChecksAndConvertsArguments()
        {
            Assert.Throws<ArgumentNullException>(() => ArgumentHelper.AssertNotNull<object>(null, "x"));
            Assert.Throws<ArgumentOutOfRangeException>(() => ArgumentHelper.AssertNotOutOfRange(5, 0, 4, "x"));
            // A value above the range is clamped to the maximum: 9 becomes 4.
            Assert.Equal(4, ArgumentHelper.GetWithinRange(9, 0, 4));
            // AnyMatch ignores case by default; passing true as the second argument makes the same
            // comparison fail.
            Assert.True(ArgumentHelper.AnyMatch("abc", "x", "ABC"));
            Assert.False(ArgumentHelper.AnyMatch("abc", true, "ABC"));
            Assert.Equal("1, 2, 3", ArgumentHelper.GetStringList(new[] { 1, 2, 3 }, ", "));
            Color color;
            // Enum names parse without regard to case; an unknown name returns false.
            Assert.True(ArgumentHelper.TryParseEnum("green", out color));
            Assert.Equal(Color.Green, color);
            Assert.False(ArgumentHelper.TryParseEnum("blue", out color));
        }

        [Fact]
        public void ClonesAndCopies()
        {
            Plain plain = new Plain { Number = 7 };
            plain.Names.Add("a");
            // The copy gets its own list holding equal items.
            Plain copy = ArgumentHelper.Clone(plain);
            Assert.Equal(7, copy.Number);
            Assert.NotSame(plain.Names, copy.Names);
            Assert.Equal(plain.Names, copy.Names);

            Plain target = new Plain();
            // CloneMembers fills an existing instance from the source.
            ArgumentHelper.CloneMembers(target, plain, true);
            Assert.Equal(7, target.Number);
            Assert.Equal(new[] { "a" }, target.Names);

            // An exception is copied with its message intact.
            Exception ex = ArgumentHelper.CloneSerializableObject(new InvalidOperationException("x"));
            Assert.Equal("x", ex.Message);

            MemoryStream output = new MemoryStream();
            ArgumentHelper.CopyStream(new MemoryStream(new byte[] { 1, 2, 3 }), output);
            Assert.Equal(new byte[] { 1, 2, 3 }, output.ToArray());

            byte[] source = { 9, 8, 7 }, dest = new byte[3];
            // Both arrays are pinned so their addresses stay fixed during the native copy. The
            // handles are freed before the comparison, which reads the managed arrays.
            GCHandle hs = GCHandle.Alloc(source, GCHandleType.Pinned), hd = GCHandle.Alloc(dest, GCHandleType.Pinned);
            ArgumentHelper.CopyMemory(hd.AddrOfPinnedObject(), hs.AddrOfPinnedObject(), 3);
            hs.Free(); hd.Free();
            Assert.Equal(source, dest);

            int calls = 0;
            // DurableInvoke calls the action once and does not rethrow its exception, or this test
            // would fail.
            ArgumentHelper.DurableInvoke(new Action(() => { calls++; throw new InvalidOperationException(); }));
            Assert.Equal(1, calls);
        }
    }

    public class BufferPoolTests
    {
        [Fact]
        public void UnmanagedBuffersAreZeroedReusedAndTrimmed()
        {
            UnmanagedBufferPool pool = new UnmanagedBufferPool();
            MemorySegment first = pool.GetBuffer(64);
            // Marks byte 5 so that a reused block can be checked for zeroing.
            Marshal.WriteByte(first.Ptr, 5, 0xFF);
            IntPtr ptr = first.Ptr;
            Assert.Equal(64, pool.TotalUsed);
            // Disposing the segment moves its 64 bytes from used to free.
            first.Dispose();
            Assert.Equal(64, pool.TotalFree);
            using (MemorySegment again = pool.GetBuffer(32))
            {
                // A 32-byte request is served from the freed 64-byte block, and the marked byte
                // reads back as zero.
                Assert.Equal(ptr, again.Ptr);
                Assert.Equal(0, Marshal.ReadByte(again.Ptr, 5));
            }
            // Trim releases free blocks, and with nothing in use the pool then holds no bytes.
            pool.Trim();
            Assert.Equal(0, pool.TotalBytes);
        }

        [Fact]
        public void ManagedBuffersArePinnedAndReturned()
        {
            ManagedBufferPool pool = new ManagedBufferPool();
            using (PinnedMemorySegment segment = pool.GetPinnedBuffer(16))
            {
                Marshal.WriteByte(segment.Ptr, 1, 3);
                Assert.Equal(16, pool.TotalUsed);
            }
            Assert.Equal(16, pool.TotalFree);
            // A plain buffer request reads zero at offset 1, where the pinned segment was written.
            using (ManagedBufferPool.BufferHandle handle = pool.GetBuffer(8))
                Assert.Equal(0, handle.Buffer[1]);
            pool.Trim();
            Assert.Equal(0, pool.TotalBytes);
        }

        [Fact]
        public void ReentrantWorkerRunsEachRequest()
        {
            // Only the second of two back-to-back requests is required to run; the event fires
            // when state 2 arrives.
            List<int> seen = new List<int>();
            using (ManualResetEvent done = new ManualResetEvent(false))
            using (ReentrantWorker<int> worker = new ReentrantWorker<int>("test", TimeSpan.Zero, s => { lock (seen) seen.Add(s); if (s == 2) done.Set(); }))
            {
                worker.Start(1);
                worker.Start(2);
                Assert.True(done.WaitOne(5000));
            }
            Assert.Contains(2, seen);

            // With a 400 ms spacing, the second run must start at least 350 ms after the first,
            // leaving 50 ms of slack for timing.
            List<DateTime> runs = new List<DateTime>();
            using (AutoResetEvent ran = new AutoResetEvent(false))
            using (ReentrantWorker<string> spaced = new ReentrantWorker<string>("spaced", TimeSpan.FromMilliseconds(400), s => { runs.Add(DateTime.UtcNow); ran.Set(); }))
            {
                spaced.Start("a");
                Assert.True(ran.WaitOne(5000));
                spaced.Start("b");
                Assert.True(ran.WaitOne(5000));
            }
            Assert.True(runs[1] - runs[0] >= TimeSpan.FromMilliseconds(350));
        }
    }

    public class LegacyFormatTests
    {
        [Fact]
        public void PreAnankeKeysAreParsedAndJudged()
        {
            // The product string is dot-separated, and its third field gives the expiration date,
            // here 31 December 2999. The key is not a real key, so the license is not valid even
            // though it reads as permanent.
            PreAnankeLicense license = new PreAnankeLicense("Server=HOST&Product=SQLsafe.x.29991231.x&Key=NOTAKEY");
            Assert.Equal("HOST", license.Server);
            Assert.Equal(new DateTime(2999, 12, 31), license.Product.ExpirationDate);
            Assert.False(license.IsValid());
            Assert.True(license.IsPermanentLicense());
            Assert.False(license.IsTrialLicense());
            Assert.False(license.Product.HasExpired());
            // The three-argument constructor takes server, product and key separately; a product
            // dated 2020 reports itself expired.
            Assert.False(new PreAnankeLicense("HOST", "Other.x.20200101.x", "K").IsValid());
            Assert.True(new PreAnankeLicense("HOST", "SQLsafe.x.20200101.x", "K").Product.HasExpired());
            // A string without the expected separators is rejected with the library's own
            // exception.
            Assert.Throws<SQLsafeException>(() => new PreAnankeLicense("no separators"));
        }

        [Fact]
        public void OptionsFileKeepsRepeatedOptions()
        {
            string file = Path.GetTempFileName();
            // Names and values are separated by spaces or tabs; DOMAIN appears twice and NOVALUE
            // has no value.
            File.WriteAllText(file, "TCPSERVERADDRESS  127.0.0.1\n\tTCPPORT\t1500\nDOMAIN a\nDOMAIN b\nNOVALUE\n");
            OptionsFile options = OptionsFile.Read(file);
            // The file is deleted right after Read and the queries still succeed, so the options
            // are loaded at once.
            File.Delete(file);
            Assert.Equal("1500", options.GetFirst("TCPPORT"));
            Assert.Equal("a", options.GetFirst("DOMAIN"));
            Assert.Equal("b", options.GetLast("DOMAIN"));
            Assert.Equal(new[] { "a", "b" }, options.GetAll("DOMAIN"));
            // A name without a value is not kept, leaving four options, both DOMAIN entries among
            // them.
            Assert.False(options.Contains("NOVALUE"));
            Assert.Equal(4, options.Options.Count());
        }
    }
}
