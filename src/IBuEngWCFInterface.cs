/*
 * Declares the duplex WCF contract between a client and the backup host. The client calls
 * IBuEngWCFInterface operations and, through the CallbackContract, receives IBuEngCallbacks
 * reports while an operation runs. Most operations return a uint code that the tests treat as
 * success when it is 0, and WBuEngGetErrorString turns such a code into text. List operations use
 * ref arrays and counts that the caller sizes, and the enums carry choices and results across the
 * contract.
 */
using System;
using System.Text;
using System.ServiceModel;

namespace IBuEngHost
{
    /// <summary>
    /// What a restore does with a file that already exists at the restore location.
    /// </summary>
    public enum OverwriteStatus
    {
        DoNotOverwrite = 0,
        Overwrite = 1
    }

    public enum RegisterExtensionResponse
    {
        AlreadyRegistered,
        Registered,
        Error
    }

    /// <summary>
    /// GetNativePlatformType gives ARCH_INVALID for any architecture string other than x86 and
    /// AMD64, including an unset one.
    /// </summary>
    public enum PlatformVssType
    {
        ARCH_INVALID,
        ARCH_X86,
        ARCH_AMD64
    }

    /// <summary>
    /// Progress and error reports sent back to the client during an operation.
    /// </summary>
    public interface IBuEngCallbacks
    {
        /// <summary>
        /// A client that opens the service must implement these methods, since the service contract
        /// names this interface as its callback contract.
        /// </summary>
        [OperationContract]
        void backupEngine_OnScan(int reason, string directory, string file, ulong byteCount, long deltaByteCount);

        [OperationContract]
        void backupEngine_OnCollect(string file, ulong fileBytesToDo, ulong fileBytesCompleted);

        [OperationContract]
        void backupEngine_OnCompare(string file, ulong fileBytesToDo, ulong fileBytesCompleted);

        [OperationContract]
        void backupEngine_OnTransfer(int phase, ulong bytesToTransfer, ulong bytesCompleted);

        [OperationContract]
        void backupEngine_OnFailedFile(string pathname, UInt32 errcode);

        [OperationContract]
        void backupEngine_OnException(string errmsg, string exname, string idpmethod);
    }

    /// <summary>
    /// The service that the host offers on its named pipe.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IBuEngCallbacks))]
    public interface IBuEngWCFInterface
    {
        /// <summary>
        /// uiProcessId picks the user a backup acts for; in the tests, an id whose process cannot
        /// be opened makes the call return 1 without backing anything up.
        /// </summary>
        [OperationContract]
        uint WRunBackup(bool useVSS, bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string iclFile, string path, string workFolder, string tempFolder, int uiProcessId);

        /// <summary>
        /// In the tests, an empty locationToRestoreFiles restores files to their original paths,
        /// and overwriteStatus decides whether an existing file there is replaced.
        /// </summary>
        [OperationContract]
        uint WRunRestore(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, ref string[] restoreFileList, ref int restoreFileListSize, string fileListBufferPath, string locationToRestoreFiles, bool includeDeleted, OverwriteStatus overwriteStatus, int uiProcessId);

        [OperationContract]
        uint WRuleAdd(int type, string rulePath, string iclFileName);

        /// <summary>
        /// type[i] goes with rulePath[i] for i below count; the tests pass 0 with a file path and 1
        /// with a folder or folder pattern.
        /// </summary>
        [OperationContract]
        uint WRulesAdd(int[] type, ref string[] rulePath, string iclFileName, int count);

        [OperationContract]
        uint WBuEngDeleteAllRules(string iclFileName);

        [OperationContract]
        uint WBuEngRuleRemove(string filePath, string iclFileName);

        /// <summary>
        /// Counts each file matched by the rules once, even when several rules cover it.
        /// </summary>
        [OperationContract]
        uint WBuEngGetIncludedStat(string iclFileName, ref ulong filecount, ref ulong bytecount, int uiProcessId);

        /// <summary>
        /// The caller allocates the time, id, flag and size arrays with backupCount entries. When
        /// they are too short, the call fails and sets backupCount to the number needed;
        /// WBuEngGetBackupListFileCount gives that number in advance.
        /// </summary>
        [OperationContract]
        uint WBuEngGetBackupList(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, ref string[] OutputFileNameArray, ref string[] OutputFilePathArray, ref long[] createTimes, ref ulong[] fileIds, ref byte[] fileIsDeletedFlags, ref long[] fileModTimes, ref ulong[] sizesInBytes, bool includeDeleted, ref int backupCount);

        [OperationContract]
        uint WBuEngRestoreEarlierRevision(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, ref string[] restoreFileList, ref string[] restoreFileDirList, ref long[] backupTimes, ref ulong[] backupIDs, ref long[] backupVersions, int restoreFileSize, string locationToRestoreFiles, bool includeDeleted, OverwriteStatus overwriteStatus, int uiProcessId);

        /// <summary>
        /// revisionCount goes in as the capacity of the four arrays and comes back as the number of
        /// revisions; a deleted file has revisions here only when includeDeleted is true.
        /// </summary>
        [OperationContract]
        uint WBuEngGetFileRevisionInfo(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, string targetFileName, string targetFilePath, ref long[] createTimes, ref uint[] revNums, ref long[] fileModTimes, ref ulong[] sizesInBytes, bool includeDeleted, ref int revisionCount);

        [OperationContract]
        uint WBuEngGetListOfBackupSets(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string path, string workFolder, string tempFolder, ref string[] backupSetNames, ref int backupSetCount);

        [OperationContract]
        uint WBuEngPurgeBackedUpFiles(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, ulong[] fileIDs, int numFileIds);

        /// <summary>
        /// amt comes back as the length of the text put in errorString.
        /// </summary>
        [OperationContract]
        void WBuEngGetErrorString(UInt32 code, StringBuilder errorString, uint cchString, ref uint amt);

        [OperationContract]
        uint WBuEngGetBackupListFileCount(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, bool includeDeleted, ref int backupFileCount);

        [OperationContract]
        uint WBuEngGetBackupSetStats(bool enableSsl, string machineID, string passkey, string redirectorIP, int redirectorPort, string backupSetName, string path, string workFolder, string tempFolder, bool includeDeleted, ref int backupFileCount, ref UInt64 backupSetBytes);

        [OperationContract]
        uint WLegacy_IsSubscribed();

        /// <summary>
        /// A backup stopped this way returns the code for a cancelled operation; the next backup of
        /// the set then runs in full.
        /// </summary>
        [OperationContract]
        void WCancelBackupRestore();

        [OperationContract]
        RegisterExtensionResponse WRegisterIDPFileExtension();
    }
}
