/*
 * Stand-in for the launcher's native core (LauncherGuard.dll), which is not in the repo.
 * It does the plain work its exports name: the hardware-breakpoint check, the PvP check, starting
 * the game in a job object and waiting for it, reading the gate host, opening a link, keeping the
 * option files and the housekeeping pass. It leaves out everything of the real core: the anti-debug
 * and cheat-tool guard beyond Dr0-Dr3, the anti-cheat start (EacMode is always 0), the hooks the
 * core puts into the game, its session token feed (TokenFeed is NULL, so the launcher makes the
 * token map itself) and native attestation (Attest_Run/Attest_Cancel are not exported, so the
 * launcher runs its managed attestation).
 *
 * Build (x64): x86_64-w64-mingw32-gcc -shared -O2 -static-libgcc -o LauncherGuard.dll LauncherGuard.c -lole32 -luuid -lshell32
 *          or: cl /LD /std:c11 LauncherGuard.c ole32.lib uuid.lib shell32.lib
 */
#define COBJMACROS
#include <windows.h>
#include <shlobj.h>
#include <shellapi.h>
#include <wchar.h>
#include <stdlib.h>

#define EXPORT __declspec(dllexport)

/* GameLauncher.NativeLaunchResult; 560 bytes on x64, LaunchExeName inline at 24. */
typedef struct {
    HANDLE ProcessHandle;
    DWORD ProcessId;
    void *TokenFeed;
    WCHAR LaunchExeName[MAX_PATH];
    int JobAssigned;
    int BugTrapConfirmed;
    int EacMode;
    int EacMoved;
} LaunchResult;

/* Housekeeping.NativeConfig; 80 bytes on x64. */
typedef struct {
    const WCHAR *ClientDirectory;
    const WCHAR *SelfExeName;
    const WCHAR *StagedSelfUpdateName;
    const WCHAR *const *ExtraObsoleteNames;
    int ExtraObsoleteNamesCount;
    int BootstrapRandomNameBytes;
    const WCHAR *BootstrapExtractedPath;
    int DesktopShortcutEnabled;
    const WCHAR *SelfExePath;
    const WCHAR *ServerName;
    const WCHAR *ShortcutMarkerPath;
} HousekeepingConfig;

#ifdef _WIN64
_Static_assert(sizeof(LaunchResult) == 560, "NativeLaunchResult layout");
_Static_assert(sizeof(HousekeepingConfig) == 80, "Housekeeping config layout");
#endif

typedef struct { short Width, Height; } Resolution;
typedef struct { short CharacterShadow; BYTE Flags[7]; } Extras;
typedef struct { short Master, Music, Effects, Environment; } Volumes;

typedef void (__cdecl *HousekeepingEvent)(int eventCode, const WCHAR *detail, void *userData);

/* Housekeeping event codes, logged by the launcher as [HK-nn]. */
enum { HK_OBSOLETE_REMOVED = 1, HK_OBSOLETE_FAILED = 2, HK_STALE_CORE_REMOVED = 3, HK_SHORTCUT_CREATED = 4, HK_SHORTCUT_FAILED = 5 };

/* GameLauncher start codes: 4 and 5 are the anti-cheat's, which the stand-in never returns. */
enum { GL_START_OK = 0, GL_START_BAD_ARGUMENTS = 1, GL_START_FAILED = 2 };

static volatile LONG g_world; /* 0 PvE, 1 PvP: the world Guard_SelectGame chose for the next start. */
static HANDLE g_job;

/* Joins a, "\" and b into out; FALSE when it does not fit. */
static BOOL join_path(WCHAR *out, size_t capacity, const WCHAR *a, const WCHAR *b)
{
    int n = _snwprintf(out, capacity, L"%ls\\%ls", a, b);
    return n >= 0 && (size_t)n < capacity;
}

EXPORT BYTE Guard_Check(void)
{
    CONTEXT ctx;
    ZeroMemory(&ctx, sizeof ctx);
    ctx.ContextFlags = CONTEXT_DEBUG_REGISTERS;
    if (!GetThreadContext(GetCurrentThread(), &ctx)) return 0;
    return (ctx.Dr0 | ctx.Dr1 | ctx.Dr2 | ctx.Dr3) != 0 ? 0x01 : 0;
}

EXPORT int Guard_HasPvpGame(void)
{
    WCHAR path[MAX_PATH + 16];
    DWORD n = GetModuleFileNameW(NULL, path, MAX_PATH);
    if (n == 0 || n >= MAX_PATH) return 0;
    WCHAR *slash = wcsrchr(path, L'\\');
    if (!slash) return 0;
    wcscpy(slash + 1, L"ressyspvp");
    DWORD attributes = GetFileAttributesW(path);
    return attributes != INVALID_FILE_ATTRIBUTES && (attributes & FILE_ATTRIBUTE_DIRECTORY);
}

EXPORT int Guard_SelectGame(int mode)
{
    if (mode == 1 && !Guard_HasPvpGame()) return 0;
    InterlockedExchange(&g_world, mode == 1 ? 1 : 0);
    return 1;
}

/* The job that ends every started game when the launcher's process ends. */
static HANDLE launcher_job(void)
{
    if (g_job) return g_job;
    HANDLE job = CreateJobObjectW(NULL, NULL);
    if (!job) return NULL;
    JOBOBJECT_EXTENDED_LIMIT_INFORMATION limits;
    ZeroMemory(&limits, sizeof limits);
    limits.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
    if (!SetInformationJobObject(job, JobObjectExtendedLimitInformation, &limits, sizeof limits)
        || InterlockedCompareExchangePointer(&g_job, job, NULL) != NULL)
        CloseHandle(job);
    return g_job;
}

/* Starts "<clientDirectory>\<exe>" <arguments> in the client folder, with the launcher's environment. */
static int start_game(const WCHAR *clientDirectory, const WCHAR *exe, const WCHAR *arguments, LaunchResult *out)
{
    if (!out) return GL_START_BAD_ARGUMENTS;
    ZeroMemory(out, sizeof *out);
    if (!clientDirectory || !exe || !*exe) return GL_START_BAD_ARGUMENTS;

    WCHAR path[MAX_PATH];
    if (!join_path(path, MAX_PATH, clientDirectory, exe)) return GL_START_BAD_ARGUMENTS;
    const WCHAR *name = path;
    for (const WCHAR *p = path; *p; p++)
        if (*p == L'\\' || *p == L'/') name = p + 1;
    wcsncpy(out->LaunchExeName, name, MAX_PATH - 1);

    size_t length = wcslen(path) + (arguments ? wcslen(arguments) : 0) + 4;
    WCHAR *commandLine = malloc(length * sizeof(WCHAR));
    if (!commandLine) return GL_START_FAILED;
    _snwprintf(commandLine, length, L"\"%ls\" %ls", path, arguments ? arguments : L"");
    commandLine[length - 1] = 0;

    STARTUPINFOW startup;
    PROCESS_INFORMATION process;
    ZeroMemory(&startup, sizeof startup);
    startup.cb = sizeof startup;
    BOOL started = CreateProcessW(path, commandLine, NULL, NULL, FALSE, CREATE_SUSPENDED, NULL,
                                  clientDirectory, &startup, &process);
    free(commandLine);
    if (!started) return GL_START_FAILED;

    HANDLE job = launcher_job();
    out->JobAssigned = job && AssignProcessToJobObject(job, process.hProcess);
    ResumeThread(process.hThread);
    CloseHandle(process.hThread);
    out->ProcessHandle = process.hProcess;
    out->ProcessId = process.dwProcessId;
    return GL_START_OK;
}

EXPORT int GameLauncher_Start(const WCHAR *clientDirectory, const WCHAR *gameExecutableName, const WCHAR *gameArguments,
                              const WCHAR **gatePorts, int gatePortsCount, const WCHAR *sessionToken, LaunchResult *outResult)
{
    (void)gatePorts; (void)gatePortsCount; (void)sessionToken;
    return start_game(clientDirectory, gameExecutableName, gameArguments, outResult);
}

EXPORT int GameLauncher_StartPlain(const WCHAR *clientDirectory, const WCHAR *exeRelativePath, const WCHAR *arguments,
                                   const WCHAR **gatePorts, int gatePortsCount, const WCHAR *sessionToken,
                                   const WCHAR *gateHost, const WCHAR *apiBase, LaunchResult *outResult)
{
    (void)gatePorts; (void)gatePortsCount; (void)sessionToken; (void)gateHost; (void)apiBase;
    return start_game(clientDirectory, exeRelativePath, arguments, outResult);
}

EXPORT DWORD GameLauncher_WaitAndCleanup(const WCHAR *clientDirectory, const WCHAR *launchExeName, HANDLE process,
                                         void *tokenFeed, const WCHAR *logPath)
{
    (void)clientDirectory; (void)launchExeName; (void)tokenFeed; (void)logPath;
    DWORD exitCode = (DWORD)-1;
    if (!process) return exitCode;
    WaitForSingleObject(process, INFINITE);
    GetExitCodeProcess(process, &exitCode);
    CloseHandle(process);
    return exitCode;
}

/* The word after "-i" in the game arguments ("-i <host> -p <port>"). */
EXPORT BOOL GameLauncher_GateHostFromArguments(const WCHAR *gameArguments, WCHAR *outHost, int outHostCapacity)
{
    if (!gameArguments || !outHost || outHostCapacity <= 0) return FALSE;
    const WCHAR *p = gameArguments;
    while (*p)
    {
        while (*p == L' ' || *p == L'\t') p++;
        const WCHAR *word = p;
        while (*p && *p != L' ' && *p != L'\t') p++;
        if (p - word != 2 || word[0] != L'-' || word[1] != L'i') continue;
        while (*p == L' ' || *p == L'\t') p++;
        const WCHAR *host = p;
        while (*p && *p != L' ' && *p != L'\t') p++;
        size_t length = (size_t)(p - host);
        if (length == 0 || length >= (size_t)outHostCapacity) return FALSE;
        wmemcpy(outHost, host, length);
        outHost[length] = 0;
        return TRUE;
    }
    return FALSE;
}

EXPORT BOOL GameLauncher_OpenUrl(const WCHAR *url)
{
    if (!url || !*url) return FALSE;
    return (INT_PTR)ShellExecuteW(NULL, L"open", url, NULL, NULL, SW_SHOWNORMAL) > 32;
}

/*
 * Option files. The stand-in's own layout: ressystem\Option.mco holds the resolution struct, then the
 * extras struct; ressystem\OptionSound.mco holds the volumes struct; each as the structs' bytes.
 */
static BOOL option_path(WCHAR *out, const WCHAR *clientDirectory, const WCHAR *name)
{
    WCHAR folder[MAX_PATH];
    return clientDirectory && join_path(folder, MAX_PATH, clientDirectory, L"ressystem")
        && join_path(out, MAX_PATH, folder, name);
}

/* Reads the first size bytes of the file; FALSE when it is missing or shorter. */
static BOOL read_bytes(const WCHAR *path, void *buffer, DWORD size)
{
    HANDLE file = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ, NULL, OPEN_EXISTING, 0, NULL);
    if (file == INVALID_HANDLE_VALUE) return FALSE;
    DWORD read = 0;
    BOOL ok = ReadFile(file, buffer, size, &read, NULL) && read == size;
    CloseHandle(file);
    return ok;
}

static BOOL write_bytes(const WCHAR *path, const void *buffer, DWORD size)
{
    HANDLE file = CreateFileW(path, GENERIC_WRITE, 0, NULL, CREATE_ALWAYS, FILE_ATTRIBUTE_NORMAL, NULL);
    if (file == INVALID_HANDLE_VALUE) return FALSE;
    DWORD written = 0;
    BOOL ok = WriteFile(file, buffer, size, &written, NULL) && written == size;
    CloseHandle(file);
    return ok;
}

typedef struct { Resolution Resolution; Extras Extras; } OptionFile;

/* Reads Option.mco into option; where fresh is set, a missing or short file reads as zeros (for a write). */
static BOOL read_option(const WCHAR *clientDirectory, WCHAR *path, OptionFile *option, BOOL fresh)
{
    if (!option_path(path, clientDirectory, L"Option.mco")) return FALSE;
    if (read_bytes(path, option, sizeof *option)) return TRUE;
    ZeroMemory(option, sizeof *option);
    return fresh;
}

EXPORT BOOLEAN OptionMco_Read(const WCHAR *clientDirectory, Resolution *outResolution)
{
    WCHAR path[MAX_PATH];
    OptionFile option;
    if (!outResolution || !read_option(clientDirectory, path, &option, FALSE)) return FALSE;
    *outResolution = option.Resolution;
    return TRUE;
}

EXPORT BOOLEAN OptionMco_ReadExtras(const WCHAR *clientDirectory, Extras *outExtras)
{
    WCHAR path[MAX_PATH];
    OptionFile option;
    if (!outExtras || !read_option(clientDirectory, path, &option, FALSE)) return FALSE;
    *outExtras = option.Extras;
    return TRUE;
}

/* Each write keeps the other part of the file. */
EXPORT BOOLEAN OptionMco_Write(const WCHAR *clientDirectory, short width, short height)
{
    WCHAR path[MAX_PATH];
    OptionFile option;
    if (!read_option(clientDirectory, path, &option, TRUE)) return FALSE;
    option.Resolution.Width = width;
    option.Resolution.Height = height;
    return write_bytes(path, &option, sizeof option);
}

EXPORT BOOLEAN OptionMco_WriteExtras(const WCHAR *clientDirectory, const Extras *extras)
{
    WCHAR path[MAX_PATH];
    OptionFile option;
    if (!extras || !read_option(clientDirectory, path, &option, TRUE)) return FALSE;
    option.Extras = *extras;
    return write_bytes(path, &option, sizeof option);
}

EXPORT BOOLEAN OptionSoundMco_Read(const WCHAR *clientDirectory, Volumes *outVolumes)
{
    WCHAR path[MAX_PATH];
    return outVolumes && option_path(path, clientDirectory, L"OptionSound.mco") && read_bytes(path, outVolumes, sizeof *outVolumes);
}

EXPORT BOOLEAN OptionSoundMco_Write(const WCHAR *clientDirectory, const Volumes *volumes)
{
    WCHAR path[MAX_PATH];
    return volumes && option_path(path, clientDirectory, L"OptionSound.mco") && write_bytes(path, volumes, sizeof *volumes);
}

static void raise_event(HousekeepingEvent onEvent, void *user, int code, const WCHAR *detail)
{
    if (onEvent) onEvent(code, detail, user);
}

/* A core the launcher extracted earlier: <2 * randomBytes hex digits>.dll. */
static BOOL is_extracted_core_name(const WCHAR *name, int randomBytes)
{
    int digits = randomBytes * 2;
    if ((int)wcslen(name) != digits + 4 || _wcsicmp(name + digits, L".dll") != 0) return FALSE;
    for (int i = 0; i < digits; i++)
        if (!iswxdigit(name[i])) return FALSE;
    return TRUE;
}

static void remove_stale_cores(const HousekeepingConfig *cfg, HousekeepingEvent onEvent, void *user)
{
    WCHAR temp[MAX_PATH], folder[MAX_PATH], pattern[MAX_PATH], path[MAX_PATH];
    DWORD n = GetTempPathW(MAX_PATH, temp);
    if (n == 0 || n >= MAX_PATH) return;
    if (temp[n - 1] == L'\\') temp[n - 1] = 0;
    if (!join_path(folder, MAX_PATH, temp, L"Mirage") || !join_path(pattern, MAX_PATH, folder, L"*.dll")) return;

    const WCHAR *current = NULL;
    if (cfg->BootstrapExtractedPath)
    {
        current = wcsrchr(cfg->BootstrapExtractedPath, L'\\');
        current = current ? current + 1 : cfg->BootstrapExtractedPath;
    }
    WIN32_FIND_DATAW found;
    HANDLE search = FindFirstFileW(pattern, &found);
    if (search == INVALID_HANDLE_VALUE) return;
    do
    {
        if (!is_extracted_core_name(found.cFileName, cfg->BootstrapRandomNameBytes)) continue;
        if (current && _wcsicmp(found.cFileName, current) == 0) continue;
        if (join_path(path, MAX_PATH, folder, found.cFileName) && DeleteFileW(path))
            raise_event(onEvent, user, HK_STALE_CORE_REMOVED, path);
    } while (FindNextFileW(search, &found));
    FindClose(search);
}

static BOOL make_shortcut(const WCHAR *linkPath, const WCHAR *target)
{
    HRESULT init = CoInitializeEx(NULL, COINIT_APARTMENTTHREADED);
    IShellLinkW *link = NULL;
    IPersistFile *file = NULL;
    WCHAR folder[MAX_PATH];
    BOOL ok = FALSE;
    if (SUCCEEDED(CoCreateInstance(&CLSID_ShellLink, NULL, CLSCTX_INPROC_SERVER, &IID_IShellLinkW, (void **)&link)))
    {
        wcsncpy(folder, target, MAX_PATH - 1);
        folder[MAX_PATH - 1] = 0;
        WCHAR *slash = wcsrchr(folder, L'\\');
        if (slash) *slash = 0;
        IShellLinkW_SetPath(link, target);
        IShellLinkW_SetWorkingDirectory(link, folder);
        if (SUCCEEDED(IShellLinkW_QueryInterface(link, &IID_IPersistFile, (void **)&file)))
        {
            ok = SUCCEEDED(IPersistFile_Save(file, linkPath, TRUE));
            IPersistFile_Release(file);
        }
        IShellLinkW_Release(link);
    }
    if (SUCCEEDED(init)) CoUninitialize();
    return ok;
}

/* Makes <ServerName>.lnk on the desktop once; the marker file records that it was made. */
static void desktop_shortcut(const HousekeepingConfig *cfg, HousekeepingEvent onEvent, void *user)
{
    if (!cfg->DesktopShortcutEnabled || !cfg->ShortcutMarkerPath || !cfg->SelfExePath || !*cfg->SelfExePath
        || !cfg->ServerName || GetFileAttributesW(cfg->ShortcutMarkerPath) != INVALID_FILE_ATTRIBUTES)
        return;
    WCHAR desktop[MAX_PATH], name[MAX_PATH], linkPath[MAX_PATH];
    const WCHAR *start = cfg->ServerName;
    while (*start == L' ') start++;
    int length = (int)wcslen(start);
    while (length > 0 && start[length - 1] == L' ') length--;
    if (length == 0 || FAILED(SHGetFolderPathW(NULL, CSIDL_DESKTOPDIRECTORY, NULL, 0, desktop))) return;
    if (_snwprintf(name, MAX_PATH, L"%.*ls.lnk", length, start) < 0 || !join_path(linkPath, MAX_PATH, desktop, name)) return;

    if (GetFileAttributesW(linkPath) == INVALID_FILE_ATTRIBUTES)
    {
        if (!make_shortcut(linkPath, cfg->SelfExePath))
        {
            raise_event(onEvent, user, HK_SHORTCUT_FAILED, linkPath);
            return;
        }
        raise_event(onEvent, user, HK_SHORTCUT_CREATED, linkPath);
    }
    HANDLE marker = CreateFileW(cfg->ShortcutMarkerPath, GENERIC_WRITE, 0, NULL, CREATE_NEW, FILE_ATTRIBUTE_NORMAL, NULL);
    if (marker != INVALID_HANDLE_VALUE) CloseHandle(marker);
}

EXPORT void Housekeeping_Run(const HousekeepingConfig *cfg, HousekeepingEvent onEvent, void *user)
{
    if (!cfg) return;
    WCHAR path[MAX_PATH];
    for (int i = 0; cfg->ClientDirectory && i < cfg->ExtraObsoleteNamesCount; i++)
    {
        const WCHAR *name = cfg->ExtraObsoleteNames[i];
        if (!name || !*name || (cfg->SelfExeName && _wcsicmp(name, cfg->SelfExeName) == 0)
            || (cfg->StagedSelfUpdateName && _wcsicmp(name, cfg->StagedSelfUpdateName) == 0)
            || !join_path(path, MAX_PATH, cfg->ClientDirectory, name)
            || GetFileAttributesW(path) == INVALID_FILE_ATTRIBUTES)
            continue;
        raise_event(onEvent, user, DeleteFileW(path) ? HK_OBSOLETE_REMOVED : HK_OBSOLETE_FAILED, path);
    }
    remove_stale_cores(cfg, onEvent, user);
    desktop_shortcut(cfg, onEvent, user);
}
