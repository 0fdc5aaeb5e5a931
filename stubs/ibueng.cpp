/*
 * Stand-in for the native backup engine (IBuEng.dll) and its backup server, for running the host
 * on Linux. It exports the functions that AlvovioBackup binds, with the signatures of its
 * delegates (cdecl, UTF-16 strings, 4-byte BOOLs, memory handed back for Marshal.FreeCoTaskMem
 * from malloc). The server's storage is a local folder, path/machineID/backupSetName, holding
 * index.txt (one line a revision) and data/ (a copy of each revision); no network is used.
 * Shadow copies are not made: PrepareShadowCopy and CleanShadowCopy only answer success. The
 * subscription check always answers 0, not subscribed.
 */
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <algorithm>
#include <filesystem>
#include <fstream>
#include <map>
#include <string>
#include <vector>
#include <sys/stat.h>
#include <time.h>

namespace fs = std::filesystem;

typedef int32_t BOOL;
typedef char16_t WCHAR;
typedef uint32_t (*ScanFunc)(int32_t reason, const WCHAR *directory, const WCHAR *file, uint64_t byteCount, int64_t deltaByteCount);
typedef uint32_t (*ProgressFunc)(const WCHAR *file, uint64_t fileBytesToDo, uint64_t fileBytesCompleted);
typedef uint32_t (*TransferFunc)(int32_t phase, uint64_t bytesToTransfer, uint64_t bytesCompleted);
typedef uint32_t (*CancelFunc)();
typedef uint32_t (*FailedFileFunc)(const WCHAR *pathname, uint32_t errcode);

enum : uint32_t
{
    kSuccess = 0,
    kErrRuleNotFound = 0x80040201,
    kErrBufferTooSmall = 0x80040202,
    kErrCancelled = 0x80040203,
    kErrNotFound = 0x80040204,
    kErrIO = 0x80040205,
    kErrFileExists = 0x80040206
};

struct Rule
{
    int type;    // 0 a file, 1 a folder
    std::string path;
};

struct Revision
{
    uint64_t id;
    uint32_t rev;
    int64_t backupTime;
    int64_t modTime;
    uint64_t size;
    int deleted;
    std::string path;
};

static std::string toUtf8(const WCHAR *text)
{
    std::string out;
    for (; text && *text; ++text)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        }
        if (c < 0x80) out += (char)c;
        else if (c < 0x800) { out += (char)(0xC0 | c >> 6); out += (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out += (char)(0xE0 | c >> 12); out += (char)(0x80 | (c >> 6 & 0x3F)); out += (char)(0x80 | (c & 0x3F)); }
        else { out += (char)(0xF0 | c >> 18); out += (char)(0x80 | (c >> 12 & 0x3F)); out += (char)(0x80 | (c >> 6 & 0x3F)); out += (char)(0x80 | (c & 0x3F)); }
    }
    return out;
}

static std::u16string toUtf16(const std::string &text)
{
    std::u16string out;
    for (size_t i = 0; i < text.size();)
    {
        uint32_t c = (unsigned char)text[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? (0x3F >> more) : 0x7F;
        for (; more > 0 && i < text.size(); --more)
        {
            c = (c << 6) | ((unsigned char)text[i++] & 0x3F);
        }
        if (c >= 0x10000)
        {
            out += (char16_t)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        out += (char16_t)c;
    }
    return out;
}

// A malloc'd UTF-16 copy, for the caller to free with Marshal.FreeCoTaskMem.
static WCHAR *allocString(const std::string &text)
{
    std::u16string wide = toUtf16(text);
    WCHAR *copy = (WCHAR *)malloc((wide.size() + 1) * sizeof(WCHAR));
    memcpy(copy, wide.c_str(), (wide.size() + 1) * sizeof(WCHAR));
    return copy;
}

static WCHAR **allocStringArray(const std::vector<std::string> &texts)
{
    if (texts.empty())
    {
        return nullptr;
    }
    WCHAR **array = (WCHAR **)malloc(texts.size() * sizeof(WCHAR *));
    for (size_t i = 0; i < texts.size(); ++i)
    {
        array[i] = allocString(texts[i]);
    }
    return array;
}

// Backslashes are separators, as on Windows.
static std::string localPath(const std::string &path)
{
    std::string out = path;
    std::replace(out.begin(), out.end(), '\\', '/');
    return out;
}

static std::string localPath(const WCHAR *path)
{
    return localPath(toUtf8(path));
}

static int64_t toFileTime(const struct timespec &ts)
{
    return (int64_t)ts.tv_sec * 10000000LL + ts.tv_nsec / 100 + 116444736000000000LL;
}

static std::vector<Rule> readRules(const WCHAR *iclFileName)
{
    std::vector<Rule> rules;
    std::ifstream in(localPath(iclFileName));
    std::string line;
    while (std::getline(in, line))
    {
        size_t tab = line.find('\t');
        if (tab != std::string::npos)
        {
            rules.push_back(Rule{ atoi(line.substr(0, tab).c_str()), line.substr(tab + 1) });
        }
    }
    return rules;
}

static uint32_t writeRules(const WCHAR *iclFileName, const std::vector<Rule> &rules, bool append)
{
    std::ofstream out(localPath(iclFileName), append ? std::ios::app : std::ios::trunc);
    for (const Rule &rule : rules)
    {
        out << rule.type << '\t' << rule.path << '\n';
    }
    return out ? kSuccess : kErrIO;
}

// The files that the rules take in: a file rule names one file; a folder rule takes in the files
// of that folder, and of all its subfolders when its path ends in \*\*.
static std::vector<std::string> includedFiles(const WCHAR *iclFileName)
{
    std::vector<std::string> files;
    for (const Rule &rule : readRules(iclFileName))
    {
        std::string path = localPath(rule.path);
        if (rule.type == 0)
        {
            files.push_back(path);
            continue;
        }
        bool recursive = path.size() >= 4 && path.compare(path.size() - 4, 4, "/*/*") == 0;
        if (recursive)
        {
            path.resize(path.size() - 4);
        }
        std::error_code ec;
        if (recursive)
        {
            for (fs::recursive_directory_iterator it(path, ec), end; !ec && it != end; it.increment(ec))
            {
                if (it->is_regular_file()) files.push_back(it->path().string());
            }
        }
        else
        {
            for (fs::directory_iterator it(path, ec), end; !ec && it != end; it.increment(ec))
            {
                if (it->is_regular_file()) files.push_back(it->path().string());
            }
        }
    }
    std::sort(files.begin(), files.end());
    files.erase(std::unique(files.begin(), files.end()), files.end());
    return files;
}

static std::string storeFolder(const WCHAR *path, const WCHAR *machineID, const WCHAR *backupSetName)
{
    return localPath(path) + "/" + toUtf8(machineID) + "/" + toUtf8(backupSetName);
}

static std::string dataFile(const std::string &store, const Revision &r)
{
    return store + "/data/" + std::to_string(r.id) + "_" + std::to_string(r.rev);
}

static std::vector<Revision> readIndex(const std::string &store)
{
    std::vector<Revision> revisions;
    FILE *in = fopen((store + "/index.txt").c_str(), "r");
    if (in == nullptr)
    {
        return revisions;
    }
    Revision r;
    char path[4096];
    while (fscanf(in, "%lu\t%u\t%ld\t%ld\t%lu\t%d\t%4095[^\n]\n", &r.id, &r.rev, &r.backupTime, &r.modTime, &r.size, &r.deleted, path) == 7)
    {
        r.path = path;
        revisions.push_back(r);
    }
    fclose(in);
    return revisions;
}

static void writeIndex(const std::string &store, const std::vector<Revision> &revisions, const char *mode)
{
    FILE *out = fopen((store + "/index.txt").c_str(), mode);
    if (out != nullptr)
    {
        for (const Revision &r : revisions)
        {
            fprintf(out, "%lu\t%u\t%ld\t%ld\t%lu\t%d\t%s\n", r.id, r.rev, r.backupTime, r.modTime, r.size, r.deleted, r.path.c_str());
        }
        fclose(out);
    }
}

// The latest revision of each file, deleted files only when includeDeleted, in id order.
static std::vector<Revision> latestRevisions(const std::vector<Revision> &revisions, bool includeDeleted)
{
    std::map<uint64_t, Revision> latest;
    for (const Revision &r : revisions)
    {
        if (latest.count(r.id) == 0 || latest[r.id].rev < r.rev) latest[r.id] = r;
    }
    std::vector<Revision> out;
    for (auto &entry : latest)
    {
        if (includeDeleted || !entry.second.deleted) out.push_back(entry.second);
    }
    return out;
}

// The stored revision of path that was current at backupTime; none when the file was deleted by
// then, unless includeDeleted.
static const Revision *revisionAt(const std::vector<Revision> &revisions, const std::string &path, int64_t backupTime, bool includeDeleted)
{
    const Revision *current = nullptr;
    const Revision *stored = nullptr;
    for (const Revision &r : revisions)
    {
        if (r.path != path || r.backupTime > backupTime) continue;
        if (current == nullptr || r.rev > current->rev) current = &r;
        if (!r.deleted && (stored == nullptr || r.rev > stored->rev)) stored = &r;
    }
    return (current != nullptr && current->deleted && !includeDeleted) ? nullptr : stored;
}

static uint32_t restoreFiles(const std::string &store, const std::vector<std::string> &paths, const std::vector<int64_t> &backupTimes, const WCHAR *locationToRestoreFiles, BOOL includeDeleted, int32_t overwriteStatus, ScanFunc scanfunc, TransferFunc transferfunc, CancelFunc cancelfunc, FailedFileFunc failedfilefunc)
{
    std::vector<Revision> revisions = readIndex(store);
    std::string location = localPath(locationToRestoreFiles);
    uint32_t result = kSuccess;
    for (size_t i = 0; i < paths.size(); ++i)
    {
        if (cancelfunc && cancelfunc() == 1) return kErrCancelled;
        const Revision *r = revisionAt(revisions, paths[i], backupTimes[i], includeDeleted);
        if (r == nullptr)
        {
            if (failedfilefunc) failedfilefunc(toUtf16(paths[i]).c_str(), kErrNotFound);
            result = kErrNotFound;
            continue;
        }
        fs::path target = location.empty() ? fs::path(r->path) : fs::path(location) / fs::path(r->path).filename();
        if (scanfunc) scanfunc(0, toUtf16(target.parent_path().string()).c_str(), toUtf16(target.filename().string()).c_str(), r->size, 0);
        std::error_code ec;
        if (fs::exists(target, ec) && overwriteStatus == 0)
        {
            result = kErrFileExists;
            continue;
        }
        fs::create_directories(target.parent_path(), ec);
        if (!fs::copy_file(dataFile(store, *r), target, fs::copy_options::overwrite_existing, ec))
        {
            if (failedfilefunc) failedfilefunc(toUtf16(target.string()).c_str(), kErrIO);
            result = kErrIO;
            continue;
        }
        if (transferfunc) transferfunc(0, r->size, r->size);
    }
    return result;
}

extern "C" {

uint32_t RuleAdd(int32_t *type, WCHAR **rulePath, const WCHAR *iclFileName, int32_t count)
{
    std::vector<Rule> rules;
    for (int32_t i = 0; i < count; ++i)
    {
        rules.push_back(Rule{ type[i], toUtf8(rulePath[i]) });
    }
    return writeRules(iclFileName, rules, true);
}

uint32_t BuEngDeleteAllRules(const WCHAR *iclFileName)
{
    return writeRules(iclFileName, std::vector<Rule>(), false);
}

uint32_t BuEngRuleRemove(const WCHAR *filePath, const WCHAR *iclFileName)
{
    std::vector<Rule> rules = readRules(iclFileName);
    std::string path = toUtf8(filePath);
    for (size_t i = 0; i < rules.size(); ++i)
    {
        if (rules[i].path == path)
        {
            rules.erase(rules.begin() + i);
            return writeRules(iclFileName, rules, false);
        }
    }
    return kErrRuleNotFound;
}

// The number of rules plus one, for the list's closing entry.
uint32_t BuEngGetRuleStat(const WCHAR *iclFileName)
{
    return (uint32_t)readRules(iclFileName).size() + 1;
}

uint32_t BuEngGetRule(const WCHAR *iclFileName, int32_t ruleIndex, WCHAR **filename)
{
    std::vector<Rule> rules = readRules(iclFileName);
    if (ruleIndex < 0 || (size_t)ruleIndex >= rules.size())
    {
        return kErrRuleNotFound;
    }
    *filename = allocString(rules[ruleIndex].path);
    return kSuccess;
}

uint32_t BuEngGetIncludedStat(const WCHAR *iclFileName, uint64_t *pfilecount, uint64_t *pbytecount, ScanFunc scanfunc)
{
    *pfilecount = 0;
    *pbytecount = 0;
    for (const std::string &file : includedFiles(iclFileName))
    {
        struct stat st;
        if (stat(file.c_str(), &st) == 0 && S_ISREG(st.st_mode))
        {
            ++*pfilecount;
            *pbytecount += st.st_size;
            fs::path p(file);
            if (scanfunc) scanfunc(0, toUtf16(p.parent_path().string()).c_str(), toUtf16(p.filename().string()).c_str(), st.st_size, st.st_size);
        }
    }
    return kSuccess;
}

uint32_t RunBackup(BOOL useVSS, BOOL enableSsl, const WCHAR *machineID, const WCHAR *passkey, const WCHAR *redirectorIP, int32_t redirectorPort, const WCHAR *backupSetName, const WCHAR *iclFile, const WCHAR *path, const WCHAR *workFolder, const WCHAR *tempFolder, ScanFunc scanfunc, ProgressFunc collectfunc, ProgressFunc comparefunc, TransferFunc transferfunc, CancelFunc cancelfunc, FailedFileFunc failedfilefunc)
{
    std::string store = storeFolder(path, machineID, backupSetName);
    std::error_code ec;
    fs::create_directories(store + "/data", ec);
    std::vector<Revision> revisions = readIndex(store);
    std::map<std::string, Revision> latest;
    uint64_t nextId = 1;
    for (const Revision &r : latestRevisions(revisions, true))
    {
        latest[r.path] = r;
        nextId = std::max(nextId, r.id + 1);
    }
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    int64_t backupTime = toFileTime(now);

    for (const std::string &file : includedFiles(iclFile))
    {
        if (cancelfunc && cancelfunc() == 1) return kErrCancelled;
        std::u16string wideFile = toUtf16(file);
        struct stat st;
        if (stat(file.c_str(), &st) != 0 || !S_ISREG(st.st_mode))
        {
            if (failedfilefunc) failedfilefunc(wideFile.c_str(), kErrIO);
            continue;
        }
        auto found = latest.find(file);
        Revision r{ nextId, 1, backupTime, toFileTime(st.st_mtim), (uint64_t)st.st_size, 0, file };
        if (found != latest.end())
        {
            r.id = found->second.id;
            r.rev = found->second.rev + 1;
        }
        fs::path p(file);
        if (scanfunc) scanfunc(0, toUtf16(p.parent_path().string()).c_str(), toUtf16(p.filename().string()).c_str(), r.size, (int64_t)r.size - (found != latest.end() ? (int64_t)found->second.size : 0));
        if (collectfunc) collectfunc(wideFile.c_str(), r.size, r.size);
        if (comparefunc) comparefunc(wideFile.c_str(), r.size, r.size);
        if (found != latest.end() && !found->second.deleted && found->second.size == r.size && found->second.modTime == r.modTime)
        {
            continue;
        }
        if (!fs::copy_file(file, dataFile(store, r), fs::copy_options::overwrite_existing, ec))
        {
            if (failedfilefunc) failedfilefunc(wideFile.c_str(), kErrIO);
            continue;
        }
        if (transferfunc) transferfunc(0, r.size, r.size);
        writeIndex(store, std::vector<Revision>{ r }, "a");
        if (found == latest.end()) ++nextId;
    }

    // Files that are gone since their last revision are marked as deleted.
    std::vector<Revision> gone;
    for (auto &entry : latest)
    {
        if (!entry.second.deleted && !fs::exists(entry.first, ec))
        {
            Revision r = entry.second;
            r.rev++;
            r.backupTime = backupTime;
            r.deleted = 1;
            gone.push_back(r);
        }
    }
    writeIndex(store, gone, "a");
    return kSuccess;
}

uint32_t RunRestore(BOOL enableSsl, const WCHAR *machineID, const WCHAR *passkey, const WCHAR *redirectorIP, int32_t redirectorPort, const WCHAR *backupSetName, const WCHAR *path, const WCHAR *workFolder, const WCHAR *tempFolder, WCHAR **restoreFileList, int32_t *restoreFileListSize, const WCHAR *fileListBufferPath, const WCHAR *locationToRestoreFiles, BOOL includeDeleted, int32_t overwriteStatus, ScanFunc scanfunc, TransferFunc transferfunc, CancelFunc cancelfunc, FailedFileFunc failedfilefunc)
{
    std::vector<std::string> paths;
    std::string listPath = localPath(fileListBufferPath);
    if (!listPath.empty())
    {
        std::ifstream in(listPath);
        std::string line;
        while (std::getline(in, line))
        {
            if (!line.empty()) paths.push_back(localPath(line));
        }
    }
    else
    {
        for (int32_t i = 0; i < *restoreFileListSize; ++i)
        {
            paths.push_back(localPath(restoreFileList[i]));
        }
    }
    return restoreFiles(storeFolder(path, machineID, backupSetName), paths, std::vector<int64_t>(paths.size(), INT64_MAX), locationToRestoreFiles, includeDeleted, overwriteStatus, scanfunc, transferfunc, cancelfunc, failedfilefunc);
}

uint32_t BuEngRestoreEarlierRevisionByBackupTime(BOOL enableSsl, const WCHAR *machineID, const WCHAR *passkey, const WCHAR *redirectorIP, int32_t redirectorPort, const WCHAR *backupSetName, const WCHAR *path, const WCHAR *workFolder, const WCHAR *tempFolder, WCHAR **restoreFileList, WCHAR **restoreFileDirList, int64_t *backupTimes, uint64_t *backupIDs, int64_t *backupVersions, int32_t restoreFileSize, const WCHAR *locationToRestoreFiles, BOOL includeDeleted, int32_t overwriteStatus, ScanFunc scanfunc, TransferFunc transferfunc, CancelFunc cancelfunc, FailedFileFunc failedfilefunc)
{
    std::vector<std::string> paths;
    for (int32_t i = 0; i < restoreFileSize; ++i)
    {
        paths.push_back((fs::path(localPath(restoreFileDirList[i])) / localPath(restoreFileList[i])).string());
    }
    return restoreFiles(storeFolder(path, machineID, backupSetName), paths, std::vector<int64_t>(backupTimes, backupTimes + restoreFileSize), locationToRestoreFiles, includeDeleted, overwriteStatus, scanfunc, transferfunc, cancelfunc, failedfilefunc);
}

uint32_t BuEngGetListOfBackupSets(BOOL enableSsl, const WCHAR *machineID, const WCHAR *passkey, const WCHAR *redirectorIP, int32_t redirectorPort, const WCHAR *path, const WCHAR *workFolder, const WCHAR *tempFolder, WCHAR ***backupSetNames, int32_t *backupSetCount)
{
    // The caller's array is replaced by one of ours.
    for (int32_t i = 0; *backupSetNames && i < *backupSetCount; ++i)
    {
        free((*backupSetNames)[i]);
    }
    free(*backupSetNames);
    std::vector<std::string> names;
    std::error_code ec;
    for (fs::directory_iterator it(localPath(path) + "/" + toUtf8(machineID), ec), end; !ec && it != end; it.increment(ec))
    {
        if (it->is_directory()) names.push_back(it->path().filename().string());
    }
    std::sort(names.begin(), names.end());
    *backupSetNames = allocStringArray(names);
    *backupSetCount = (int32_t)names.size();
    return kSuccess;
}

uint32_t BuEngGetBackupListFileCount(BOOL enableSsl, const WCHAR *machineID, const WCHAR *passkey, const WCHAR *redirectorIP, int32_t redirectorPort, const WCHAR *backupSetName, const WCHAR *path, const WCHAR *workFolder, const WCHAR *tempFolder, BOOL includeDeleted, int32_t *backupFileCount, CancelFunc cancelfunc)
{
    std::string store = storeFolder(path, machineID, backupSetName);
    if (!fs::exists(store)) return kErrNotFound;
    *backupFileCount = (int32_t)latestRevisions(readIndex(store), includeDeleted).size();
    return kSuccess;
}

uint32_t BuEngGetBackupSetStats(BOOL enableSsl, const WCHAR *machineID, const WCHAR *passkey, const WCHAR *redirectorIP, int32_t redirectorPort, const WCHAR *backupSetName, const WCHAR *path, const WCHAR *workFolder, const WCHAR *tempFolder, BOOL includeDeleted, int32_t *backupFileCount, uint64_t *backupSetBytes)
{
    std::string store = storeFolder(path, machineID, backupSetName);
    if (!fs::exists(store)) return kErrNotFound;
    std::vector<Revision> latest = latestRevisions(readIndex(store), includeDeleted);
    *backupFileCount = (int32_t)latest.size();
    *backupSetBytes = 0;
    for (const Revision &r : latest)
    {
        *backupSetBytes += r.size;
    }
    return kSuccess;
}

uint32_t BuEngGetBackupList(BOOL enableSsl, const WCHAR *machineID, const WCHAR *passkey, const WCHAR *redirectorIP, int32_t redirectorPort, const WCHAR *backupSetName, const WCHAR *path, const WCHAR *workFolder, const WCHAR *tempFolder, WCHAR ***filenames, WCHAR ***filePaths, int64_t *createTimes, uint64_t *fileIds, uint8_t *fileIsDeletedFlags, int64_t *modTimes, uint64_t *sizeInBytes, BOOL includeDeleted, int32_t *backupCount, CancelFunc cancelfunc)
{
    std::string store = storeFolder(path, machineID, backupSetName);
    if (!fs::exists(store)) return kErrNotFound;
    std::vector<Revision> latest = latestRevisions(readIndex(store), includeDeleted);
    if ((size_t)*backupCount < latest.size())
    {
        *backupCount = (int32_t)latest.size();
        return kErrBufferTooSmall;
    }
    std::vector<std::string> names, folders;
    for (size_t i = 0; i < latest.size(); ++i)
    {
        fs::path p(latest[i].path);
        names.push_back(p.filename().string());
        folders.push_back(p.parent_path().string());
        createTimes[i] = latest[i].backupTime;
        fileIds[i] = latest[i].id;
        fileIsDeletedFlags[i] = (uint8_t)latest[i].deleted;
        modTimes[i] = latest[i].modTime;
        sizeInBytes[i] = latest[i].size;
    }
    *filenames = allocStringArray(names);
    *filePaths = allocStringArray(folders);
    *backupCount = (int32_t)latest.size();
    return kSuccess;
}

uint32_t BuEngGetFileRevisionInfo(BOOL enableSsl, const WCHAR *machineID, const WCHAR *passkey, const WCHAR *redirectorIP, int32_t redirectorPort, const WCHAR *backupSetName, const WCHAR *path, const WCHAR *workFolder, const WCHAR *tempFolder, const WCHAR *targetFileName, const WCHAR *targetFilePath, int64_t *createTimes, uint32_t *revNums, int64_t *modTimes, uint64_t *sizeInBytes, BOOL includeDeleted, int32_t *revisionCount, CancelFunc cancelfunc)
{
    std::string file = (fs::path(localPath(targetFilePath)) / localPath(targetFileName)).string();
    std::vector<Revision> found;
    for (const Revision &r : readIndex(storeFolder(path, machineID, backupSetName)))
    {
        if (r.path == file) found.push_back(r);
    }
    if (found.empty() || (found.back().deleted && !includeDeleted)) return kErrNotFound;
    if ((size_t)*revisionCount < found.size())
    {
        *revisionCount = (int32_t)found.size();
        return kErrBufferTooSmall;
    }
    for (size_t i = 0; i < found.size(); ++i)
    {
        createTimes[i] = found[i].backupTime;
        revNums[i] = found[i].rev;
        modTimes[i] = found[i].modTime;
        sizeInBytes[i] = found[i].size;
    }
    *revisionCount = (int32_t)found.size();
    return kSuccess;
}

uint32_t BuEngPurgeBackedUpFiles(BOOL enableSsl, const WCHAR *machineID, const WCHAR *passkey, const WCHAR *redirectorIP, int32_t redirectorPort, const WCHAR *backupSetName, const WCHAR *path, const WCHAR *workFolder, const WCHAR *tempFolder, uint64_t *fileIDs, int32_t numFileIds, CancelFunc cancelfunc)
{
    std::string store = storeFolder(path, machineID, backupSetName);
    if (!fs::exists(store)) return kErrNotFound;
    std::vector<Revision> kept;
    for (const Revision &r : readIndex(store))
    {
        if (std::find(fileIDs, fileIDs + numFileIds, r.id) == fileIDs + numFileIds)
        {
            kept.push_back(r);
        }
        else if (!r.deleted)
        {
            std::error_code ec;
            fs::remove(dataFile(store, r), ec);
        }
    }
    writeIndex(store, kept, "w");
    return kSuccess;
}

void BuEngGetErrorString(uint32_t code, WCHAR *errorString, uint32_t cchString, uint32_t *amt)
{
    char text[128];
    switch (code)
    {
    case kSuccess: snprintf(text, sizeof(text), "The operation completed successfully."); break;
    case kErrRuleNotFound: snprintf(text, sizeof(text), "The rule is not in the rule file."); break;
    case kErrBufferTooSmall: snprintf(text, sizeof(text), "The arrays are too short for the list."); break;
    case kErrCancelled: snprintf(text, sizeof(text), "The operation was cancelled."); break;
    case kErrNotFound: snprintf(text, sizeof(text), "The backup set or file was not found."); break;
    case kErrIO: snprintf(text, sizeof(text), "A file could not be read or written."); break;
    case kErrFileExists: snprintf(text, sizeof(text), "A file already exists where it was to be restored, and was left as it is."); break;
    default: snprintf(text, sizeof(text), "Unknown error code 0x%08X.", code); break;
    }
    std::u16string wide = toUtf16(text);
    size_t length = cchString > 0 ? std::min((size_t)cchString - 1, wide.size()) : 0;
    if (errorString != nullptr && cchString > 0)
    {
        memcpy(errorString, wide.c_str(), length * sizeof(WCHAR));
        errorString[length] = 0;
    }
    *amt = (uint32_t)length;
}

uint32_t Legacy_IsSubscribed()
{
    return 0;
}

uint32_t PrepareShadowCopy(const WCHAR *iclFileName)
{
    return kSuccess;
}

uint32_t CleanShadowCopy()
{
    return kSuccess;
}

}
