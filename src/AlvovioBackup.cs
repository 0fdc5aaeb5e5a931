/*
 * Hosts a WCF service that forwards backup, restore, rule-list and backup-set queries to a native
 * engine DLL, whose exports the static constructor binds to delegates; if any step of that setup
 * fails, the process exits. Each public W-method calls its engine export, catches and logs
 * exceptions, and returns the engine status. The callers treat 0 as success, and most methods
 * start from 1, which is what comes back when the engine is never reached or throws. During long
 * calls the engine calls back through delegates held on the instance; these relay progress to the
 * WCF client's callback channel and poll the static cancel flags that WCancelBackupRestore sets
 * and ResetCancelState clears. Work that touches user files runs inside ImpersonationHelper, which
 * takes on the token of a caller-named process owned by the same user. Conversion helpers move
 * strings between managed arrays and CoTaskMem pointer arrays and free what the engine hands back.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Description;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security;

namespace IBuEngHost
{
    /// <summary>
    /// ConcurrencyMode.Multiple lets WCF run several operations on the same instance at once, so
    /// calls can overlap. The static fields below are shared by every call.
    /// IncludeExceptionDetailInFaults sends exception details back to clients inside faults.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple,
                     IncludeExceptionDetailInFaults = true)]
    internal class AlvovioBackup : IBuEngWCFInterface
    {
        /// <summary>
        /// Adds the engine's directory to the process DLL search path, so DLLs that the engine
        /// library depends on are found there when it is loaded.
        /// </summary>
        [DllImportAttribute("kernel32.dll", EntryPoint = "SetDllDirectory", SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Process access rights for OpenProcess; impersonation asks for AllAccess, the OR of every
        /// other member, before reading the process token.
        /// </summary>
        [Flags]
        public enum ProcessAccess : int
        {
            AllAccess = CreateThread | QueryInformation | SetInformation | Terminate | VMOperation | VMRead | VMWrite | DuplicateHandle | Synchronize,
            CreateThread = (0x0002),
            DuplicateHandle = (0x0040),
            QueryInformation = (0x0400),
            SetInformation = (0x0200),
            Terminate = (0x0001),
            VMOperation = (0x0008),
            VMRead = (0x0010),
            VMWrite = (0x0020),
            Synchronize = 0x00100000
        }

        /// <summary>
        /// Returns a zero handle when the process can't be opened; ImpersonationHelper checks for
        /// that before asking for the token.
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern IntPtr OpenProcess(ProcessAccess dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, [In]int dwProcessId);

        /// <summary>
        /// On success TokenHandle receives a token handle, which the caller must later pass to
        /// CloseHandle; CloseHandles does that for ImpersonationHelper.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool OpenProcessToken([In]IntPtr ProcessToken, [In]TokenAccessLevels DesiredAccess, [In, Out]ref IntPtr TokenHandle);

        [DllImport("Kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Used only to log the error code after a failed CloseHandle.
        /// </summary>
        [DllImport("Kernel32.dll")]
        internal static extern uint GetLastError();

        /// <summary>
        /// Module handle of the engine DLL, set once by the static constructor and used only to
        /// look up its exports.
        /// </summary>
        private static IntPtr IBuEngDllHandle = IntPtr.Zero;
        /// <summary>
        /// Full path of the engine library that gets loaded; the other path names the directory
        /// given to SetDllDirectory.
        /// </summary>
        private static string m_ibuengdllPath = null;
        private static string m_buengdllPath = null; 
        /// <summary>
        /// Set by WCancelBackupRestore and read by the engine's cancel poll and by
        /// IsOperationCancelled. Being static, a cancel request reaches whatever operation is
        /// running, whichever instance started it.
        /// </summary>
        private static bool m_cancelBackupOrRestore = false;
        /// <summary>
        /// Makes the cancel poll report a cancel only once per operation; ResetCancelState clears
        /// it together with the request flag.
        /// </summary>
        private static bool m_alvovioInformedOfCancel = false;

        /// <summary>
        /// Used only by WRegisterIDPFileExtension to build and register the shell association for
        /// this extension.
        /// </summary>
        public const string kIDPExtension = ".idp";
        public const string kIDPProgId = "Intuit.DataProtect.Activation";
        public const string kIDPProgDesc = "Intuit Data Protect";
        public const string kIDPExeName = "IntuitDataProtect.exe";
        public const string kIDPSubPath = @"\Common Files\Intuit\DataProtect\";
        /// <summary>
        /// Placeholders 0, 1 and 2 take the program-files folder, the sub-path and the exe name,
        /// which together form one quoted path; the shell replaces %1 with the path of the file
        /// being opened.
        /// </summary>
        public const string kIDPCmdFormat = "\"{0}{1}{2}\" /HTF=\"%1\"";

        //if we are adding logging for file changes, limiting the size of the log file
        static int logCnt = 20;

        #region Delegates
        /// <summary>
        /// The callback and export delegates use Cdecl and pass strings as UTF-16 (LPWStr), so each
        /// one must match the native signature exactly. Every callback returns a 32-bit value to
        /// the engine, and all of them except the cancel poll always return 0.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U4)]
        public delegate uint ScanDelegate([MarshalAs(UnmanagedType.I4)] int reason, [MarshalAs(UnmanagedType.LPWStr)] string directory, [MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.U8)] ulong byteCount, [MarshalAs(UnmanagedType.I8)] long deltaByteCount);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U4)]
        public delegate uint TransferDelegate([MarshalAs(UnmanagedType.I4)] int phase, [MarshalAs(UnmanagedType.U8)] ulong bytesToTransfer, [MarshalAs(UnmanagedType.U8)] ulong bytesCompleted);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U4)]
        public delegate uint CollectDelegate([MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.U8)] ulong fileBytesToDo, [MarshalAs(UnmanagedType.U8)] ulong fileBytesCompleted);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U4)]
        public delegate uint CompareDelegate([MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.U8)] ulong fileBytesToDo, [MarshalAs(UnmanagedType.U8)] ulong fileBytesCompleted);

        /// <summary>
        /// The engine polls this during long operations; a nonzero return asks it to stop.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U4)]
        public delegate uint CancelCheckDelegate();

        /// <summary>
        /// Reports a file the engine could not handle, with the engine's error code for it.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U4)]
        public delegate uint FailedFileDelegate([MarshalAs(UnmanagedType.LPWStr)] string pathname, [MarshalAs(UnmanagedType.U4)] UInt32 errcode);

        /// <summary>
        /// Bound to the RunBackup export. The ICL file argument names the rule list to back up, and
        /// the six trailing delegates are the progress, cancel and failed-file callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint RunBackupDelegate(bool useVSS, bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string iclFile, string path, string workFolder, string tempFolder, ScanDelegate scanfunc, CollectDelegate collectfunc, CompareDelegate comparefunc, TransferDelegate transferfunc, CancelCheckDelegate cancelfunc, FailedFileDelegate failedfilefunc);

        /// <summary>
        /// restoreFileList is marshaled in both directions as an array of UTF-16 string pointers,
        /// and the engine may update restoreFileListSize through the ref.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint RunRestoreDelegate(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]string[] restoreFileList, ref int restoreFileListSize, string fileListBufferPath, string locationToRestoreFiles, bool includeDeleted, OverwriteStatus overwriteStatus, ScanDelegate scanfunc, TransferDelegate transferfunc, CancelCheckDelegate cancelfunc, FailedFileDelegate failedfilefunc);

        /// <summary>
        /// type and rulePath are parallel arrays, and count says how many entries of each the
        /// engine reads.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint RuleAddDelegate(int[] type, [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]string[] rulePath, string iclFileName, int count);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngDeleteAllRulesDelegate(string iclFileName);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngRuleRemoveDelegate(string filePath, string iclFileName);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngGetRuleStatDelegate(string iclFileName);

        /// <summary>
        /// The rule text comes back as a pointer through the ref parameter; IntPtrToString reads it
        /// and then frees it with FreeCoTaskMem.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngGetRuleDelegate(string iclFileName, int ruleIndex, [In, Out]ref IntPtr filename);

        /// <summary>
        /// The file and byte totals come back through the refs, while scanfunc reports progress
        /// during the scan.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngGetIncludedStatDelegate(string iclFileName, [In, Out]ref ulong pfilecount, [In, Out]ref ulong pbytecount, ScanDelegate scanfunc);

        /// <summary>
        /// The names and paths come back as pointers to arrays of string pointers that the engine
        /// allocates; the numeric arrays are supplied by the caller and filled in place.
        /// backupCount reports how many entries are valid.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngGetBackupListDelegate(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, [In, Out]ref IntPtr filenames, [In, Out]ref IntPtr filePaths, [In, Out]long[] createTimes, [In, Out]ulong[] fileIds, [In, Out]byte[] fileIsDeletedFlags, [In, Out]long[] modTimes, [In, Out]ulong[] sizeInBytes, bool includeDeleted, ref int backupCount, CancelCheckDelegate cancelfunc);

        /// <summary>
        /// restoreFileList, restoreFileDirList, backupTimes, backupIDs and backupVersions are
        /// parallel arrays with restoreFileSize entries, each selecting one revision to restore.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngRestoreEarlierRevisionDelegate(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]string[] restoreFileList, [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)]string[] restoreFileDirList, [In, Out]long[] backupTimes, [In, Out]ulong[] backupIDs, [In, Out]long[] backupVersions, int restoreFileSize, string locationToRestoreFiles, bool includeDeleted, OverwriteStatus overwriteStatus, ScanDelegate scanfunc, TransferDelegate transferfunc, CancelCheckDelegate cancelfunc, FailedFileDelegate failedfilefunc);

        /// <summary>
        /// Fills the caller-sized arrays with one entry per revision of the target file and reports
        /// the count through revisionCount.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngGetFileRevisionInfoDelegate(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, string targetFileName, string targetFilePath, [In, Out]long[] createTimes, [In, Out]uint[] revNums, [In, Out]long[] modTimes, [In, Out]ulong[] sizeInBytes, bool includeDeleted, ref int revisionCount, CancelCheckDelegate cancelfunc);

        /// <summary>
        /// On entry backupSetNames points to a pointer array, and on return it may point to the
        /// engine's own array of name pointers, with the count in backupSetCount.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngGetListOfBackupSetsDelegate(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string path, string workFolder, string tempFolder, [In, Out]ref IntPtr backupSetNames, ref int backupSetCount);

        /// <summary>
        /// numFileIds gives how many entries of fileIDs the engine reads.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngPurgeBackedUpFilesDelegate(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, ulong[] fileIDs, int numFileIds, CancelCheckDelegate cancelfunc);

        /// <summary>
        /// Releases the shadow copy set up by PrepareShadowCopy; the caller runs it only after a
        /// successful preparation.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint CleanShadowCopyDelegate();

        /// <summary>
        /// Prepares a shadow copy for the files named by the ICL rule list, and returns 0 on
        /// success.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint PrepareShadowCopyDelegate(string iclFileName);

        /// <summary>
        /// Writes the text for an engine error code into a caller-supplied buffer of cchString
        /// characters.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate void BuEngGetErrorStringDelegate(UInt32 code, StringBuilder errorString, uint cchString, ref uint amt);

        /// <summary>
        /// Counts the files listed for a backup set, so a caller can size the arrays before calling
        /// BuEngGetBackupList.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngGetBackupListFileCountDelegate(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, bool includeDeleted, ref int backupFileCount, CancelCheckDelegate cancelfunc);

        /// <summary>
        /// Reports both the file count and the total byte size of a backup set through the refs.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint BuEngGetBackupSetStatsDelegate(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, bool includeDeleted, ref int backupFileCount, ref UInt64 backupSetBytes);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate uint Legacy_IsSubscribedDelegate(); 

        /// <summary>
        /// The export delegates stay null until the static constructor binds them, and once that
        /// succeeds each of them is set. If binding fails the process exits, so no instance method
        /// runs with a null export.
        /// </summary>
        private static RunBackupDelegate RunBackup = null;
        private static RunRestoreDelegate RunRestore;
        private static RuleAddDelegate RuleAdd;
        private static BuEngDeleteAllRulesDelegate BuEngDeleteAllRules;
        private static BuEngRuleRemoveDelegate BuEngRuleRemove;
        private static BuEngGetRuleStatDelegate BuEngGetRuleStat;
        private static BuEngGetRuleDelegate BuEngGetRule;
        private static BuEngGetIncludedStatDelegate BuEngGetIncludedStat;
        private static BuEngGetBackupListDelegate BuEngGetBackupList;
        private static BuEngRestoreEarlierRevisionDelegate BuEngRestoreEarlierRevision;
        private static BuEngGetFileRevisionInfoDelegate BuEngGetFileRevisionInfo;
        private static BuEngGetListOfBackupSetsDelegate BuEngGetListOfBackupSets;
        private static BuEngPurgeBackedUpFilesDelegate BuEngPurgeBackedUpFiles;
        private static BuEngGetErrorStringDelegate BuEngGetErrorString;
        private static BuEngGetBackupListFileCountDelegate BuEngGetBackupListFileCount;
        private static BuEngGetBackupSetStatsDelegate BuEngGetBackupSetStats;
        private static Legacy_IsSubscribedDelegate Legacy_IsSubscribed;
        private static PrepareShadowCopyDelegate PrepareShadowCopy;
        private static CleanShadowCopyDelegate CleanShadowCopy;

        /// <summary>
        /// Each callback delegate is kept in an instance field rather than created per call, so it
        /// stays reachable, and is not garbage-collected, while native code holds its function
        /// pointer during the call.
        /// </summary>
        private ScanDelegate scanFunc = new ScanDelegate(backupEngine_OnScan);
        private TransferDelegate transferFunc = new TransferDelegate(backupEngine_OnTransfer);
        private CollectDelegate collectFunc = new CollectDelegate(backupEngine_OnCollect);
        private CompareDelegate compareFunc = new CompareDelegate(backupEngine_OnCompare);
        private CancelCheckDelegate cancelFunc = new CancelCheckDelegate(backupEngine_OnCancel);
        private FailedFileDelegate failedFileFunc = new FailedFileDelegate(backupEngine_OnFailedFile);
        /// <summary>
        /// Relays scan progress to the WCF client. OperationContext.Current belongs to the thread
        /// running a WCF operation, so a callback arriving on any other thread finds it null, and
        /// the resulting exception is caught and logged here.
        /// </summary>
        private static uint backupEngine_OnScan(int reason, string directory, string file, ulong byteCount, long deltaByteCount)
        {
            try
            {
                Logger.WriteToLog("OnScan triggered with Reason: " + reason + "Byte cnt " + byteCount, Logger.OLBULogLevel.TRACE);
                OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>().backupEngine_OnScan(reason, directory, file, byteCount, deltaByteCount);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("ERROR - OnScan triggered with Reason: " + reason + "Byte cnt " + byteCount, Logger.OLBULogLevel.INFO);
                Logger.WriteToLog(String.Format("Error scanning, Reason: {0}", reason), ex);
            }
            // Always returns 0, so a failure to reach the client never tells the engine to stop.
            return 0;
        }

        /// <summary>
        /// Relays collect progress for one file to the client, following the same catch-and-log
        /// pattern as the scan callback.
        /// </summary>
        private static uint backupEngine_OnCollect(string file, ulong fileBytesToDo, ulong fileBytesCompleted)
        {
            try
            {
                Logger.WriteToLog("OnCollect triggered with Byte cnt " + fileBytesCompleted + " of " + fileBytesToDo, Logger.OLBULogLevel.TRACE);
                OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>().backupEngine_OnCollect(file, fileBytesToDo, fileBytesCompleted);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("ERROR - OnCollect triggered with Byte cnt " + fileBytesCompleted + " of " + fileBytesToDo, Logger.OLBULogLevel.INFO);
                Logger.WriteToLog("Error collecting", ex);
            }
            return 0;
        }

        /// <summary>
        /// Relays compare progress for one file to the client, following the same catch-and-log
        /// pattern as the scan callback.
        /// </summary>
        private static uint backupEngine_OnCompare(string file, ulong fileBytesToDo, ulong fileBytesCompleted)
        {
            try
            {
                Logger.WriteToLog("OnCompare triggered with Byte cnt " + fileBytesCompleted + " of " + fileBytesToDo, Logger.OLBULogLevel.TRACE);
                OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>().backupEngine_OnCompare(file, fileBytesToDo, fileBytesCompleted);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("ERROR - OnCompare triggered with Byte cnt " + fileBytesCompleted + " of " + fileBytesToDo, Logger.OLBULogLevel.INFO);
                Logger.WriteToLog("Error comparing", ex);
            }
            return 0;
        }

        /// <summary>
        /// Relays transfer progress but writes a trace line only on some calls, because this
        /// callback fires very often.
        /// </summary>
        private static uint backupEngine_OnTransfer(int phase, ulong bytesToTransfer, ulong bytesCompleted)
        {
            try
            {
                // logCnt starts at 20, so the first call logs and resets it to 0; calls 2 to 20
                // raise it back to 20, and call 21 logs again. A call whose relay throws skips the
                // increment, which delays the next log line by one call.
                if (logCnt == 20)
                {
                    Logger.WriteToLog("OnTransfer  R: " + phase + "BTT: " + bytesToTransfer, Logger.OLBULogLevel.TRACE);
                    logCnt = 0;
                }
                 OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>().backupEngine_OnTransfer(phase, bytesToTransfer, bytesCompleted);
                logCnt++;
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("ERROR - OnTransfer  R: " + phase + "BTT: " + bytesToTransfer, Logger.OLBULogLevel.INFO);
                Logger.WriteToLog("Error transferring", ex);
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 on the first poll after a cancel is requested and sets the informed flag, so
        /// every later poll in the same operation returns 0 until ResetCancelState clears both
        /// flags.
        /// </summary>
        private static uint backupEngine_OnCancel()
        {
            uint cancelFlag = 0;
            if (m_cancelBackupOrRestore && !m_alvovioInformedOfCancel)
            {
                Logger.WriteToLog("User requested Cancel, cancelling ..");
                cancelFlag = 1;
                m_alvovioInformedOfCancel = true;
            }
            return cancelFlag;
        }

        /// <summary>
        /// Logs and relays a per-file failure; it returns 0 even when the relay throws.
        /// </summary>
        private static uint backupEngine_OnFailedFile(string pathname, UInt32 errcode)
        {
            try
            {
                Logger.WriteToLog("OnFailedFile invoked for file: " + pathname + "errocde " + errcode);

                OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>().backupEngine_OnFailedFile(pathname, errcode);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error recording failed file", ex);
            }
            return 0;
        }

        /// <summary>
        /// Runs once before first use. It sets the DLL search directory, loads the engine library,
        /// and binds each named export to its delegate field. Any failure along the way sets error,
        /// and the process then exits with code 3, so a running service always has every export
        /// bound.
        /// </summary>
        static AlvovioBackup()
        {
            m_buengdllPath = IBuEngHostDefs.GetBuEngDllPath();
            m_ibuengdllPath = IBuEngHostDefs.GetIBuEngDllPath();

            Logger.WriteToLog("BuEng dllpath: " + m_buengdllPath);
            Logger.WriteToLog("IBuEng dllPath: " + m_ibuengdllPath);

            bool error = false;
            if (!string.IsNullOrEmpty(m_buengdllPath))
            {
                // This must come before the library load below, so the engine's dependent DLLs
                // resolve from this directory.
                SetDllDirectory(m_buengdllPath);
            }
            else
            {
                Logger.WriteToLog("BuEng DLL path invalid.");
                error = true;
            }

            // The 2048-character buffer is used only to log the search directory that is now in
            // effect.
            StringBuilder dllDir = new StringBuilder(2048);
            NativeLoadWin32Lib.GetDllDirectory(2048, dllDir);
            Logger.WriteToLog("GetDllDirectory returned: " + dllDir);

            if (!string.IsNullOrEmpty(m_ibuengdllPath))
            {
                // Checking for the file first gives a clear log line for a missing install, rather
                // than only a load exception.
                if(File.Exists(m_ibuengdllPath))
                {
                    try
                    {
                     IBuEngDllHandle = NativeLoadWin32Lib.LoadNativeLibrary(m_ibuengdllPath);
                    }
                    catch(Exception ex)
                    {
                        Logger.WriteToLog("Loading: " + m_ibuengdllPath + " Exception: ", ex);
                        error = true;
                    }
                }
                else
                {
                    Logger.WriteToLog(m_ibuengdllPath + " not found please try to repair the install");
                    error = true;
                }
            }
            else
            {
                Logger.WriteToLog("IBuEngCallbacks Path  invalid");
                error = true;
            }

            // Each lookup-and-wrap pair turns an export address into a callable delegate. A
            // missing export throws inside this block, which marks the whole initialization as
            // failed.
            if (!error)
            {
                try
                {
                    var addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "RunBackup");
                    RunBackup = (RunBackupDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(RunBackupDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "RunRestore");
                    RunRestore = (RunRestoreDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(RunRestoreDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "RuleAdd");
                    RuleAdd = (RuleAddDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(RuleAddDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngDeleteAllRules");
                    BuEngDeleteAllRules = (BuEngDeleteAllRulesDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngDeleteAllRulesDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngRuleRemove");
                    BuEngRuleRemove = (BuEngRuleRemoveDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngRuleRemoveDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngGetRuleStat");
                    BuEngGetRuleStat = (BuEngGetRuleStatDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngGetRuleStatDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngGetRule");
                    BuEngGetRule = (BuEngGetRuleDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngGetRuleDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngGetIncludedStat");
                    BuEngGetIncludedStat = (BuEngGetIncludedStatDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngGetIncludedStatDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngGetBackupList");
                    BuEngGetBackupList = (BuEngGetBackupListDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngGetBackupListDelegate));

                    // The export name differs from the field name; the field is bound to the
                    // export that restores revisions by backup time.
                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngRestoreEarlierRevisionByBackupTime");
                    BuEngRestoreEarlierRevision = (BuEngRestoreEarlierRevisionDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngRestoreEarlierRevisionDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngGetFileRevisionInfo");
                    BuEngGetFileRevisionInfo = (BuEngGetFileRevisionInfoDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngGetFileRevisionInfoDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngGetListOfBackupSets");
                    BuEngGetListOfBackupSets = (BuEngGetListOfBackupSetsDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngGetListOfBackupSetsDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngPurgeBackedUpFiles");
                    BuEngPurgeBackedUpFiles = (BuEngPurgeBackedUpFilesDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngPurgeBackedUpFilesDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngGetErrorString");
                    BuEngGetErrorString = (BuEngGetErrorStringDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngGetErrorStringDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngGetBackupListFileCount");
                    BuEngGetBackupListFileCount = (BuEngGetBackupListFileCountDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngGetBackupListFileCountDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "BuEngGetBackupSetStats");
                    BuEngGetBackupSetStats = (BuEngGetBackupSetStatsDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(BuEngGetBackupSetStatsDelegate));
                    // Logs the bound delegate as a load check.
                    Logger.WriteToLog("BuEngGetBackupSetStats is : " + BuEngGetBackupSetStats.ToString());

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "Legacy_IsSubscribed");
                    Legacy_IsSubscribed = (Legacy_IsSubscribedDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(Legacy_IsSubscribedDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "PrepareShadowCopy");
                    PrepareShadowCopy = (PrepareShadowCopyDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(PrepareShadowCopyDelegate));

                    addr = NativeLoadWin32Lib.GetMethodAddress(IBuEngDllHandle, "CleanShadowCopy");
                    CleanShadowCopy = (CleanShadowCopyDelegate)Marshal.GetDelegateForFunctionPointer(addr, typeof(CleanShadowCopyDelegate));
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Static initializer threw while loading methods addresses: ", ex);
                    error = true;
                }
            }

            // Exit code 3 ends the host process, so no WCF call is served with unbound exports.
            if (error)
            {
                Logger.WriteToLog("Failed to initialize IBuEngHost, exiting...");
                System.Environment.Exit(3);
            }
        }
        #endregion

        #region WCF Implementation - Backup specific routines

        /// <summary>
        /// Backs up one rule list. When the OnlyElevateShadowCopy property reads true it hands off
        /// entirely to RunBackup_ElevateShadowCopyOnly. Otherwise it moves rules for files the
        /// service cannot see into a separate retry list, backs up the rest as the service, and
        /// then backs up the retry list while impersonating the UI process's user.
        /// </summary>
        public uint WRunBackup(bool useVSS, bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string iclFile, string path, string workFolder, string tempFolder, int uiProcessId)
        {
            if (OLBUDebugProperties.GetOLBUDebugPropertyBool("OnlyElevateShadowCopy", true))
            {
                return RunBackup_ElevateShadowCopyOnly(useVSS, enableSsl, machineID, passkey, redirectorIP, redirectorPort, backupSetName, iclFile, path, workFolder, tempFolder, uiProcessId);
            }

            bool adjustPriority = false;
            // A lower thread priority, if it is applied, is put back to Normal in the finally
            // below; adjustPriority records whether there is anything to put back.
            if (OLBUDebugProperties.GetOLBUDebugPropertyBool("LowPriorityRunBackup", true))
            {
                try
                {
                    System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                    adjustPriority = true;
                }
                catch(Exception ex)
                {
                    Logger.WriteToLog("Unable to adjust thread priority", ex);
                }
            }

            // Stays 1 when neither engine run happens, for example when no rules remain and
            // nothing needs a retry.
            uint returnValue = 1;
            ResetCancelState();

            // On a platform reported as ARCH_INVALID, the engine is never asked to use a shadow
            // copy.
            if (IBuEngHostDefs.GetNativePlatformType() == PlatformVssType.ARCH_INVALID)
            {
                useVSS = false;
            }

            Logger.WriteToLog("starting backup for fileset: " + backupSetName + " with useVss Value: " + useVSS.ToString());
            try
            {
                // check for rules for which with no write access to the file
                string retryIclPath = Path.Combine(OnlineBackupConstants.WorkingPath, "remote_rules.txt");
                // Deleting the retry list first keeps rules from an earlier run out of this run's
                // retry backup.
                if (File.Exists(retryIclPath))
                {
                    File.Delete(retryIclPath);
                }
                // The rule count comes from the engine, and the loop below reads rules by index up
                // to it.
                uint ruleCount = BuEngGetRuleStat(iclFile);
                uint ruleStatus = 0;
                uint retryRuleCount = 0;

                // The loop walks indices below ruleCount - 1 and stops at the first nonzero status
                // from BuEngGetRule. For example, with ruleCount 4, it reads indices 0, 1 and 2.
                for (int index = 0; index < ruleCount - 1 && ruleStatus == 0; ++index)
                {
                    try
                    {
                        IntPtr tempPtr = IntPtr.Zero;
                        // tempPtr receives an engine-allocated string, which IntPtrToString
                        // converts and frees.
                        ruleStatus = BuEngGetRule(iclFile, index, ref tempPtr);
                        if (ruleStatus == 0)
                        {
                            string rulePath = IntPtrToString<char>(tempPtr);
                            // With the UseFolderDefinitionRules property on, rules containing \*\*
                            // are left in the main list unchecked.
                            if (OLBUDebugProperties.GetOLBUDebugPropertyBool("UseFolderDefinitionRules", true))
                            {
                                if (rulePath.Contains(@"\*\*"))
                                    continue;
                            }

                            if (!string.IsNullOrEmpty(rulePath))
                            {
                                bool fileVisible = false;
                                try
                                {
                                    fileVisible = File.Exists(rulePath); // move the file to remote, if we do not have access to it.
                                }
                                catch (Exception ex)
                                {
                                    Logger.WriteToLog("Error checking for visibility of file: " + rulePath, ex);
                                }

                                // A rule the service cannot see is moved: it is appended to the
                                // retry list as a file rule (type 0) and removed from the main
                                // list.
                                if (!fileVisible)
                                {
                                    WRuleAdd(0, rulePath, retryIclPath); // adding it to retry list, which would be uploaded as this rule is sent to remote
                                    WBuEngRuleRemove(rulePath, iclFile);
                                    ++retryRuleCount;
                                    // Decrementing both makes the loop revisit the same index and
                                    // end one step sooner. For example, with ruleCount 4 and index
                                    // 1 removed, index returns to 1 with ruleCount 3, so the loop
                                    // checks index 1 once more and then stops.
                                    --index;
                                    --ruleCount;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("Error checking for visibility of files in backup set: " + backupSetName, ex);
                    }
                }

                try
                {
                    // The main run needs ruleCount above 1. For example, with 2 rules where rule 0
                    // is moved, ruleCount drops to 1, so only the retry run below takes place.
                    if (ruleCount > 1)
                    {
                        // This call passes true as the engine's SSL flag no matter what the
                        // enableSsl parameter holds.
                        returnValue = RunBackup(useVSS, true, machineID, passkey, redirectorIP, redirectorPort, backupSetName, iclFile, path, workFolder, tempFolder, scanFunc, collectFunc, compareFunc, transferFunc, cancelFunc, failedFileFunc);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("RunBackup threw exception: ", ex);
                }

                // back up remote given the retry rules
                if (retryRuleCount > 0)
                {
                    // The retry list is backed up under the UI process user's identity, so files
                    // readable only by that user can be reached; if impersonation fails the retry
                    // run is skipped.
                    Logger.WriteToLog("Switching user context to back up remote files, for {0} files", retryRuleCount, Logger.OLBULogLevel.INFO);
                    using (var impersonation = new ImpersonationHelper(uiProcessId))
                    {
                        if (impersonation.Impersonating)
                        {
                            try
                            {
                                Logger.WriteToLog("STARTING - RunBackup", Logger.OLBULogLevel.INFO);
                                // The retry run never uses a shadow copy, and its status replaces
                                // the main run's status as the method result.
                                returnValue = RunBackup(false, true, machineID, passkey, redirectorIP, redirectorPort, backupSetName, retryIclPath, path, workFolder, tempFolder, scanFunc, collectFunc, compareFunc, transferFunc, cancelFunc, failedFileFunc);
                                Logger.WriteToLog("COMPLETED - RunBackup", Logger.OLBULogLevel.INFO);
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteToLog("RunBackup threw exception: ", ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("RunBackup threw exception: ", ex);
            }
            finally
            {
                // Restoring the priority runs whether the backup succeeded or threw.
                try
                {
                    if (adjustPriority)
                    {
                        System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Normal;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Unable to readjust thread priority", ex);
                }
            }

            Logger.WriteToLog("RunBackup returned:" + returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// Prepares the shadow copy while still running as the service, then runs the whole backup
        /// while impersonating the UI process's user, and finally releases the shadow copy. Only
        /// the shadow-copy preparation runs under the service identity.
        /// </summary>
        public uint RunBackup_ElevateShadowCopyOnly(bool useVSS, bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string iclFile, string path, string workFolder, string tempFolder, int uiProcessId)
        {
            bool adjustPriority = false;
            if (OLBUDebugProperties.GetOLBUDebugPropertyBool("LowPriorityRunBackup", true))
            {
                try
                {
                    System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                    adjustPriority = true;
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Unable to adjust thread priority", ex);
                }
            }

            // Starts at 0, so a run cancelled before the backup reports the PrepareShadowCopy
            // status, or 0 when no shadow copy was attempted.
            uint returnValue = 0;
            ResetCancelState();

            if (IBuEngHostDefs.GetNativePlatformType() == PlatformVssType.ARCH_INVALID)
            {
                useVSS = false;
            }

            Logger.WriteToLog("starting backup for fileset: " + backupSetName + " with useVss Value: " + useVSS.ToString());
            try
            {
                bool usingShadowCopy = false;
                try
                {
                    // A failed preparation is logged but does not stop the backup; usingShadowCopy
                    // stays false, so no cleanup is attempted.
                    if (useVSS)
                    {
                        Logger.WriteToLog("Preparing shadow copy", Logger.OLBULogLevel.INFO);
                        returnValue = PrepareShadowCopy(iclFile);
                        if (returnValue != 0)
                        {
                            Logger.WriteToLog(String.Format("Error preparing shadow copy: {0}", returnValue), Logger.OLBULogLevel.INFO);
                        }
                        else
                        {
                            usingShadowCopy = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("PrepareShadowCopy threw exception", ex);
                }

                try
                {
                    // A cancel requested during shadow-copy preparation skips the backup; it is
                    // checked again after impersonation starts.
                    if (!IsOperationCancelled())
                    {
                        using (var impersonation = new ImpersonationHelper(uiProcessId))
                        {
                            if (!impersonation.Impersonating)
                            {
                                // Impersonation that does not take effect, including a process
                                // owned by another user, reports 1 and runs no backup.
                                returnValue = 1;
                            }
                            else if (!IsOperationCancelled())
                            {
                                Logger.WriteToLog("STARTING - RunBackup", Logger.OLBULogLevel.INFO);

                                // don't spew credentials at high logging levels, mask off key bits
                                if (Logger.LogLevel >= Logger.OLBULogLevel.TRACE)
                                {
                                    // Only the first two characters of the passkey are logged. For
                                    // example, "abcdef" becomes "ab..."; a null or empty key is
                                    // logged unchanged.
                                    string maskedPassKey = passkey;
                                    if (!String.IsNullOrEmpty(maskedPassKey) && (maskedPassKey.Length > 2))
                                    {
                                        maskedPassKey = maskedPassKey.Substring(0, 2) + "...";
                                    }

                                    Logger.WriteToLog("Params: machineID:{0}; passkey:{1}; redirectorIP:{2}; redirectorPort:{3}; backupSetName:{4}; iclFile:{5}; path:{6}; work:{7}; temp:{8}",
                                                        Logger.OLBULogLevel.TRACE,
                                                        machineID, maskedPassKey, redirectorIP, redirectorPort,
                                                        backupSetName, iclFile, path, workFolder, tempFolder);
                                }

                                // The shadow copy, when one was made, was prepared separately
                                // above, so the engine is told not to set one up itself.
                                returnValue = RunBackup(false, true, machineID, passkey, redirectorIP, redirectorPort, backupSetName, iclFile, path, workFolder, tempFolder, scanFunc, collectFunc, compareFunc, transferFunc, cancelFunc, failedFileFunc);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("RunBackup threw exception: ", ex);
                }
                finally
                {
                    try
                    {
                        // Cleanup runs only after a successful PrepareShadowCopy, and runs whether
                        // the backup succeeded, failed or threw.
                        if(usingShadowCopy)
                        {
                            Logger.WriteToLog("Cleaning shadow copy");
                            uint cleanVssReturnValue = CleanShadowCopy();
                            if(cleanVssReturnValue != 0)
                            {
                                Logger.WriteToLog(String.Format("Error cleaning shadow copy: {0}", cleanVssReturnValue), Logger.OLBULogLevel.INFO);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("CleanShadowCopy threw exception", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("RunBackup_ElevateShadowCopyOnly threw exception", ex);
            }
            finally
            {
                try
                {
                    if (adjustPriority)
                    {
                        System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Normal;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteToLog("Unable to readjust thread priority", ex);
                }
            }

            Logger.WriteToLog("RunBackup_ElevateShadowCopyOnly returned: {0}", returnValue, Logger.OLBULogLevel.INFO);
            return returnValue;
        }

        /// <summary>
        /// Closes whichever of the two handles is nonzero, trying the second even when the first
        /// fails. It returns 1 if either close fails or throws, and 0 otherwise, including when
        /// both handles are zero.
        /// </summary>
        private static uint CloseHandles(IntPtr idpProcess, IntPtr userToken)
        {
            uint returnValue = 0; // SUCCESS
            try
            {
                if (idpProcess != IntPtr.Zero)
                {
                    Logger.WriteToLog("STARTING - CloseHandle(idpProcess)", Logger.OLBULogLevel.INFO);
                    if (!CloseHandle(idpProcess))
                    {
                        Logger.WriteToLog("Error - Unable to close ipd process handle, error: {0}", GetLastError(), Logger.OLBULogLevel.INFO);
                        returnValue = 1; // ERROR
                    }
                    Logger.WriteToLog("COMPLETED - CloseHandle(idpProcess)", Logger.OLBULogLevel.INFO);
                }

                if (userToken != IntPtr.Zero)
                {
                    Logger.WriteToLog("STARTING - CloseHandle(userToken)", Logger.OLBULogLevel.INFO);
                    if (!CloseHandle(userToken))
                    {
                        Logger.WriteToLog("Error - Unable to close userToken handle, error: {0}", GetLastError(), Logger.OLBULogLevel.INFO);
                        returnValue = 1; // ERROR
                    }
                    Logger.WriteToLog("COMPLETED - CloseHandle(userToken)", Logger.OLBULogLevel.INFO);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Error closing handles", ex);
                returnValue = 1; // ERROR
            }

            return returnValue;
        }

        /// <summary>
        /// Runs a restore under the UI process user's identity, so restored files are written as
        /// that user. If impersonation fails, the engine is not called and 1 is returned.
        /// </summary>
        public uint WRunRestore(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, ref string[] restoreFileList, ref int restoreFileListSize, string fileListBufferPath, string locationToRestoreFiles, bool includeDeleted, OverwriteStatus overwriteStatus, int uiProcessId)
        {
            uint returnValue = 1;
            ResetCancelState();

            Logger.WriteToLog("starting restore for backupSet: " + backupSetName);
            Logger.WriteToLog("Switching user context to restore files", Logger.OLBULogLevel.INFO);
            using (var impersonation = new ImpersonationHelper(uiProcessId))
            {
                if (impersonation.Impersonating)
                {
                    try
                    {
                        // The restore list array is passed straight through, so any entries the
                        // engine writes land in the caller's array, and the size comes back
                        // through the ref.
                        returnValue = RunRestore(enableSsl, machineID, passkey, redirectorIP, redirectorPort, backupSetName, path, workFolder, tempFolder, restoreFileList, ref restoreFileListSize, fileListBufferPath, locationToRestoreFiles, includeDeleted, overwriteStatus, scanFunc, transferFunc, cancelFunc, failedFileFunc);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("RunRestore threw exception:", ex);
                    }
                }
            }
            Logger.WriteToLog("RunRestore returned: " + returnValue);
            return returnValue;
        }

        /// <summary>
        /// Wraps one rule into one-element arrays, so the single-rule and multi-rule paths share
        /// the same engine export, called here with count 1.
        /// </summary>
        public uint WRuleAdd(int type, string rulePath, string iclFileName) //type 0 - file 1 - folder rules.
        {
            uint returnValue = 1;
            int[] argTypes = new int[1];
            argTypes[0] = type;
            string[] argPaths = new string[1];
            argPaths[0] = rulePath;
            try
            {
                // WRunBackup calls this to fill the retry list, so no cancel reset happens here,
                // which would clear a cancel request while a backup is running.
                returnValue = RuleAdd(argTypes, argPaths, iclFileName, 1);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("RuleAdd threw exception: ", ex);
            }
            Logger.WriteToLog("RuleAdd returned:" + returnValue, Logger.OLBULogLevel.TRACE);
            return returnValue;
        }


        /// <summary>
        /// Adds count rules in one engine call, with type and rulePath as parallel arrays, and
        /// clears any pending cancel first.
        /// </summary>
        public uint WRulesAdd(int[] type, ref string[] rulePath, string iclFileName, int count) 
        {
            uint returnValue = 1;
            ResetCancelState();
            try
            {
                returnValue = RuleAdd(type, rulePath, iclFileName, count);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("RulesAdd threw exception: ", ex);
            }
            Logger.WriteToLog("RulesAdd returned:" + returnValue, Logger.OLBULogLevel.TRACE);
            return returnValue;
        }


        /// <summary>
        /// Clears every rule from the named rule list and returns the engine status, or 1 if the
        /// call throws.
        /// </summary>
        public uint WBuEngDeleteAllRules(string iclFileName)
        {
            uint returnValue = 1;
            try
            {
                returnValue = BuEngDeleteAllRules(iclFileName);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("BuEngDeleteAllRules threw exception: ", ex);
            }
            Logger.WriteToLog("BuEngDeleteAllRules returned:" + returnValue, Logger.OLBULogLevel.TRACE);
            return returnValue;
        }

        /// <summary>
        /// Removes the rule for one path from the named list; WRunBackup uses it when moving rules
        /// for unreachable files into the retry list.
        /// </summary>
        public uint WBuEngRuleRemove(string filePath, string iclFileName)
        {
            uint returnValue = 1;
            try
            {
                returnValue = BuEngRuleRemove(filePath,iclFileName);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("BuEngRuleRemove threw exception: ", ex);
            }
            Logger.WriteToLog("BuEngRuleRemove returned:" + returnValue, Logger.OLBULogLevel.TRACE);
            return returnValue;
        }

        /// <summary>
        /// Totals the files and bytes the rule list selects, under the UI process user's identity
        /// so user-only folders are counted. The totals keep their incoming values if impersonation
        /// fails.
        /// </summary>
        public uint WBuEngGetIncludedStat(string iclFileName, ref ulong filecount, ref ulong bytecount, int uiProcessId)
        {
            uint returnValue = 1;
            ResetCancelState();
            using (var impersonation = new ImpersonationHelper(uiProcessId))
            {
                if (impersonation.Impersonating)
                {
                    try
                    {
                        returnValue = BuEngGetIncludedStat(iclFileName, ref filecount, ref bytecount, scanFunc);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("BuEngGetIncludedStat threw exception: ", ex);
                    }
                }
            }
            Logger.WriteToLog("BuEngGetIncludedStat returned:" + returnValue, Logger.OLBULogLevel.TRACE);
            return returnValue;
        }

        /// <summary>
        /// Lists the files in a backup set. The numeric arrays must be sized by the caller, for
        /// example from WBuEngGetBackupListFileCount, and are filled in place; the name and path
        /// arrays are built from engine-allocated pointers.
        /// </summary>
        public uint WBuEngGetBackupList(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, ref string[] OutputFileNameArray, ref string[] OutputFilePathArray, ref long[] createTimes, ref ulong[] fileIds, ref byte[] fileIsDeletedFlags, ref long[] fileModTimes, ref ulong[] sizesInBytes, bool includeDeleted, ref int backupCount)
        {
            IntPtr fileNamesPtr = IntPtr.Zero;
            IntPtr filePathsPtr = IntPtr.Zero;
            uint returnValue = 1;
            ResetCancelState();
            try
            {
                returnValue = BuEngGetBackupList(enableSsl, machineID, passkey, redirectorIP, redirectorPort, backupSetName, path, workFolder, tempFolder, ref fileNamesPtr, ref filePathsPtr, createTimes, fileIds, fileIsDeletedFlags, fileModTimes, sizesInBytes, includeDeleted, ref backupCount, cancelFunc);
                // The string arrays are converted only when the engine succeeded and no cancel was
                // requested; otherwise the caller's name and path arrays come back unchanged.
                if (returnValue == 0 && !IsOperationCancelled())
                {
                    OutputFileNameArray = IntPtrToStringArray<char>(backupCount, fileNamesPtr);
                    OutputFilePathArray = IntPtrToStringArray<char>(backupCount, filePathsPtr);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("BuEngGetBackupList threw exception for backup set: " + backupSetName, ex);
            }

            // Only the count and first file name are logged, which keeps large listings out of the
            // log.
            if(OutputFileNameArray != null && OutputFileNameArray.Length > 0)
            {
                Logger.WriteToLog("BuEngGetBackupList returned {0} files for '{1}', code: {2}, first file: {3}", Logger.OLBULogLevel.INFO, backupCount.ToString(), backupSetName, returnValue.ToString(), OutputFileNameArray[0]);
            }
            else
            {
                Logger.WriteToLog("BuEngGetBackupList returned no files for '{0}', code: {1}", backupSetName, returnValue.ToString(), Logger.OLBULogLevel.INFO);
            }

            return returnValue;
        }

        /// <summary>
        /// Restores chosen revisions under the UI process user's identity. The five arrays are
        /// parallel, with restoreFileSize entries, and the engine is not called if impersonation
        /// fails.
        /// </summary>
        public uint WBuEngRestoreEarlierRevision(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, ref string[] restoreFileList, ref string[] restoreFileDirList, ref long[] backupTimes, ref ulong[] backupIDs, ref long[] backupVersions, int restoreFileSize, string locationToRestoreFiles, bool includeDeleted, OverwriteStatus overwriteStatus, int uiProcessId)
        {
            uint returnValue = 1;
            ResetCancelState();
            Logger.WriteToLog("Switching user context to restore files", Logger.OLBULogLevel.INFO);
            using (var impersonation = new ImpersonationHelper(uiProcessId))
            {
                if (impersonation.Impersonating)
                {
                    try
                    {
                        returnValue = BuEngRestoreEarlierRevision(enableSsl, machineID, passkey, redirectorIP, redirectorPort, backupSetName, path, workFolder, tempFolder, restoreFileList, restoreFileDirList, backupTimes, backupIDs, backupVersions, restoreFileSize, locationToRestoreFiles, includeDeleted, overwriteStatus, scanFunc, transferFunc, cancelFunc, failedFileFunc);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("BuEngRestoreEarlierRevision threw exception: ", ex);
                    }
                }
            }
            Logger.WriteToLog("BuEngRestoreEarlierRevision returned:" + returnValue);
            return returnValue;
        }


        /// <summary>
        /// Fills caller-sized arrays with revision details for one file and reports the count
        /// through revisionCount. No impersonation is used here.
        /// </summary>
        public uint WBuEngGetFileRevisionInfo(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, string targetFileName, string targetFilePath, ref long[] createTimes, ref uint[] revNums, ref long[] fileModTimes, ref ulong[] sizesInBytes, bool includeDeleted, ref int revisionCount)
        {
            uint returnValue = 1;
            ResetCancelState();
            try
            {
                returnValue = BuEngGetFileRevisionInfo(enableSsl, machineID, passkey, redirectorIP, redirectorPort, backupSetName, path, workFolder, tempFolder, targetFileName, targetFilePath, createTimes, revNums, fileModTimes, sizesInBytes, includeDeleted, ref revisionCount, cancelFunc);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("BuEngGetFileRevisionInfo threw exception: ", ex);
            }
            Logger.WriteToLog("BuEngGetFileRevisionInfo returned:" + returnValue);
            return returnValue;
        }

        /// <summary>
        /// Lists the names of every backup set. It seeds the engine with a one-slot pointer array
        /// and reads back whatever array and count the engine returns.
        /// </summary>
        public uint WBuEngGetListOfBackupSets(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string path, string workFolder, string tempFolder, ref string[] backupSetNames, ref int backupSetCount)
        {
            Int32 backupSetNameCount = 1;
            uint returnValue = 1;
            ResetCancelState();
            // StringArrayToIntPtr turns the one null entry into a CoTaskMem block holding a single
            // zero pointer.
            IntPtr tempRootPtr = StringArrayToIntPtr<char>(new String[backupSetNameCount]);
            try
            {
                returnValue = BuEngGetListOfBackupSets(enableSsl, machineID, passkey, redirectorIP, redirectorPort, path, workFolder, tempFolder, ref tempRootPtr, ref backupSetNameCount); 

                // On success with a positive count and a nonzero pointer, the names are read and
                // their memory freed; any other result sets backupSetNames to null. If the call
                // throws, the caller's array is left as it was.
                if (backupSetNameCount > 0 && returnValue == 0 && tempRootPtr != IntPtr.Zero)
                {
                    // Copies the converted names element by element into the array that is handed
                    // back to the caller.
                    string[] OutputBackupsetNameArray = new String[backupSetNameCount];
                    string[] sbackupSetNames = IntPtrToStringArray<char>(backupSetNameCount, tempRootPtr);
                    Int32 j = 0;
                    foreach (string item in sbackupSetNames)
                    {
                        OutputBackupsetNameArray[j] = item;
                        j++;
                    }
                    backupSetNames = OutputBackupsetNameArray;
                }
                else
                    backupSetNames = null;
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("BuEngGetListOfBackupSets threw exception:", ex);
            }
            Logger.WriteToLog("BuEngGetListOfBackupSets returned:" + returnValue);
            return returnValue;
        }

        /// <summary>
        /// Removes the backed-up files whose IDs are in the first numFileIds entries of fileIDs.
        /// </summary>
        public uint WBuEngPurgeBackedUpFiles(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, ulong[] fileIDs, int numFileIds)
        {
            uint returnValue = 1;
            ResetCancelState();
            try
            {
                returnValue = BuEngPurgeBackedUpFiles(enableSsl, machineID, passkey, redirectorIP, redirectorPort, backupSetName, path, workFolder, tempFolder, fileIDs, numFileIds, cancelFunc);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("BuEngPurgeAllBackedUpFiles threw exception:", ex);
            }
            Logger.WriteToLog("BuEngPurgeAllBackedUpFiles returned:" + returnValue);
            return returnValue;
        }

        /// <summary>
        /// Fills the caller's buffer with the engine's text for an error code; errorString is
        /// expected to hold at least cchString characters.
        /// </summary>
        public void WBuEngGetErrorString(UInt32 code, StringBuilder errorString, uint cchString, ref uint amt)
        {
            try
            {
                BuEngGetErrorString(code, errorString, cchString, ref amt);
            }
            catch (Exception ex)
            {
                // The code is logged as eight hex digits, so 0x1F appears as 0x0000001F.
                Logger.WriteToLog("BuEngGetErrorString threw exception for error: 0x" + code.ToString("X").PadLeft(8, '0') + ", ", ex);
            }

            if(errorString != null && errorString.Length > 0)
            {
                Logger.WriteToLog("BuEngGetErrorString returned: (0x{0}), {1}",code.ToString("X").PadLeft(8,'0'), errorString.ToString(),Logger.OLBULogLevel.INFO);
            }
            else
            {
                Logger.WriteToLog("BuEngGetErrorString returned no string for error: 0x{0}", code.ToString("X").PadLeft(8, '0'), Logger.OLBULogLevel.INFO);
            }
        }

        /// <summary>
        /// Reports how many files a backup set lists, which callers can use to size the arrays for
        /// WBuEngGetBackupList.
        /// </summary>
        public uint WBuEngGetBackupListFileCount(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, bool includeDeleted, ref int backupFileCount)
        {
            uint returnValue = 1;
            ResetCancelState();
            try
            {
                returnValue = BuEngGetBackupListFileCount(enableSsl, machineID, passkey, redirectorIP, redirectorPort, backupSetName, path, workFolder, tempFolder, includeDeleted, ref backupFileCount, cancelFunc);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("BuEngGetBackupListFileCount threw exception:", ex);
            }

            Logger.WriteToLog("BuEngGetBackupListFileCount returned {0} files for '{1}', code: {2}", Logger.OLBULogLevel.INFO, backupFileCount.ToString(), backupSetName, returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// Reports the file count and total byte size of a backup set through the refs; the log
        /// line shows whatever values the refs hold afterwards.
        /// </summary>
        public uint WBuEngGetBackupSetStats(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, bool includeDeleted, ref int backupFileCount, ref UInt64 backupSetBytes)
        {
            uint returnValue = 1;
            ResetCancelState();
            try
            {
                returnValue = BuEngGetBackupSetStats(enableSsl, machineID, passkey, redirectorIP, redirectorPort, backupSetName, path, workFolder, tempFolder, includeDeleted, ref backupFileCount, ref backupSetBytes);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("BuEngGetBackupSetStats threw exception:", ex);
            }

            Logger.WriteToLog("BuEngGetBackupSetStats returned {0} files and {1} Bytes for '{2}', code: {3}", Logger.OLBULogLevel.INFO, backupFileCount.ToString(), backupSetBytes.ToString(), backupSetName, returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// Returns the engine's subscription status, or 1 if the call throws.
        /// </summary>
        public uint WLegacy_IsSubscribed()
        {
            uint returnValue = 1;
            try
            {
                returnValue = Legacy_IsSubscribed();
                Logger.WriteToLog("Legacy_IsSubscribed returned: " + returnValue);
            }
            catch(Exception ex)
            {
                Logger.WriteToLog("Legacy_IsSubscribed threw exception:", ex);
            }
            return returnValue;
        }

        #endregion
        #region Conversion methods

        /// <summary>
        /// Reads size string pointers from an engine-returned array, converting and freeing each
        /// string and then the array itself, so the engine must allocate all of them with
        /// CoTaskMem. It returns null, and frees nothing, when size is 0 or less or the root is
        /// zero.
        /// </summary>
        private static string[] IntPtrToStringArray<GenChar>(int size, IntPtr rRoot) where GenChar : struct
        {
            string[] returnVal = null;
            if (size > 0 && rRoot != IntPtr.Zero)
            {
                IntPtr[] hGlobals = new IntPtr[size];
                // Copies the pointer slots into a managed array before any of them is freed.
                Marshal.Copy(rRoot, hGlobals, 0, size);
                returnVal = new string[size];
                for (int i = 0; i < size; i++)
                {
                    returnVal[i] = IntPtrToString<GenChar>(hGlobals[i]);
                }
                //free the returned array
                Marshal.FreeCoTaskMem(rRoot);
            }
            return returnVal;
        }

        /// <summary>
        /// Converts one native string as UTF-16 when GenChar is char and as ANSI otherwise, then
        /// frees it with FreeCoTaskMem. A zero pointer gives an empty string and nothing is freed.
        /// </summary>
        private static string IntPtrToString<GenChar>(IntPtr strPtr)
        {
            string ret=String.Empty;
            if(strPtr != IntPtr.Zero)
            {
                if(typeof(GenChar)==typeof(char))
                {
                     ret = Marshal.PtrToStringUni(strPtr);
                }
                else
                {
                     ret = Marshal.PtrToStringAnsi(strPtr);
                }
                // Ownership passes to this method, so the pointer must not be used after this
                // call.
                Marshal.FreeCoTaskMem(strPtr);
             }
            return ret;
        }

        /// <summary>
        /// Builds a CoTaskMem block of string pointers, one slot per input string. Null inputs, and
        /// any GenChar other than char or byte, leave a zero slot, since the pointer array starts
        /// zeroed. The caller owns the block and every string it points to.
        /// </summary>
        private static IntPtr StringArrayToIntPtr<GenChar>(string[] InputStrArray) where GenChar : struct
        {
            Int32 NumStrings = InputStrArray.Length;
            IntPtr[] Hglobals = new IntPtr[NumStrings];

            // The size is pointer size times count; for one string in a 64-bit process that is 8
            // bytes.
            IntPtr ret = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(IntPtr)) * NumStrings);
            Console.WriteLine("input strings in managed code:");
            for (int i = 0; i < NumStrings; i++)
            {
                Console.Write(" {0}", InputStrArray[i]);
                IntPtr hGlobal;
                if (InputStrArray[i] == null)
                {
                    // .NET gives IntPtr.Zero for a null string; Mono's StringToCoTaskMem throws.
                    Hglobals[i] = IntPtr.Zero;
                }
                else if (typeof(GenChar) == typeof(char))
                {
                    hGlobal = Marshal.StringToCoTaskMemUni(InputStrArray[i]);
                    Hglobals[i] = hGlobal;
                }
                else if (typeof(GenChar) == typeof(byte))
                {
                    hGlobal = Marshal.StringToCoTaskMemAnsi(InputStrArray[i]);
                    Hglobals[i] = hGlobal;
                }
            }
            // Writes the collected pointers into the native block in input order.
            Marshal.Copy(Hglobals, 0, ret, NumStrings);
            return ret;
        }

        #endregion

        #region Impersonation Helpers 
        /// <summary>
        /// Impersonates the user who owns a given process for the duration of a using block.
        /// Dispose undoes the impersonation and closes the process and token handles, whether or
        /// not impersonation actually took effect.
        /// </summary>
        private class ImpersonationHelper : IDisposable
        {
            private WindowsImpersonationContext m_impersonation = null;

            /// <summary>
            /// Callers check this before calling the engine; it is true only after
            /// WindowsIdentity.Impersonate has succeeded.
            /// </summary>
            public bool Impersonating
            {
                get {return m_impersonation != null;}
            }

            private IntPtr m_ourUserToken = IntPtr.Zero;
            private IntPtr m_idpProcess = IntPtr.Zero;

            public ImpersonationHelper()
            {
                // no impersonation
            }

            /// <summary>
            /// A process ID of 0 means no impersonation, so Impersonating stays false and callers
            /// skip their engine work.
            /// </summary>
            public ImpersonationHelper(int uiProcessId)
            {
                if (uiProcessId != 0)
                {
                    Impersonate(uiProcessId);
                }
            }

            /// <summary>
            /// UndoImpersonation copes with both states, so Dispose is harmless whether or not
            /// impersonation happened.
            /// </summary>
            public void Dispose()
            {
                UndoImpersonation();
            }

            /// <summary>
            /// Does nothing when already impersonating. Otherwise it opens the process and its
            /// token, checks that the token's user matches the caller, and only then impersonates.
            /// Errors are logged and leave Impersonating false.
            /// </summary>
            public void Impersonate(int uiProcessId)
            {
                if (m_impersonation == null)
                {
                    try
                    {
                        Logger.WriteToLog("STARTING - OpenProcess: {0}", uiProcessId, Logger.OLBULogLevel.INFO);
                        m_idpProcess = OpenProcess(ProcessAccess.AllAccess, false, uiProcessId);
                        Logger.WriteToLog("COMPLETED - OpenProcess", Logger.OLBULogLevel.INFO);

                        if (m_idpProcess != IntPtr.Zero)
                        {
                            Logger.WriteToLog("STARTING - OpenProcessToken: {0}", m_idpProcess, Logger.OLBULogLevel.INFO);
                            if (OpenProcessToken(m_idpProcess, TokenAccessLevels.AllAccess, ref m_ourUserToken))
                            {
                                Logger.WriteToLog("COMPLETED - OpenProcessToken", Logger.OLBULogLevel.TRACE);

                                // only a process of the user who called the service is acted as
                                using (WindowsIdentity processUser = new WindowsIdentity(m_ourUserToken))
                                {
                                    // A process owned by another user is refused. The handles
                                    // already opened stay in the fields and are closed on Dispose.
                                    if (processUser.Name != Thread.CurrentPrincipal.Identity.Name)
                                    {
                                        Logger.WriteToLog("Error - process {0} does not belong to the caller", uiProcessId, Logger.OLBULogLevel.INFO);
                                        return;
                                    }
                                }

                                Logger.WriteToLog("STARTING - WindowsIdentity.Impersonate: {0}", m_ourUserToken, Logger.OLBULogLevel.INFO);
                                // Pending log writes are flushed before the identity changes, and
                                // the logger then moves to the user's log file, because file
                                // access after the switch runs as the impersonated user.
                                Logger.FlushPendingWrites();
                                m_impersonation = WindowsIdentity.Impersonate(m_ourUserToken);
                                Logger.SwitchToLocalUserLogFile();
                                Logger.WriteToLog("COMPLETED - WindowsIdentity.Impersonate", Logger.OLBULogLevel.INFO);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("Error switching user context, unable to back up some remote files: ", ex);
                    }
                }
            }

            /// <summary>
            /// Reverts to the service identity if impersonating and moves the logger back to the
            /// system log, then always closes both handles and zeroes them. Zeroing makes a second
            /// call close nothing.
            /// </summary>
            public void UndoImpersonation()
            {
                if (m_impersonation != null)
                {
                    try
                    {
                        string userName = string.Empty;
                        string userDomain = string.Empty;
                        try
                        {
                            // The user and domain are read while still impersonating, so the final
                            // log line names the impersonated account.
                            userName = Environment.UserName; 
                            userDomain = Environment.UserDomainName; 
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteToLog("Error getting user/domain", ex.ToString(), Logger.OLBULogLevel.INFO);
                        }

                        Logger.WriteToLog("STARTING - impersonation.Undo", Logger.OLBULogLevel.INFO);
                        //This is done to close the handles to temp log file which user opens 
                        Logger.FlushPendingWrites();
                        // m_impersonation is cleared right after Undo, so Impersonating reads
                        // false and a repeated call skips the undo.
                        m_impersonation.Undo();
                        m_impersonation = null;

                        Logger.SwitchToSystemUserLogFile();
                         Logger.WriteToLog("COMPLETED - impersonation.Undo", Logger.OLBULogLevel.INFO);

                        Logger.WriteToLog("Impersonated User: {0}:{1}", userName, userDomain, Logger.OLBULogLevel.INFO);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteToLog("Error switching user context back to SYSTEM", ex);
                    }
                }

                CloseHandles(m_idpProcess, m_ourUserToken);
                m_idpProcess = IntPtr.Zero;
                m_ourUserToken = IntPtr.Zero;
            }
        }
        #endregion

        #region WCF  Implementation - Other specific routines

        /// <summary>
        /// Only sets the shared flag; the running engine notices it on its next cancel poll, and
        /// IsOperationCancelled sees it as well.
        /// </summary>
        public void WCancelBackupRestore()
        {
            m_cancelBackupOrRestore = true;
            Logger.WriteToLog("User intends to cancel the operation");
        }

        /// <summary>
        /// Clears both flags at the start of an operation; this also discards a cancel that was
        /// requested before the operation began.
        /// </summary>
        private void ResetCancelState()
        {
            Logger.WriteToLog("Resetting cancel state", Logger.OLBULogLevel.TRACE);
            m_alvovioInformedOfCancel = false;
            m_cancelBackupOrRestore = false;
        }

        /// <summary>
        /// Reports the raw request flag, so it stays true after the engine has been told of the
        /// cancel, until the next reset.
        /// </summary>
        private bool IsOperationCancelled()
        {
            if (m_cancelBackupOrRestore)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers the shell file association for the extension if none exists yet. It returns
        /// AlreadyRegistered when the association is present, Registered after adding it, and Error
        /// if anything throws.
        /// </summary>
        public RegisterExtensionResponse WRegisterIDPFileExtension()
        {
            RegisterExtensionResponse returnValue = RegisterExtensionResponse.AlreadyRegistered;

            try
            {
                IBuEngHost.FileAssociation.AssociationManager manager = new IBuEngHost.FileAssociation.AssociationManager();
                if (!manager.CheckAssociation(kIDPProgId, kIDPExtension))
                {
                    Logger.WriteToLog("Adding file extension for IDP", Logger.OLBULogLevel.INFO);

                    // Builds the open command as the quoted program path followed by the /HTF
                    // argument carrying the shell's %1 file placeholder.
                    String command = String.Format(kIDPCmdFormat, Program.ProgramFilesx86(), kIDPSubPath, kIDPExeName);

                    manager.Associate(kIDPProgId,              // ProgID
                                    kIDPProgDesc,               // description of the file type
                                    IBuEngHost.FileAssociation.EditFlags.OpenIsSafe | IBuEngHost.FileAssociation.EditFlags.NoRecentDocuments,
                                    command,
                                    kIDPExtension,              // extension
                                    IBuEngHost.FileAssociation.PerceivedTypes.None,
                                    "text/plain"                // MIME type
                                    );
                    // Reached only after Associate returns without throwing.
                    returnValue = RegisterExtensionResponse.Registered;
                }
            }
            catch (Exception ex)
            {
                returnValue = RegisterExtensionResponse.Error;
                Logger.WriteToLog("Error registering file extension", ex);
            }

            return returnValue;
        }

        #endregion
    }
}
