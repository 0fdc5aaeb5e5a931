/*
 * Calls AlvovioBackup's operations in-process against a store folder, a data folder and an ICL
 * rule file under the test's temp root. Results are checked through the list, count and stats
 * operations and through the files on disk. Backups and restores set the thread principal first
 * and pass a process id to act for, usually the test's own. Most tests build their backups with
 * BackUpDataFolder, which resets the rules to the whole data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace IBuEngHost.Tests
{
    /// <summary>
    /// The service's operations, called on AlvovioBackup as WCF would dispatch them.
    /// </summary>
    public class ServiceTests : HostTestBase
    {
        /// <summary>
        /// The machine ID; with the backup set name, it names the folder under the store that holds
        /// backed-up data.
        /// </summary>
        private const string kMachine = "machine1";
        private readonly AlvovioBackup m_service = new AlvovioBackup();
        private readonly int m_ownProcessId = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Not readonly: the restore test replaces it to call as another user.
        /// </summary>
        private WindowsIdentity m_caller = WindowsIdentity.GetCurrent();
        private readonly string m_icl;
        private readonly string m_store;
        private readonly string m_data;

        public ServiceTests()
        {
            m_icl = Path.Combine(m_root, "rules.icl");
            m_store = NewFolder("store");
            m_data = NewFolder("data");
        }

        private string WriteFile(string name, string content)
        {
            string path = Path.Combine(m_data, name);
            File.WriteAllText(path, content);
            return path;
        }

        // WCF makes the caller's identity the principal of the thread that runs the call.
        private void CallAsCaller()
        {
            Thread.CurrentPrincipal = new WindowsPrincipal(m_caller);
        }

        private uint Backup(string backupSetName, int uiProcessId)
        {
            CallAsCaller();
            // m_store goes in as path, and m_root serves as both the work folder and the temp
            // folder.
            return m_service.WRunBackup(true, true, kMachine, "passkey", "localhost", 443, backupSetName, m_icl, m_store, m_root, m_root, uiProcessId);
        }

        private uint BackUpDataFolder(string backupSetName)
        {
            // Clearing first leaves exactly one rule, the whole data folder, so each backup sees
            // the folder as it is now.
            m_service.WBuEngDeleteAllRules(m_icl);
            m_service.WRuleAdd(1, m_data + @"\*\*", m_icl);
            return Backup(backupSetName, m_ownProcessId);
        }

        private int FileCount(string backupSetName, bool includeDeleted)
        {
            int count = 0;
            Assert.Equal(0u, m_service.WBuEngGetBackupListFileCount(true, kMachine, "passkey", "localhost", 443, backupSetName, m_store, m_root, m_root, includeDeleted, ref count));
            return count;
        }

        private uint BackupList(bool includeDeleted, ref int count, out string[] names, out string[] folders, out ulong[] ids, out byte[] deleted, out ulong[] sizes)
        {
            // names and folders start null for the service to fill, so a failed call leaves them
            // null; the other arrays are sized to count.
            names = null;
            folders = null;
            long[] createTimes = new long[count];
            ids = new ulong[count];
            deleted = new byte[count];
            long[] modTimes = new long[count];
            sizes = new ulong[count];
            return m_service.WBuEngGetBackupList(true, kMachine, "passkey", "localhost", 443, "set1", m_store, m_root, m_root, ref names, ref folders, ref createTimes, ref ids, ref deleted, ref modTimes, ref sizes, includeDeleted, ref count);
        }

        private uint Restore(string file, string location, OverwriteStatus overwriteStatus, int uiProcessId)
        {
            string[] files = new string[] { file };
            int size = 1;
            CallAsCaller();
            // An empty file list buffer path; the single file and size 1 go in by ref.
            return m_service.WRunRestore(true, kMachine, "passkey", "localhost", 443, "set1", m_store, m_root, m_root, ref files, ref size, string.Empty, location, false, overwriteStatus, uiProcessId);
        }

        private static string Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void BackupByDefaultPreparesAndCleansTheShadowCopy()
        {
            WriteFile("a.txt", "alpha");
            WriteFile("b.txt", "beta!");
            m_service.WRuleAdd(1, m_data + @"\*\*", m_icl);
            // Makes the native platform AMD64; GetNativePlatformType reads PROCESSOR_ARCHITEW6432
            // first, so this applies only while that variable is unset.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            long offset = LogLength();
            try
            {
                // A process that cannot be opened leaves the backup undone.
                Process ended = Process.Start("true");
                // Waiting for the exit makes sure the id no longer names a running process.
                ended.WaitForExit();
                Assert.Equal(1u, Backup("set1", ended.Id));
                Assert.Equal(0u, Backup("set1", m_ownProcessId));
            }
            finally
            {
                // Cleared even when an assert fails, so later tests do not inherit the value.
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
            }

            string log = ReadLog(offset);
            Assert.Contains("Preparing shadow copy", log);
            Assert.Contains("Cleaning shadow copy", log);
            int count = 0;
            ulong bytes = 0;
            Assert.Equal(0u, m_service.WBuEngGetBackupSetStats(true, kMachine, "passkey", "localhost", 443, "set1", m_store, m_root, m_root, false, ref count, ref bytes));
            Assert.Equal(2, count);
            // "alpha" and "beta!" are five bytes each: 2 files, 10 bytes.
            Assert.Equal(10ul, bytes);
        }

        [Fact]
        public void BackupMovesARuleToAFileItCannotSeeToTheRemoteRules()
        {
            // Turns OnlyElevateShadowCopy off for this test only; Dispose deletes the file again.
            File.WriteAllText(s_propertiesPath, "OnlyElevateShadowCopy=false\n");
            string visible = WriteFile("visible.txt", "here");
            // Never written, so the backup cannot see it.
            string remote = Path.Combine(m_data, "remote.txt");
            m_service.WRuleAdd(0, visible, m_icl);
            m_service.WRuleAdd(0, remote, m_icl);
            string remoteRules = Path.Combine(OnlineBackupConstants.WorkingPath, "remote_rules.txt");
            string localUserLog = Path.Combine(Path.GetTempPath(), "IBuEngHost.log");
            // Cleared so that the check below finds only lines from this backup, written while the
            // host logs to the temp folder.
            File.Delete(localUserLog);

            long offset = LogLength();
            Assert.Equal(0u, Backup("set1", m_ownProcessId));

            Assert.Contains("Switching user context to back up remote files, for 1 files", ReadLog(offset));
            Assert.Contains("OnFailedFile invoked for file: " + remote, File.ReadAllText(localUserLog));
            // The rule has moved: it is gone from the ICL file and found in remote_rules.txt.
            Assert.NotEqual(0u, m_service.WBuEngRuleRemove(remote, m_icl));
            Assert.Equal(0u, m_service.WBuEngRuleRemove(remote, remoteRules));
            // Only visible.txt was backed up.
            Assert.Equal(1, FileCount("set1", false));
        }

        [Fact]
        public void RestoreRunsAsTheUserOfTheGivenProcess()
        {
            string file = WriteFile("report.txt", "restored text");
            Assert.Equal(0u, BackUpDataFolder("set1"));
            string location = NewFolder("restored");
            // Lets uid 65534 write the restored file into this folder.
            Run("chmod", "777 " + location);

            // setpriv runs sleep as uid and gid 65534 in the same process, so user.Id is that
            // user's process.
            using (Process user = Process.Start("setpriv", "--reuid=65534 --regid=65534 --clear-groups sleep 60"))
            {
                // Waits up to 5 seconds until /proc shows the process owned by 65534, since
                // setpriv switches ids only after it starts.
                for (int i = 0; i < 50 && Run("stat", "-c %u /proc/" + user.Id) != "65534"; ++i)
                {
                    Thread.Sleep(100);
                }
                // Another user's process is not the caller's to act as.
                Assert.Equal(1u, Restore(file, location, OverwriteStatus.DoNotOverwrite, user.Id));
                Assert.False(File.Exists(Path.Combine(location, "report.txt")));
                // The caller now matches the process's user, so the same restore succeeds.
                m_caller = new WindowsIdentity((IntPtr)65534);
                Assert.Equal(0u, Restore(file, location, OverwriteStatus.DoNotOverwrite, user.Id));
                user.Kill();
            }

            string restored = Path.Combine(location, "report.txt");
            Assert.Equal("restored text", File.ReadAllText(restored));
            // The restored file belongs to the user the restore acted for.
            Assert.Equal("65534", Run("stat", "-c %u " + restored));
        }

        [Fact]
        public void RestoreEarlierRevisionBringsBackTheFirstContent()
        {
            string file = WriteFile("notes.txt", "first");
            Assert.Equal(0u, BackUpDataFolder("set1"));
            File.WriteAllText(file, "second, longer content");
            // The second backup stores a second revision of the same path.
            Assert.Equal(0u, BackUpDataFolder("set1"));

            long[] createTimes = new long[4];
            uint[] revNums = new uint[4];
            long[] modTimes = new long[4];
            ulong[] sizes = new ulong[4];
            // A capacity of 4 goes in; 2 revisions come out.
            int revisionCount = 4;
            Assert.Equal(0u, m_service.WBuEngGetFileRevisionInfo(true, kMachine, "passkey", "localhost", 443, "set1", m_store, m_root, m_root, "notes.txt", m_data, ref createTimes, ref revNums, ref modTimes, ref sizes, false, ref revisionCount));
            Assert.Equal(2, revisionCount);

            string[] names = new string[] { "notes.txt" };
            string[] folders = new string[] { m_data };
            // Index 0 is the revision holding the first content, as the assert below shows; ids
            // stay 0.
            long[] backupTimes = new long[] { createTimes[0] };
            ulong[] ids = new ulong[1];
            long[] versions = new long[] { revNums[0] };
            string location = NewFolder("restored");
            CallAsCaller();
            Assert.Equal(0u, m_service.WBuEngRestoreEarlierRevision(true, kMachine, "passkey", "localhost", 443, "set1", m_store, m_root, m_root, ref names, ref folders, ref backupTimes, ref ids, ref versions, 1, location, false, OverwriteStatus.DoNotOverwrite, m_ownProcessId));
            Assert.Equal("first", File.ReadAllText(Path.Combine(location, "notes.txt")));
        }

        [Fact]
        public void RulesAreEditedAndMeasured()
        {
            string one = WriteFile("one.txt", "1");
            string sub = Directory.CreateDirectory(Path.Combine(m_data, "sub")).FullName;
            File.WriteAllText(Path.Combine(sub, "two.txt"), "22");
            File.WriteAllText(Path.Combine(sub, "three.txt"), "333");
            ulong files = 0;
            ulong bytes = 0;
            CallAsCaller();

            Assert.Equal(0u, m_service.WRuleAdd(0, one, m_icl));
            string[] folderRules = new string[] { sub, m_data + @"\*\*" };
            // sub and the data folder pattern overlap each other and one.txt.
            Assert.Equal(0u, m_service.WRulesAdd(new int[] { 1, 1 }, ref folderRules, m_icl, 2));
            Assert.Equal(0u, m_service.WBuEngGetIncludedStat(m_icl, ref files, ref bytes, m_ownProcessId));
            Assert.Equal(3ul, files);
            // one.txt (1 byte), two.txt (2) and three.txt (3) count once each: 3 files, 6 bytes.
            Assert.Equal(6ul, bytes);

            Assert.Equal(0u, m_service.WBuEngRuleRemove(m_data + @"\*\*", m_icl));
            Assert.Equal(0u, m_service.WBuEngGetIncludedStat(m_icl, ref files, ref bytes, m_ownProcessId));
            // sub still covers two.txt and three.txt, and the file rule still covers one.txt:
            // still 3 files.
            Assert.Equal(3ul, files);
            Assert.Equal(0u, m_service.WBuEngRuleRemove(sub, m_icl));
            Assert.Equal(0u, m_service.WBuEngGetIncludedStat(m_icl, ref files, ref bytes, m_ownProcessId));
            // Only the file rule is left.
            Assert.Equal(1ul, files);

            Assert.Equal(0u, m_service.WBuEngDeleteAllRules(m_icl));
            Assert.Equal(0u, m_service.WBuEngGetIncludedStat(m_icl, ref files, ref bytes, m_ownProcessId));
            Assert.Equal(0ul, files);
        }

        [Fact]
        public void ListsShowWhatIsBackedUp()
        {
            WriteFile("a.txt", "aaa");
            string gone = WriteFile("b.txt", "bbbbb");
            Assert.Equal(0u, BackUpDataFolder("set1"));
            Assert.Equal(0u, BackUpDataFolder("set2"));
            File.Delete(gone);
            // set1 now records b.txt as deleted; set2 still has both files.
            Assert.Equal(0u, BackUpDataFolder("set1"));

            string[] sets = null;
            int setCount = 0;
            Assert.Equal(0u, m_service.WBuEngGetListOfBackupSets(true, kMachine, "passkey", "localhost", 443, m_store, m_root, m_root, ref sets, ref setCount));
            Assert.Equal(new string[] { "set1", "set2" }, sets);
            Assert.Equal(1, FileCount("set1", false));
            // Deleted files count only with includeDeleted: 1 without it, 2 with it.
            Assert.Equal(2, FileCount("set1", true));

            string[] names, folders;
            ulong[] ids, sizes;
            byte[] deleted;
            int count = 2;
            Assert.Equal(0u, BackupList(true, ref count, out names, out folders, out ids, out deleted, out sizes));
            Assert.Equal(new string[] { "a.txt", "b.txt" }, names);
            Assert.Equal(new string[] { m_data, m_data }, folders);
            // The flag array marks b.txt deleted; the sizes are 3 and 5 bytes.
            Assert.Equal(new byte[] { 0, 1 }, deleted);
            Assert.Equal(new ulong[] { 3, 5 }, sizes);

            int fileCount = 0;
            ulong bytes = 0;
            Assert.Equal(0u, m_service.WBuEngGetBackupSetStats(true, kMachine, "passkey", "localhost", 443, "set1", m_store, m_root, m_root, false, ref fileCount, ref bytes));
            Assert.Equal(1, fileCount);
            // Stats leave out the deleted b.txt: one file of 3 bytes.
            Assert.Equal(3ul, bytes);

            long[] createTimes = new long[2];
            uint[] revNums = new uint[2];
            long[] modTimes = new long[2];
            int revisionCount = 2;
            // The deleted file has no revisions to report unless includeDeleted is true.
            Assert.NotEqual(0u, m_service.WBuEngGetFileRevisionInfo(true, kMachine, "passkey", "localhost", 443, "set1", m_store, m_root, m_root, "b.txt", m_data, ref createTimes, ref revNums, ref modTimes, ref sizes, false, ref revisionCount));
            Assert.Equal(0u, m_service.WBuEngGetFileRevisionInfo(true, kMachine, "passkey", "localhost", 443, "set1", m_store, m_root, m_root, "b.txt", m_data, ref createTimes, ref revNums, ref modTimes, ref sizes, true, ref revisionCount));
            Assert.Equal(2, revisionCount);
        }

        [Fact]
        public void PurgeRemovesBackedUpFiles()
        {
            WriteFile("keep.txt", "k");
            WriteFile("purge.txt", "p");
            Assert.Equal(0u, BackUpDataFolder("set1"));
            string[] names, folders;
            ulong[] ids, sizes;
            byte[] deleted;
            int count = 2;
            Assert.Equal(0u, BackupList(false, ref count, out names, out folders, out ids, out deleted, out sizes));

            // Picks the id by name, so the test does not depend on list order.
            ulong purgeId = ids[Array.IndexOf(names, "purge.txt")];
            Assert.Equal(0u, m_service.WBuEngPurgeBackedUpFiles(true, kMachine, "passkey", "localhost", 443, "set1", m_store, m_root, m_root, new ulong[] { purgeId }, 1));
            count = 2;
            // Even with includeDeleted the purged file is absent, so purging drops the entry
            // rather than marking it deleted.
            Assert.Equal(0u, BackupList(true, ref count, out names, out folders, out ids, out deleted, out sizes));
            Assert.Equal(new string[] { "keep.txt" }, names);
        }

        [Fact]
        public void ErrorStringDescribesACodeAnOperationReturned()
        {
            // Removing a rule that was never added yields a non-zero code to describe.
            uint code = m_service.WBuEngRuleRemove(Path.Combine(m_data, "none.txt"), m_icl);
            StringBuilder text = new StringBuilder(256);
            uint amt = 0;
            m_service.WBuEngGetErrorString(code, text, 256, ref amt);
            Assert.Equal("The rule is not in the rule file.", text.ToString());
            // amt reports the number of characters written.
            Assert.Equal((uint)text.Length, amt);
        }

        [Fact]
        public void SubscriptionCheckAnswersNotSubscribed()
        {
            Assert.Equal(0u, m_service.WLegacy_IsSubscribed());
        }

        [Fact]
        public void CancelStopsARunningBackupAndTheNextOneRunsInFull()
        {
            // Enough files that the backup is still running when the first stored file appears.
            for (int i = 0; i < 2000; ++i)
            {
                WriteFile("file" + i + ".txt", "content " + i);
            }
            m_service.WRuleAdd(1, m_data, m_icl);
            uint cancelled = 0;
            Thread backup = new Thread(() => cancelled = Backup("set1", m_ownProcessId));
            backup.Start();
            string storedData = Path.Combine(m_store, kMachine, "set1", "data");
            // Polls every 10 ms until the store's data folder for this machine and set holds a
            // file, so the cancel lands in the middle of the backup.
            while (!Directory.Exists(storedData) || Directory.GetFiles(storedData).Length == 0)
            {
                Thread.Sleep(10);
            }
            m_service.WCancelBackupRestore();
            backup.Join();

            StringBuilder text = new StringBuilder(256);
            uint amt = 0;
            m_service.WBuEngGetErrorString(cancelled, text, 256, ref amt);
            Assert.Equal("The operation was cancelled.", text.ToString());
            // Some, but not all, of the 2000 files were stored before the cancel.
            Assert.InRange(FileCount("set1", false), 1, 1999);
            Assert.Equal(0u, Backup("set1", m_ownProcessId));
            // The next backup stores all of them.
            Assert.Equal(2000, FileCount("set1", false));
        }

        [Fact]
        public void RegisterFileExtensionWritesTheKeysOnce()
        {
            // false ignores a missing key, so each run starts unregistered.
            Registry.ClassesRoot.DeleteSubKeyTree(AlvovioBackup.kIDPExtension, false);
            Registry.ClassesRoot.DeleteSubKeyTree(AlvovioBackup.kIDPProgId, false);
            try
            {
                Assert.Equal(RegisterExtensionResponse.Registered, m_service.WRegisterIDPFileExtension());
                // The second call finds the keys that the first call wrote.
                Assert.Equal(RegisterExtensionResponse.AlreadyRegistered, m_service.WRegisterIDPFileExtension());
                Assert.Equal(AlvovioBackup.kIDPProgId, Registry.ClassesRoot.OpenSubKey(AlvovioBackup.kIDPExtension).GetValue(string.Empty));
                // The expected open command: kIDPCmdFormat filled with Program.ProgramFilesx86(),
                // kIDPSubPath and kIDPExeName.
                string command = string.Format(AlvovioBackup.kIDPCmdFormat, Program.ProgramFilesx86(), AlvovioBackup.kIDPSubPath, AlvovioBackup.kIDPExeName);
                Assert.Equal(command, Registry.ClassesRoot.OpenSubKey(AlvovioBackup.kIDPProgId + @"\shell\open\command").GetValue(string.Empty));
            }
            finally
            {
                // Removed even after a failed assert, so the registry is left as it was.
                Registry.ClassesRoot.DeleteSubKeyTree(AlvovioBackup.kIDPExtension, false);
                Registry.ClassesRoot.DeleteSubKeyTree(AlvovioBackup.kIDPProgId, false);
            }
        }

        [Fact]
        public void ErrorPathsLeaveThingsAsTheyWere()
        {
            string first = WriteFile("first.txt", "one");
            WriteFile("second.txt", "two");
            Assert.Equal(0u, BackUpDataFolder("set1"));

            // A missing rule.
            Assert.NotEqual(0u, m_service.WBuEngRuleRemove(Path.Combine(m_data, "none.txt"), m_icl));
            // The existing rule still removes after the failed call.
            Assert.Equal(0u, m_service.WBuEngRuleRemove(m_data + @"\*\*", m_icl));

            // Arrays too short for the list.
            string[] names, folders;
            ulong[] ids, sizes;
            byte[] deleted;
            int count = 1;
            Assert.NotEqual(0u, BackupList(false, ref count, out names, out folders, out ids, out deleted, out sizes));
            // The failed call reports the 2 entries it needed and leaves names null.
            Assert.Equal(2, count);
            Assert.Null(names);

            // A restore onto an existing file leaves it unless told to overwrite it.
            File.WriteAllText(first, "changed");
            // An empty location restores to the original path, where first.txt already exists.
            Assert.NotEqual(0u, Restore(first, string.Empty, OverwriteStatus.DoNotOverwrite, m_ownProcessId));
            Assert.Equal("changed", File.ReadAllText(first));
            Assert.Equal(0u, Restore(first, string.Empty, OverwriteStatus.Overwrite, m_ownProcessId));
            // Overwrite puts the backed-up content back.
            Assert.Equal("one", File.ReadAllText(first));
        }
    }
}
