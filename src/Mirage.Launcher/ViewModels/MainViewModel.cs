/*
 * Runs the launcher's main window. It patches the game client, keeps saved sign-in accounts, polls
 * server status, loads news and starts game instances. InitializeAsync starts the status poll,
 * news, patching and settings reads together. Patching moves State from Connecting through
 * Checking or Downloading to Ready or Failed, and each State change refreshes the bound plate and
 * console. PlayAsync launches only from Ready: integrity check, route, runtime, anti-cheat, login
 * ticket, then launch, with each game's cleanup task feeding GamesRunning. Dialogs share one
 * queue, and Shutdown signs out session-only accounts and cancels the shared token.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using Mirage.Launcher.Services;
using Mirage.Core.Accounts;
using Mirage.Core.Patching;
using Mirage.Core.Runtime;

namespace Mirage.Launcher.ViewModels;

/// <summary>
/// Computed properties such as PlateLabel, ShowAccountPicker or MetaRightShown have no setter of
/// their own. Any code that changes one of their inputs must raise their names itself, which is
/// what RefreshConsole and RaiseSignInState are for.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// These are public so views can pass them to OpenUrlCommand. NewsUrl also replaces any news
    /// link that IsSafeLink rejects. LauncherDownloadUrl is opened from the outdated-launcher and
    /// damaged-launcher dialogs.
    /// </summary>
    public const string SiteUrl = "https://gamesite.example";
    public const string ForumUrl = "https://forum.gamesite.example";
    public const string RegisterUrl = "https://gamesite.example/register";
    public const string NewsUrl = "https://gamesite.example/news";
    public const string LauncherDownloadUrl = "https://gamesite.example/download/Mirage-Launcher.zip";

    /// <summary>
    /// Most commands are wired here together with their CanExecute predicates. The account commands
    /// are built later in InitAccounts, which also loads and publishes the saved accounts.
    /// </summary>
    public MainViewModel(LauncherConfig cfg, ApiClient api, PatchService patch)
    {
        _cfg = cfg; _api = api; _patch = patch;
        // Field initializers run before this body, so _launcherMotion already holds the stored
        // motion setting. MotionEnabled starts from that stored value.
        _motionEnabled = _launcherMotion;
        // One gate serves the whole window. PlayAsync calls its CheckAsync, ticket requests and
        // launches read its Token, the token refresh loop calls RefreshTokenAsync, and Shutdown
        // disposes it.
        _integrity = new IntegrityGate(cfg) { Blocking = true };
        PlayCommand = new RelayCommand(PlayAsync, () => PlateEnabled);
        // Pause is offered only while a download runs or is paused. The State setter re-queries
        // this predicate on every change.
        PauseCommand = new RelayCommand(() => { TogglePause(); return Task.CompletedTask; },
            () => State is PatchState.Downloading or PatchState.Paused);
        // Repair is offered only after patching has ended in Ready or Failed, so it cannot start a
        // second patch run on top of one in progress.
        RepairCommand = new RelayCommand(RepairAsync,
            () => State is PatchState.Ready or PatchState.Failed);
        // This flips between the two modes. The Mode setter still turns PvP into PvE when PvP is
        // unavailable, so the predicate is not the only guard.
        SwapServerCommand = new RelayCommand(
            () => { Mode = Mode == GameMode.PvE ? GameMode.PvP : GameMode.PvE; return Task.CompletedTask; },
            () => PvpAvailable);
        OpenUrlCommand = new RelayCommand<string>(url =>
        {
            // A null or blank parameter from the view is ignored instead of being handed to
            // OpenUrl.
            if (!string.IsNullOrWhiteSpace(url))
                GameLauncher.OpenUrl(url);
        });
        OpenSettingsCommand = new RelayCommand(() => { IsSettingsOpen = true; return Task.CompletedTask; });
        CloseSettingsCommand = new RelayCommand(() => { IsSettingsOpen = false; return Task.CompletedTask; });
        ApplySettingsCommand = new RelayCommand(ApplySettingsAsync);
        // The settings dialog starts from the stored frame-rate cap. IsSettingsOpen resets it
        // again every time the dialog opens.
        _frameRateChoice = _savedFrameRate;
        SelectSettingsTabCommand = new RelayCommand<string>(tab => SelectedSettingsTab = tab);
        SetShadowLevelCommand = new RelayCommand<string>(v =>
        {
            // The level arrives from the view as text. A value that does not parse as a short,
            // such as "high" or "70000", leaves ShadowLevel unchanged.
            if (short.TryParse(v, out short level)) ShadowLevel = level;
        });
        DialogPrimaryCommand = new RelayCommand(() => { CloseDialog(true); return Task.CompletedTask; });
        DialogSecondaryCommand = new RelayCommand(() => { CloseDialog(false); return Task.CompletedTask; });
        CopyDialogCodeCommand = new RelayCommand(() =>
        {
            // Clipboard errors are swallowed so the copy button cannot throw into the UI. When no
            // dialog or no code is shown, nothing is copied.
            try { if (Dialog?.Code is { } code) System.Windows.Clipboard.SetText(code); } catch { }
            return Task.CompletedTask;
        });
        // Crash notices from CrashReporter go into this window's dialog queue, which shows the
        // window first if it is hidden.
        CrashReporter.ShowNotice = ShowCrashNoticeAsync;
        InitAccounts();
    }

    /// <summary>
    /// These are assigned in InitAccounts rather than in the constructor body. That is why they
    /// have private setters and null-forgiving defaults.
    /// </summary>
    public RelayCommand AccountButtonCommand { get; private set; } = null!;
    public RelayCommand AddAccountCommand { get; private set; } = null!;
    public RelayCommand CloseSignInCommand { get; private set; } = null!;
    public RelayCommand<string> SelectAccountCommand { get; private set; } = null!;
    public RelayCommand<string> RemoveAccountCommand { get; private set; } = null!;

    /// <summary>يطلبه من الواجهة: ضع المؤشر في حقل كلمة المرور.</summary>
    public event Action? SignInFocusRequested;

    /// <summary>
    /// This holds the accounts, their device keys and the current selection. PreviewAccounts
    /// replaces the whole list without saving it.
    /// </summary>
    private SavedAccountList _accounts = new();
    /// <summary>حسابات تدخلت كلمة مرورها على هذا الجهاز فقط ولا تبقى بعد الإغلاق.</summary>
    private readonly HashSet<string> _notRemembered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// RefreshAccounts rebuilds this collection from scratch every time, newest LastUsed first.
    /// Rows are never edited in place.
    /// </summary>
    public ObservableCollection<AccountRow> AccountRows { get; } = new();

    /// <summary>
    /// Sign-in form state. Remember defaults to true, so a new account is written to disk unless
    /// the user unticks it.
    /// </summary>
    string _signInName = "";
    bool _signInRemember = true;
    string _signInError = "";

    /// <summary>
    /// _addingAccount keeps the sign-in card open even when accounts exist. _loginOff is set when
    /// the server answers "off" and stays set for this session; it suppresses NeedsSignIn and the
    /// automatic card.
    /// </summary>
    bool _addingAccount;
    bool _loginOff;

    private void InitAccounts()
    {
        // Accounts are loaded before the account commands exist. The RefreshAccounts call at the
        // end publishes the loaded list and the sign-in state.
        _accounts = LauncherAccounts.Load();
        AccountButtonCommand = new RelayCommand(() => { IsAccountMenuOpen = !IsAccountMenuOpen; return Task.CompletedTask; });
        AddAccountCommand = new RelayCommand(() => { IsAccountMenuOpen = false; OpenSignIn(); return Task.CompletedTask; });
        CloseSignInCommand = new RelayCommand(() => { CloseSignIn(); return Task.CompletedTask; });
        SelectAccountCommand = new RelayCommand<string>(a =>
        {
            // The list is saved and the rows rebuilt only when Select returns true. The menu
            // closes in every case.
            if (_accounts.Select(a))
            {
                PersistAccounts();
                RefreshAccounts();
            }
            IsAccountMenuOpen = false;
        });
        // The menu closes before RemoveAccountAsync shows its confirmation dialog.
        RemoveAccountCommand = new RelayCommand<string>(a => { IsAccountMenuOpen = false; RemoveAccountAsync(a); });
        RefreshAccounts();
    }

    /// <summary>الحساب الجاري. يبقى حتى إن أُغلقت النافذة قبل اكتمال التجهيز.</summary>
    public SavedAccount? CurrentAccount => _accounts.SelectedAccount;

    /// <summary>
    /// This is true only when no account is selected and the server has not switched launcher
    /// sign-in off. Pressing play then goes to the sign-in card through EnsureAccount.
    /// </summary>
    public bool NeedsSignIn => CurrentAccount is null && !_loginOff;

    /// <summary>
    /// The picker appears only in Ready with an account selected. RaiseSignInState and
    /// RefreshConsole close the account menu whenever this turns false.
    /// </summary>
    public bool ShowAccountPicker => State == PatchState.Ready && CurrentAccount is not null;
    public string AccountButtonText => CurrentAccount?.Account ?? "";
    public string AccountButtonTip => "الحساب الذي تدخل به اللعبة (اضغط لتغييره أو إضافة حساب)";

    bool _isAccountMenuOpen;
    public bool IsAccountMenuOpen
    {
        get => _isAccountMenuOpen;
        set => Set(ref _isAccountMenuOpen, value);
    }

    /// <summary>
    /// Rows are ordered by LastUsed, newest first: an account used an hour ago lists above one used
    /// yesterday. The row whose name equals Selected, ignoring case, is marked. Every property that
    /// depends on the current account is then raised.
    /// </summary>
    private void RefreshAccounts()
    {
        AccountRows.Clear();
        foreach (var a in _accounts.Items.OrderByDescending(x => x.LastUsed))
            AccountRows.Add(new AccountRow(a.Account, string.Equals(a.Account, _accounts.Selected, StringComparison.OrdinalIgnoreCase)));
        OnPropertyChanged(nameof(CurrentAccount));
        OnPropertyChanged(nameof(AccountButtonText));
        OnPropertyChanged(nameof(PlateTipAccount));
        OnPropertyChanged(nameof(NewClientRowVisible));
        RaiseSignInState();
    }

    /// <summary>
    /// This remembers the last published IsSignInOpen, so IsSignInOpen and ShowNews are raised only
    /// when the value actually flips.
    /// </summary>
    private bool _signInShown;

    /// <summary>
    /// Central notifier for the sign-in and plate properties. Call it after any change to
    /// _addingAccount, _loginOff or the account list.
    /// </summary>
    private void RaiseSignInState()
    {
        bool shown = IsSignInOpen;
        if (shown != _signInShown)
        {
            _signInShown = shown;
            OnPropertyChanged(nameof(IsSignInOpen));
            OnPropertyChanged(nameof(ShowNews));
        }
        OnPropertyChanged(nameof(CanCancelSignIn));
        OnPropertyChanged(nameof(NeedsSignIn));
        OnPropertyChanged(nameof(ShowAccountPicker));
        OnPropertyChanged(nameof(MetaRightShown));
        OnPropertyChanged(nameof(MetaTipShown));
        OnPropertyChanged(nameof(PlateLabel));
        OnPropertyChanged(nameof(PlateShowsPlayIcon));
        OnPropertyChanged(nameof(PlateTip));
        if (!ShowAccountPicker) IsAccountMenuOpen = false;
    }

    /// <summary>
    /// Saves a copy without the session-only accounts. Accounts signed in with remember off live in
    /// memory but are never written to disk.
    /// </summary>
    private void PersistAccounts()
        => LauncherAccounts.Save(_accounts.CopyWithout(_notRemembered));

    /// <summary>
    /// Drops an account without asking and without signing it out on the server. It is used when
    /// the server has already declared the key signed out, changed or dead.
    /// </summary>
    private void ForgetAccount(string account)
    {
        _accounts.Remove(account);
        _notRemembered.Remove(account);
        PersistAccounts();
        RefreshAccounts();
    }

    /// <summary>
    /// The account is removed and saved locally before the server sign-out is awaited, so the local
    /// list is already updated whatever the sign-out call does.
    /// </summary>
    private async Task RemoveAccountAsync(string account)
    {
        var go = await ShowDialogAsync(new DialogModel
        {
            Title = "إزالة الحساب",
            Body = $"إزالة الحساب {account} من هذا الجهاز؟ ستحتاج إلى كلمة المرور لتضيفه من جديد.",
            PrimaryLabel = "إزالة", SecondaryLabel = "إلغاء", PrimaryIsDanger = true,
        });
        // Cancelling the dialog leaves the accounts untouched.
        if (!go) return;
        string? key = _accounts.Remove(account);
        _notRemembered.Remove(account);
        PersistAccounts();
        RefreshAccounts();
        // When Remove returns null there is no key to sign out, and the server call is skipped.
        if (key is not null)
            await _api.LauncherSignOutAsync(key, _cts.Token);
    }

    public string PlateTipAccount => CurrentAccount is { } a ? $"تدخل اللعبة بالحساب {a.Account}" : "";

    /// <summary>تظهر عند عدم وجود حساب محفوظ أو حين يضيف المستخدم حسابا آخر.</summary>
    public bool IsSignInOpen => _accounts.Items.Count == 0 && !_loginOff || _addingAccount;
    /// <summary>
    /// News and the sign-in card share the same space. News shows only while the card is closed.
    /// </summary>
    public bool ShowNews => !IsSignInOpen;
    /// <summary>
    /// Cancel is offered only when accounts already exist. A card opened because there is no
    /// account at all cannot be dismissed this way.
    /// </summary>
    public bool CanCancelSignIn => _addingAccount && _accounts.Items.Count > 0;

    public string SignInName
    {
        get => _signInName;
        set => Set(ref _signInName, value);
    }

    public bool SignInRemember
    {
        get => _signInRemember;
        set => Set(ref _signInRemember, value);
    }

    public string SignInError
    {
        get => _signInError;
        private set { if (Set(ref _signInError, value)) OnPropertyChanged(nameof(SignInHintShown)); }
    }

    /// <summary>
    /// The hint line shows only while there is no error text. The SignInError setter raises this
    /// property.
    /// </summary>
    public bool SignInHintShown => SignInError.Length == 0;

    bool _signInBusy;
    public bool SignInBusy
    {
        get => _signInBusy;
        // The button label and SignInIdle both derive from this flag, so the setter raises them
        // too.
        private set { if (Set(ref _signInBusy, value)) { OnPropertyChanged(nameof(SignInIdle)); OnPropertyChanged(nameof(SignInButtonLabel)); } }
    }

    public bool SignInIdle => !SignInBusy;
    public string SignInButtonLabel => SignInBusy ? "جار الدخول" : "دخول";

    /// <summary>
    /// Setting _addingAccount keeps the card up even when accounts exist. An optional message, such
    /// as the password-changed note from PrepareLoginAsync, is shown at once, and the view is asked
    /// to focus the password field.
    /// </summary>
    private void OpenSignIn(string? error = null)
    {
        SignInError = error ?? "";
        SignInBusy = false;
        _addingAccount = true;
        RaiseSignInState();
        SignInFocusRequested?.Invoke();
    }

    /// <summary>
    /// Clears adding mode and the error. If no account exists and sign-in is not off, IsSignInOpen
    /// stays true anyway.
    /// </summary>
    private void CloseSignIn()
    {
        _addingAccount = false;
        SignInError = "";
        RaiseSignInState();
    }

    /// <summary>
    /// The password comes straight from the view and is never stored in a property. Checks run
    /// locally before any network call, in this order: name shape, length, password shape, install
    /// id. Each failure sets SignInError and returns without contacting the server.
    /// </summary>
    public async Task SubmitSignInAsync(string password)
    {
        // A second submit while a request is pending is ignored.
        if (SignInBusy) return;

        string name = SignInName.Trim();
        if (!LauncherLogin.IsName(name))
        {
            SignInError = "اكتب اسم حسابك في اللعبة أو بريدك الإلكتروني.";
            return;
        }
        // Length is checked before IsPassword, so a 17-character password gets the specific
        // too-long message instead of the generic one.
        if (password.Length > 16)
        {
            SignInError = "كلمة المرور أطول من 16 حرفا، واللعبة لا تقبل أطول من ذلك.";
            return;
        }
        if (!LauncherLogin.IsPassword(password))
        {
            SignInError = "اكتب كلمة المرور (بلا مسافات).";
            return;
        }
        // A null install id stops sign-in with a local-storage error.
        string? installId = EacSession.GetOrCreateInstallId();
        if (installId is null)
        {
            SignInError = "تعذر حفظ بيانات المشغل على هذا الجهاز.";
            return;
        }

        // Busy covers the server call. The button label switches to the waiting text while it
        // runs.
        SignInBusy = true;
        SignInError = "";
        var r = await _api.LauncherSignInAsync(name, password, installId, _cts.Token);
        SignInBusy = false;

        // Success needs Ok, an account name and a key that passes IsDeviceKey. An Ok response with
        // a malformed key falls through to the error handling with r.Error.
        if (r.Ok && r.Account is not null && r.Key is { } key && LauncherLogin.IsDeviceKey(key))
        {
            AppLog.Write("[LA-01]");
            NewClientAccessStore.Record(r.Account, r.NewClient);
            // A non-null result from Upsert is signed out on the server in the background, only
            // after the new key is saved.
            string? replaced = _accounts.Upsert(r.Account, key, DateTimeOffset.UtcNow);
            // Remember decides membership in _notRemembered. PersistAccounts then leaves a
            // non-remembered account off disk, and Shutdown signs its key out.
            if (SignInRemember) _notRemembered.Remove(r.Account);
            else _notRemembered.Add(r.Account);
            PersistAccounts();
            RefreshAccounts();
            SignInName = "";
            if (replaced is not null) _ = _api.LauncherSignOutAsync(replaced, _cts.Token);
            CloseSignIn();
            return;
        }

        AppLog.Write(r.Error == "unreachable" ? "[LA-05]" : "[LA-02]");
        // "off" is sticky for the session. The card closes, NeedsSignIn becomes false, and the
        // game is started with its own login screen instead.
        if (r.Error == "off")
        {
            _loginOff = true;
            CloseSignIn();
            await ShowDialogAsync(new DialogModel
            {
                Title = "الدخول من المشغل متوقف",
                Body = "تسجيل الدخول من المشغل غير متاح الآن. اضغط «ابدأ اللعب» وادخل باسم حسابك وكلمة المرور في شاشة اللعبة.",
                PrimaryLabel = "حسنا",
            });
            return;
        }
        // Server error codes map to messages here. Any other code, including "unreachable", gets
        // the connection message.
        SignInError = r.Error switch
        {
            "credentials" => "اسم الحساب أو كلمة المرور غير صحيحة.",
            "locked" => "محاولات خاطئة كثيرة. حاول مرة أخرى بعد ربع ساعة.",
            "blocked" => "هذا الحساب محظور.",
            "not_allowed" => "لا يمكن لهذا الحساب دخول اللعبة.",
            "input" => "تحقق من اسم الحساب وكلمة المرور.",
            "rate" => "محاولات كثيرة من هذا الاتصال. انتظر بضع دقائق.",
            "pin" => "تعذر التحقق من هوية الخادم، فلم ترسل بياناتك.",
            _ => "تعذر الوصول إلى خادم الحسابات. تحقق من اتصالك وحاول مجددا.",
        };
    }

    /// <summary>
    /// Returns true when play may continue. Otherwise it opens the sign-in card, or refocuses the
    /// password field when the card is already open, and returns false so PlayAsync stops.
    /// </summary>
    private bool EnsureAccount()
    {
        if (!NeedsSignIn) return true;
        if (!IsSignInOpen) OpenSignIn();
        else SignInFocusRequested?.Invoke();
        return false;
    }

    /// <summary>
    /// Stop aborts this play attempt. Retry asks PlayAsync to start over after a route switch. Stop
    /// false with no Ticket means continue without a launcher login, and StartLoginFeed then does
    /// nothing.
    /// </summary>
    private sealed record LoginPrep(bool Stop, string? Account = null, string? Key = null, string? Ticket = null, int Ttl = 0, bool Retry = false);

    /// <summary>
    /// Asks for a ticket for the selected account, sending the integrity token as the version. With
    /// no account or no token it returns an empty non-stopping result, so the game starts without a
    /// ticket.
    /// </summary>
    private async Task<LoginPrep> PrepareLoginAsync(CancellationToken ct, bool relayRetry = false)
    {
        var acct = CurrentAccount;
        if (acct is null) return new LoginPrep(false);
        string? version = _integrity.Token;
        if (string.IsNullOrEmpty(version))
        {
            AppLog.Write("[LA-04]");
            return new LoginPrep(false);
        }

        var r = await _api.LauncherTicketAsync(acct.Key, version, ct);
        // On success the account's LastUsed is touched and saved, so it sorts first next time. The
        // new-client permission from the reply is also recorded.
        if (r.Ok && r.Ticket is not null && LauncherLogin.IsTicket(r.Ticket) && r.Account is not null)
        {
            AppLog.Write("[LA-03]");
            _accounts.Touch(acct.Account, DateTimeOffset.UtcNow);
            NewClientAccessStore.Record(acct.Account, r.NewClient);
            OnPropertyChanged(nameof(NewClientRowVisible));
            PersistAccounts();
            return new LoginPrep(false, r.Account, acct.Key, r.Ticket, r.Ttl);
        }

        AppLog.Write(r.Error == "unreachable" ? "[LA-05]" : "[LA-04]");
        // Only PlayAsync's current-client path passes relayRetry. After a successful route switch
        // it restarts the whole attempt; the new-client path never retries this way.
        if (relayRetry && r.Error == "unreachable" && LinkRoute.SwitchForRetry("[LK-19]"))
            return new LoginPrep(true, Retry: true);

        switch (r.Error)
        {
            case "off":
                // "off" lets the game start without a ticket.
                return new LoginPrep(false);
            // Both codes mean the stored key no longer works. The account is forgotten, its name
            // is prefilled, and the card opens with the matching note.
            case "signed_out":
            case "password_changed":
            {
                ForgetAccount(acct.Account);
                SignInName = acct.Account;
                string note = r.Error == "password_changed"
                    ? "تغيرت كلمة مرور هذا الحساب. سجل الدخول من جديد."
                    : "انتهى دخول هذا الحساب على هذا الجهاز. سجل الدخول من جديد.";
                OpenSignIn(note);
                return new LoginPrep(true);
            }
            case "blocked":
                await ShowDialogAsync(new DialogModel { Title = "الحساب محظور", Body = $"الحساب {acct.Account} محظور ولا يمكنه دخول اللعبة.", PrimaryLabel = "حسنا" });
                return new LoginPrep(true);
            case "not_allowed":
                await ShowDialogAsync(new DialogModel { Title = "تعذر الدخول", Body = $"لا يمكن للحساب {acct.Account} دخول اللعبة.", PrimaryLabel = "حسنا" });
                return new LoginPrep(true);
            case "rate":
                await ShowDialogAsync(new DialogModel { Title = "محاولات كثيرة", Body = "انتظر بضع دقائق ثم اضغط «ابدأ اللعب» مجددا.", PrimaryLabel = "حسنا" });
                return new LoginPrep(true);
            default:
                await ShowDialogAsync(new DialogModel { Title = "تعذر تسجيل الدخول", Body = "تعذر الوصول إلى خادم الحسابات. تحقق من اتصالك وحاول مجددا.", PrimaryLabel = "حسنا" });
                return new LoginPrep(true);
        }
    }

    /// <summary>يتوقف بلا إنذار عندما تُغلق اللعبة أو تُغلق نافذة المشغل.</summary>
    private void StartLoginFeed(LoginPrep login, string mapName, GameMode mode, Task gameExited)
    {
        // Without a ticket, account and key there is nothing to feed. This is the normal case when
        // sign-in is off or no account is selected.
        if (login.Ticket is null || login.Account is null || login.Key is null) return;
        // The mode goes in as a byte, 1 for PvP and 0 otherwise. The dead-key callback is
        // marshalled to the dispatcher before ForgetAccount runs, and it is skipped when there is
        // no application.
        var session = LoginFeed.Open(
            mapName, login.Account, login.Key, mode == GameMode.PvP ? (byte)1 : (byte)0,
            login.Ticket, login.Ttl, _api,
            dead => Application.Current?.Dispatcher.BeginInvoke(() => ForgetAccount(dead)));
        // When Open returns null, no feed runs. The feed task is not awaited here.
        session?.RunAsync(gameExited);
    }

    /// <summary>استدعاء تجريبي يعرض قائمة حسابات دون تغيير الحسابات المحفوظة.</summary>
    internal void PreviewAccounts(IEnumerable<string> names, string? selected)
    {
        // Only the in-memory list is replaced; nothing is saved. Each name gets a fresh key and a
        // LastUsed one minute later than the name before it, so the last name given sorts first in
        // the rows.
        _accounts = new SavedAccountList();
        var baseTime = DateTimeOffset.UtcNow;
        int step = 0;
        foreach (string name in names)
            _accounts.Upsert(name, LauncherLogin.NewDeviceKey(), baseTime.AddMinutes(step++));
        // A null selection leaves whatever the new list selects by default.
        if (selected is not null) _accounts.Select(selected);
        RefreshAccounts();
    }

    /// <summary>استدعاء تجريبي يعرض بطاقة الدخول دون تغيير الحسابات المحفوظة.</summary>
    internal void PreviewSignIn(bool open, string name, string error)
    {
        SignInName = name;
        // An empty error string opens the card without an error line.
        if (open) OpenSignIn(error.Length > 0 ? error : null);
        else CloseSignIn();
    }

    /// <summary>
    /// الحسابات التي تدخلت كلمة مرورها على هذا الجهاز لا تبقى بعد الإغلاق: يُسجَّل خروج مفتاحها
    /// من الخادم أيضا.
    /// </summary>
    private void SignOutSessionAccounts()
    {
        // Iterates over a snapshot of the names. Each sign-out blocks for at most 1.5 seconds, so
        // three session accounts can delay shutdown by about 4.5 seconds. Errors are ignored.
        foreach (string name in _notRemembered.ToList())
        {
            var acct = _accounts.Find(name);
            if (acct is not null)
            {
                try { _api.LauncherSignOutAsync(acct.Key, CancellationToken.None).Wait(1500); } catch { }
            }
        }
    }

    readonly LauncherConfig _cfg;
    readonly ApiClient _api;
    readonly PatchService _patch;
    readonly IntegrityGate _integrity;
    PatchManifest? _manifest;
    /// <summary>
    /// One source for the window's lifetime, cancelled only by Shutdown. The
    /// OperationCanceledException filters test it to tell shutdown apart from other cancellations.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Shared with every patch run. Shutdown and RunPatchAsync resume it, so no new run starts
    /// paused and a paused run is released at shutdown.
    /// </summary>
    readonly PauseGate _pause = new();
    /// <summary>
    /// Cleanup tasks of games started from this launcher. Every access takes a lock on the list.
    /// </summary>
    readonly List<Task> _games = new();
    /// <summary>
    /// Exists only during WaitToRetryAsync. PlayAsync cancels it to skip the countdown.
    /// </summary>
    CancellationTokenSource? _retryWait;

    /// <summary>
    /// Delays before automatic retries of a transient patch failure, indexed by the attempt count:
    /// 5, then 15, then 45 seconds.
    /// </summary>
    private static readonly int[] RetryDelaysSeconds = { 5, 15, 45 };
    /// <summary>
    /// PlateEnabled and PlayAsync both refuse a new launch once GamesRunning reaches this cap.
    /// </summary>
    private const int MaxGamesFromThisLauncher = 5;

    /// <summary>
    /// The saved mode is restored only when LauncherGuard reports a PvP game; otherwise the window
    /// starts in PvE.
    /// </summary>
    GameMode _mode = LauncherGuard.HasPvpGame ? GameModeStore.Load() : GameMode.PvE;
    public GameMode Mode
    {
        get => _mode;
        set
        {
            // PvP is coerced to PvE when it is unavailable. The value is saved only on a real
            // change, so setting the current mode writes nothing.
            if (value == GameMode.PvP && !PvpAvailable) value = GameMode.PvE;
            if (!Set(ref _mode, value)) return;
            GameModeStore.Save(value);
            OnPropertyChanged(nameof(ServerTitle));
            OnPropertyChanged(nameof(SwapLabel));
        }
    }

    public string ServerTitle => Mode == GameMode.PvP ? "سيرفر المعارك" : "سيرفر السراب";
    public string SwapLabel => Mode == GameMode.PvP ? "تبديل إلى سيرفر السراب" : "تبديل إلى سيرفر المعارك";

    ServerState _serverState;
    /// <summary>
    /// Set by StatusLoopAsync and PreviewServer. The setter also raises the maintenance-dependent
    /// console texts.
    /// </summary>
    public ServerState ServerState
    {
        get => _serverState;
        private set
        {
            if (Set(ref _serverState, value))
            {
                OnPropertyChanged(nameof(ServerWord));
                OnPropertyChanged(nameof(MetaRightShown));
                OnPropertyChanged(nameof(MetaTipShown));
                OnPropertyChanged(nameof(MaintenanceNote));
            }
        }
    }

    public string ServerWord => ServerState switch
    {
        ServerState.Online => "متصل",
        ServerState.Offline => "غير متصل",
        ServerState.Maintenance => "صيانة",
        ServerState.Unreachable => "تعذر الاتصال",
        _ => "جار الفحص",
    };

    PatchState _state;
    public PatchState State
    {
        get => _state;
        // Every real change refreshes the console and the pause and repair commands. Setting the
        // same state does nothing, so code that changes GamesRunning or accounts without a state
        // change calls RefreshConsole itself.
        private set { if (Set(ref _state, value)) { RefreshConsole(); PauseCommand.RaiseCanExecuteChanged(); RepairCommand.RaiseCanExecuteChanged(); } }
    }

    string _statusText = "جار الاتصال بخادم التحديث";
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    bool _showCheck;
    public bool ShowCheck { get => _showCheck; private set => Set(ref _showCheck, value); }

    string _percentText = "";
    public string PercentText { get => _percentText; private set => Set(ref _percentText, value); }
    public bool ShowPause => State is PatchState.Downloading or PatchState.Paused;
    public bool IsPaused => State == PatchState.Paused;

    double _progress;
    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    /// <summary>
    /// "run" while work is in progress, "done" in Ready or Starting, and "idle" otherwise, which
    /// covers Connecting, Failed and SelfUpdating.
    /// </summary>
    public string BarMode => State switch
    {
        PatchState.Checking or PatchState.Downloading or PatchState.Paused or PatchState.Retrying => "run",
        PatchState.Ready or PatchState.Starting => "done",
        _ => "idle",
    };

    string _metaRight = "";
    public string MetaRight
    {
        get => _metaRight;
        private set { if (Set(ref _metaRight, value)) OnPropertyChanged(nameof(MetaRightShown)); }
    }

    /// <summary>
    /// السيرفر في صيانة وتنطبق شروط اللعب منه: تظهر الملاحظة كاملة، وتتقلص حين تظهر
    /// خانة الحساب.
    /// </summary>
    public bool MaintenanceNote => ServerState == ServerState.Maintenance && State == PatchState.Ready;

    private const string MaintenanceFull = "السيرفر في صيانة الآن، قد يتعذر الدخول";

    /// <summary>
    /// In maintenance while Ready, the note replaces MetaRight. The short form is used when the
    /// account picker takes room, and the full text then moves to the tooltip through MetaTipShown.
    /// </summary>
    public string MetaRightShown => MaintenanceNote ? (ShowAccountPicker ? "صيانة: قد يتعذر الدخول" : MaintenanceFull) : MetaRight;
    public string MetaTipShown => MaintenanceNote && ShowAccountPicker ? MaintenanceFull : MetaTip;

    string _metaLeft = "";
    public string MetaLeft { get => _metaLeft; private set => Set(ref _metaLeft, value); }

    /// <summary>
    /// TrackGame raises this count and its continuation lowers it, clamped at zero.
    /// </summary>
    int _gamesRunning;
    /// <summary>استدعاء اللعبة مرة أخرى يفتح نسخة ثانية، فالرئيسي يعكس العدد.</summary>
    public int GamesRunning
    {
        get => _gamesRunning;
        private set
        {
            if (Set(ref _gamesRunning, value))
            {
                OnPropertyChanged(nameof(IsGameRunning));
                RefreshConsole();
            }
        }
    }
    public bool IsGameRunning => GamesRunning > 0;

    /// <summary>
    /// In Ready without an account the plate asks for sign-in. It stays enabled, so a press reaches
    /// EnsureAccount.
    /// </summary>
    public string PlateLabel => State switch
    {
        PatchState.Failed => "إعادة المحاولة",
        PatchState.Retrying => "إعادة المحاولة الآن",
        PatchState.Starting => "جار التشغيل",
        PatchState.Ready => NeedsSignIn ? "سجل الدخول أولا" : "ابدأ اللعب",
        _ => "ابدأ اللعب",
    };
    /// <summary>
    /// Retrying lets a press skip the countdown, and Failed lets it restart patching. In Ready with
    /// five games running it is false.
    /// </summary>
    public bool PlateEnabled => State switch
    {
        PatchState.Retrying or PatchState.Failed => true,
        PatchState.Ready => GamesRunning < MaxGamesFromThisLauncher,
        _ => false,
    };
    /// <summary>
    /// The play icon shows during patch progress and in Ready once signed in. Failed, Retrying and
    /// Starting show the label alone.
    /// </summary>
    public bool PlateShowsPlayIcon => State is PatchState.Connecting or PatchState.Checking or PatchState.Downloading or PatchState.Paused or PatchState.SelfUpdating
        || (State == PatchState.Ready && !NeedsSignIn);
    /// <summary>
    /// Arm order matters: the five-window message wins over the sign-in prompt.
    /// </summary>
    public string PlateTip => State switch
    {
        PatchState.Connecting or PatchState.Checking or PatchState.Downloading or PatchState.Paused => "انتظر انتهاء التحديث",
        PatchState.Ready when GamesRunning >= MaxGamesFromThisLauncher => "خمس نوافذ من اللعبة مفتوحة",
        PatchState.Ready when NeedsSignIn => "سجل الدخول بحسابك في اللعبة من النموذج أعلاه",
        PatchState.Ready => PlateTipAccount,
        _ => "",
    };

    /// <summary>
    /// Raises every State-derived property and re-queries PlayCommand. In Ready it also rewrites
    /// the status line from GamesRunning: 0 shows the up-to-date text with the check, 1 the running
    /// text, and 3 the running text with "(3)".
    /// </summary>
    private void RefreshConsole()
    {
        OnPropertyChanged(nameof(MaintenanceNote));
        OnPropertyChanged(nameof(MetaRightShown));
        OnPropertyChanged(nameof(MetaTipShown));
        OnPropertyChanged(nameof(ShowPause));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(BarMode));
        OnPropertyChanged(nameof(PlateLabel));
        OnPropertyChanged(nameof(PlateEnabled));
        OnPropertyChanged(nameof(PlateShowsPlayIcon));
        OnPropertyChanged(nameof(PlateTip));
        OnPropertyChanged(nameof(ShowAccountPicker));
        if (!ShowAccountPicker) IsAccountMenuOpen = false;
        PlayCommand.RaiseCanExecuteChanged();
        if (State == PatchState.Ready)
        {
            ShowCheck = !IsGameRunning;
            StatusText = IsGameRunning ? GamesRunning == 1 ? "اللعبة تعمل" : $"اللعبة تعمل ({GamesRunning})" : "اللعبة محدثة";
            PercentText = "";
        }
    }

    /// <summary>
    /// The first news item. NewsRows holds up to two more.
    /// </summary>
    NewsEntry? _newsFeature;
    public NewsEntry? NewsFeature
    {
        get => _newsFeature;
        private set { if (Set(ref _newsFeature, value)) OnPropertyChanged(nameof(HasNews)); }
    }
    public bool HasNews => NewsFeature is not null;

    public ObservableCollection<NewsEntry> NewsRows { get; } = new();

    bool _newsLoaded;
    public bool NewsLoaded { get => _newsLoaded; private set => Set(ref _newsLoaded, value); }

    /// <summary>استدعاء تجريبي لعرض الخبر عند وجوده دون الاعتماد على الخادم.</summary>
    internal void PreviewNews(NewsEntry feature, IEnumerable<NewsEntry> rows)
    {
        NewsFeature = feature;
        NewsRows.Clear();
        foreach (var r in rows) NewsRows.Add(r);
        NewsLoaded = true;
    }

    public RelayCommand PlayCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand RepairCommand { get; }
    public RelayCommand SwapServerCommand { get; }
    public RelayCommand<string> OpenUrlCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand CloseSettingsCommand { get; }

    /// <summary>
    /// All five tasks start before any is awaited. The status loop is left out of WhenAll because
    /// it runs until Shutdown and would keep this method pending for the launcher's whole life.
    /// </summary>
    public async Task InitializeAsync()
    {
        var status = StatusLoopAsync(_cts.Token);
        var news = LoadNewsAsync(_cts.Token);
        var patch = RunPatchAsync();
        var resolution = LoadResolutionAsync();
        var options = LoadOptionExtrasAsync();
        await Task.WhenAll(news, patch, resolution, options);
    }

    /// <summary>
    /// Session-only keys are signed out first. Then the token is cancelled and the pause gate
    /// resumed, so a run paused mid-download is released. The gate is disposed and the client lock
    /// released last.
    /// </summary>
    public void Shutdown()
    {
        SignOutSessionAccounts();
        _cts.Cancel();
        _pause.Resume();
        _integrity.Dispose();
        ResourceLock.Release();
    }

    /// <summary>
    /// Polls every 60 seconds until cancelled. A null status means Unreachable. Otherwise
    /// maintenance takes precedence, so Maintenance with Online set still shows maintenance. Other
    /// errors are logged, shown as Unreachable, and the loop continues.
    /// </summary>
    async Task StatusLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                ServerStatus? s = await _api.GetStatusAsync(ct);
                ServerState = s == null ? ServerState.Unreachable
                    : s.Maintenance ? ServerState.Maintenance
                    : s.Online ? ServerState.Online : ServerState.Offline;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { AppLog.Write("[MX-16]", ex); ServerState = ServerState.Unreachable; }
            try { await Task.Delay(TimeSpan.FromSeconds(60), ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// A date without an offset is read as UTC. Fresh means less than 7 days old and less than one
    /// day ahead: 3 days old counts, while 8 days old or 2 days ahead does not. An unparsable
    /// string is never fresh.
    /// </summary>
    internal static bool IsFresh(string date, DateTime nowUtc)
    {
        if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime d))
            return false;
        TimeSpan age = nowUtc - d;
        return age > TimeSpan.FromDays(-1) && age < TimeSpan.FromDays(7);
    }

    /// <summary>
    /// Takes at most three items: the first becomes the feature and the rest become rows, and only
    /// the first can be marked new. Rows appear before the picture is fetched. On error NewsLoaded
    /// is still set so the view leaves its loading state.
    /// </summary>
    private async Task LoadNewsAsync(CancellationToken ct)
    {
        try
        {
            IReadOnlyList<LauncherNewsItem> items = await _api.GetLauncherNewsAsync(ct);
            var rows = items.Take(3).Select((n, i) => new NewsEntry
            {
                Title = n.Title,
                DateLabel = ArabicDate(n.Date),
                Link = IsSafeLink(n.Link) ? n.Link! : NewsUrl,
                IsNew = i == 0 && IsFresh(n.Date, DateTime.UtcNow),
            }).ToList();

            NewsFeature = rows.FirstOrDefault();
            NewsRows.Clear();
            foreach (var r in rows.Skip(1)) NewsRows.Add(r);
            NewsLoaded = true;

            if (NewsFeature is { } top)
            {
                // items[0] is the feature's source, because the rows keep item order and
                // NewsFeature is non-null only when items has at least one entry.
                string? pic = items[0].Image;
                byte[]? data = string.IsNullOrWhiteSpace(pic) ? null : await _api.GetLauncherNewsImageAsync(pic, ct);
                // A missing image name, an empty download or undecodable bytes all end with the
                // default picture.
                top.Picture = Decode(data) ?? DefaultNewsPicture();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Write("[MX-17]", ex); NewsLoaded = true; }
    }

    /// <summary>
    /// The prefix test is ordinal and includes the trailing slash. A link differing only in case,
    /// or one pointing at another host, is rejected and replaced by NewsUrl.
    /// </summary>
    private static bool IsSafeLink(string? url) =>
        url != null && (url.StartsWith("https://gamesite.example/", StringComparison.Ordinal)
            || url.StartsWith("https://forum.gamesite.example/", StringComparison.Ordinal));

    /// <summary>
    /// OnLoad makes EndInit read the whole stream, so the MemoryStream is not needed afterwards.
    /// Freeze lets the image be used across threads. Corrupt data returns null instead of throwing.
    /// </summary>
    private static ImageSource? Decode(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>صورة افتراضية عندما لا يوجد خبر حديث أو تعذر تحميل الصورة.</summary>
    private static ImageSource DefaultNewsPicture()
    {
        // Loaded from the launcher assembly's embedded resources through a pack URI, then frozen
        // like decoded pictures.
        var img = new BitmapImage(new Uri("pack://application:,,,/Mirage.Launcher;component/Assets/Scene/news_default.jpg"));
        img.Freeze();
        return img;
    }

    /// <summary>
    /// Toggles only between Downloading and Paused; any other state is left alone. The speed text
    /// is cleared while paused.
    /// </summary>
    void TogglePause()
    {
        if (State == PatchState.Downloading)
        {
            _pause.Pause();
            AppLog.Write("[MX-10]");
            State = PatchState.Paused;
            StatusText = "التحديث متوقف مؤقتا";
            MetaLeft = "";
        }
        else if (State == PatchState.Paused)
        {
            _pause.Resume();
            AppLog.Write("[MX-11]");
            State = PatchState.Downloading;
            StatusText = "جار التحديث";
        }
    }

    /// <summary>
    /// Closes settings and clears the installed-files record for the client folder, then runs a
    /// full patch.
    /// </summary>
    private async Task RepairAsync()
    {
        IsSettingsOpen = false;
        InstalledFiles.Clear(_cfg.ClientDirectory);
        await RunPatchAsync();
    }

    /// <summary>
    /// The client lock is released so the patcher can write, and the pause gate is resumed so the
    /// run does not start paused. AfterPatch is queued in finally on success, failure or
    /// cancellation, and is not awaited.
    /// </summary>
    private async Task RunPatchAsync()
    {
        ResourceLock.Release();
        _pause.Resume();

        string effectsDirectory = _cfg.ClientDirectory;
        // قبل أول كتابة في ملفات العميل يرجع الخيارات الموروثة، وبعدها أيا كانت حالة ذلك الأمر.
        await Task.Run(() => EffectsSwitch.BeforePatch(effectsDirectory));
        try
        {
            await RunPatchPassesAsync();
        }
        finally
        {
            _ = Task.Run(() => EffectsSwitch.AfterPatch(effectsDirectory));
        }
    }

    /// <summary>
    /// محاولات التحديث والتحقق معا.
    /// </summary>
    private async Task RunPatchPassesAsync()
    {
        // Counts every pass, including passes that follow a route switch, and indexes
        // RetryDelaysSeconds.
        int attempt = 0;
        while (true)
        {
            // Each pass starts from a clean connecting console.
            State = PatchState.Connecting;
            StatusText = "جار الاتصال بخادم التحديث";
            ShowCheck = false;
            PercentText = "";
            Progress = 0;
            MetaRight = "";
            MetaLeft = "";
            MetaTip = "";

            var progress = new Progress<PatchProgress>(OnPatchProgress);
            try
            {
                // Runs on the thread pool. Progress<T> was created on this thread, so reports come
                // back through the captured context to OnPatchProgress.
                _manifest = await Task.Run(() => _patch.RunAsync(progress, _pause, _cts.Token), _cts.Token);

                // Self-update is skipped while a game runs. When a staged update applies, the app
                // shuts down with code 0 and the loop ends.
                if (!IsGameRunning)
                {
                    State = PatchState.SelfUpdating;
                    StatusText = "جار التحقق من تحديث المشغل";
                    PercentText = "";
                    if (await Task.Run(() => SelfUpdate.ApplyIfStaged()))
                    {
                        AppLog.Write("[SU-15]");
                        StatusText = "تم تحديث المشغل، تجري إعادة تشغيله";
                        Application.Current.Shutdown(0);
                        break;
                    }
                }
                CrashReporter.ClientVersion = _manifest.Version;

                // النسخة الجديدة تُنزَّل بعد تحديث الطبقة الحالية تماما، فالعميل الجديد يعتمد عليها.
                if (NewClientActive)
                    await RunSlicePassAsync(progress);
                // Reaching this line means the base pass succeeded. The new-client pass cannot
                // make it fail, because RunSlicePassAsync catches everything except shutdown.
                Progress = 100;
                MetaLeft = "";
                MetaRight = "آخر تحديث: " + ArabicDate(_manifest.CreatedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                State = PatchState.Ready;
                RefreshConsole();
                // يحجز العميل قبل التحقق، لأن من يعدل الحزمة بين الفحص والتشغيل يحصل على عميل معدل لا ملفاته.
                await Task.Run(() => ResourceLock.Acquire(_cfg.ClientDirectory));
                break;
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // Shutdown ends the loop quietly and leaves State as it was.
                break;
            }
            catch (Exception ex)
            {
                AppLog.Write("[MX-06]", ex);
                // Friendly decides whether a retry could help. A transient error first tries a
                // route switch and retries at once; otherwise it waits. With no alternate route,
                // three timeouts wait 5, 15 and 45 seconds, and a fourth ends in Failed.
                // Non-transient errors fail at once.
                var (title, body, transient) = Friendly(ex);
                MetaTip = body;
                if (transient && LinkRoute.SwitchForRetry("[LK-21]"))
                    MetaTip = "";
                else if (transient && attempt < RetryDelaysSeconds.Length)
                {
                    // False means shutdown, which ends patching without touching State.
                    if (!await WaitToRetryAsync(RetryDelaysSeconds[attempt], title)) return;
                }
                else
                {
                    State = PatchState.Failed;
                    StatusText = "تعذر التحديث";
                    PercentText = "";
                    MetaRight = title;
                    MetaLeft = "";
                    break;
                }
            }
            attempt++;
        }
    }

    /// <summary>
    /// النسخة الجديدة تُحدَّث بعد الطبقة الحالية، وسقوط تنزيلها لا يمنع اللعب بالنسخة الحالية.
    /// </summary>
    private async Task RunSlicePassAsync(IProgress<PatchProgress> progress)
    {
        // Cleared first, so a failed or cancelled pass never leaves a stale ready flag.
        _newClientReady = false;
        // Created once and reused. It targets the new client's folder, base URL and version list.
        _slicePatch ??= new PatchService(_cfg,
            () => NewClient.SliceBaseUrl(_cfg), NewClient.Directory(_cfg), NewClient.Versions(), null);
        State = PatchState.Connecting;
        StatusText = "جار تحديث العميل الجديد";
        AppLog.Write("[NC-01]");
        try
        {
            await Task.Run(() => _slicePatch.RunAsync(progress, _pause, _cts.Token), _cts.Token);
            // نجاح الدورة أهم من تحميل الطبقة: التحقق يمرر الملفات الحالية بلا تنزيل، فيبقى التحميل صفرا.
            _newClientReady = _slicePatch.LastPassComplete;
            AppLog.Write(_newClientReady ? "[NC-02]" : "[NC-03]");
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Shutdown is rethrown so RunPatchPassesAsync ends its loop.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures only set the tooltip. The current client stays playable and Ready is
            // still reached.
            AppLog.Write("[NC-03]", ex);
            MetaTip = "تعذر تحديث العميل الجديد، وسيعمل العميل الحالي.";
        }
    }

    /// <summary>
    /// Counts down one second at a time and updates the status, so 15 shows 15 down to 1. A
    /// PlayAsync cancel of _retryWait skips the rest and returns true. Shutdown also cancels the
    /// linked source and returns false.
    /// </summary>
    private async Task<bool> WaitToRetryAsync(int seconds, string reason)
    {
        State = PatchState.Retrying;
        MetaRight = reason;
        MetaLeft = "";
        _retryWait = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        try
        {
            _retrySeconds = seconds;
            while (_retrySeconds > 0)
            {
                StatusText = $"إعادة المحاولة بعد {_retrySeconds} ث";
                await Task.Delay(1000, _retryWait.Token);
                _retrySeconds--;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _retryWait.Dispose();
            _retryWait = null;
        }
        return !_cts.IsCancellationRequested;
    }

    private void OnPatchProgress(PatchProgress p)
    {
        // Reports are ignored once State has left the patching states, so a late report cannot
        // pull State back from Paused, Ready or Failed.
        if (State is not (PatchState.Connecting or PatchState.Checking or PatchState.Downloading)) return;
        switch (p.Phase)
        {
            case PatchPhase.Fetching:
                State = PatchState.Connecting;
                StatusText = "جار الاتصال بخادم التحديث";
                break;
            case PatchPhase.Checking:
                State = PatchState.Checking;
                StatusText = "جار فحص الملفات";
                // Zero totals show 0 instead of dividing by zero; 250 of 1000 files gives 25.
                double cp = p.FilesTotal == 0 ? 0 : 100.0 * p.FilesDone / p.FilesTotal;
                Progress = cp;
                PercentText = $"{(int)cp}٪";
                MetaRight = $"الملفات: {p.FilesDone} / {p.FilesTotal}";
                MetaLeft = "";
                break;
            case PatchPhase.Downloading:
                State = PatchState.Downloading;
                StatusText = "جار التحديث";
                double dp = p.BytesTotal == 0 ? 0 : 100.0 * p.BytesDone / p.BytesTotal;
                Progress = dp;
                PercentText = $"{(int)dp}٪";
                MetaRight = SizePair(p.BytesDone, p.BytesTotal);
                // Remaining bytes divided by the speed: 300 MB left at 2 MB/s is 150 seconds,
                // which Eta turns into two minutes.
                MetaLeft = p.BytesPerSecond <= 0
                    ? "جار الحساب"
                    : Speed(p.BytesPerSecond) + " · " + Eta(Math.Max(0, p.BytesTotal - p.BytesDone) / p.BytesPerSecond);
                break;
            case PatchPhase.Done:
                Progress = 100;
                break;
        }
    }

    /// <summary>
    /// Returns a title, a body and whether retrying may help. Case order matters: an
    /// HttpRequestException wrapping an AuthenticationException is matched before the general HTTP
    /// case, so identity failures are not retried.
    /// </summary>
    private (string Title, string Body, bool Transient) Friendly(Exception ex)
    {
        switch (ex)
        {
            case System.Security.SecurityException:
                return ("ملف التحديث غير موثوق، ولم يتغير شيء.", "أعد المحاولة لاحقا، وإن تكرر ذلك فتواصل مع الدعم.", false);
            case HttpRequestException h when h.InnerException is AuthenticationException:
                return ("تعذر التحقق من هوية خادم التحديث.", "لم ينزل أي ملف. أعد المحاولة لاحقا، وإن تكرر ذلك فتواصل مع الدعم.", false);
            case HttpRequestException:
            case TimeoutException:
                return ("تعذر الوصول إلى خادم التحديث.", "تحقق من اتصالك بالإنترنت ثم أعد المحاولة.", true);
            case UnauthorizedAccessException:
                return ("لا يمكن الكتابة في مجلد اللعبة.", "انقل مجلد اللعبة إلى سطح المكتب أو إلى قرص آخر، ثم أعد المحاولة.", false);
            case IOException io:
                // The low 16 bits of HResult carry the Win32 error code. 39 and 112 are the
                // disk-full codes, and 32 and 33 sharing and lock violations. Any other
                // IOException is treated as a dropped connection and retried.
                int code = io.HResult & 0xFFFF;
                if (code is 39 or 112)
                {
                    // Gigabytes still to download, at least 0.1. For example, 2,340,000,000 bytes
                    // shows 2.3.
                    double gb = Math.Max(0.1, _patch.LastBytesToDownload / 1e9);
                    return ($"لا توجد مساحة كافية (تحتاج نحو {gb:0.0} غيغابايت).", "أفرغ بعض المساحة على القرص ثم أعد المحاولة.", false);
                }
                if (code is 32 or 33)
                    return ("أحد ملفات اللعبة قيد الاستخدام.", "أغلق اللعبة ثم أعد المحاولة.", false);
                return ("انقطع الاتصال أثناء التنزيل.", "تحقق من اتصالك بالإنترنت ثم أعد المحاولة.", true);
            case InvalidDataException:
                return ("وصل ملف تالف من خادم التحديث.", "أعد المحاولة بعد قليل.", true);
            default:
                return ("تعذر التحديث.", "أعد المحاولة، وإن تكرر ذلك فتواصل مع الدعم.", false);
        }
    }

    /// <summary>
    /// Indexed by Month minus one in ArabicDate.
    /// </summary>
    static readonly string[] Months =
        { "يناير", "فبراير", "مارس", "أبريل", "مايو", "يونيو", "يوليو", "أغسطس", "سبتمبر", "أكتوبر", "نوفمبر", "ديسمبر" };

    private int _retrySeconds;

    /// <summary>
    /// The setter raises MetaTipShown, which shows this text unless the maintenance note takes the
    /// tooltip.
    /// </summary>
    string _metaTip = "";
    /// <summary>مهما كان السبب فالنتيجة واحدة. التفاصيل تبقى في سجل المشغل من دون أن تثقل الشاشة.</summary>
    public string MetaTip
    {
        get => _metaTip;
        private set { if (Set(ref _metaTip, value)) OnPropertyChanged(nameof(MetaTipShown)); }
    }

    private static readonly TimeSpan SessionRefreshInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Every ten minutes while the game runs, this asks the integrity gate for a fresh token and
    /// pushes it into the game's feed. Racing the delay against gameExited ends the loop as soon as
    /// the game closes. A disposed feed ends the loop; other errors are logged.
    /// </summary>
    private async Task RefreshSessionTokenLoopAsync(SessionTokenFeed feed, Task gameExited, PatchManifest? manifest, CancellationToken ct)
    {
        try
        {
            while (!gameExited.IsCompleted)
            {
                if (await Task.WhenAny(Task.Delay(SessionRefreshInterval, ct), gameExited).ConfigureAwait(false) == gameExited)
                    break;
                string? fresh = await _integrity.RefreshTokenAsync(_cfg.ClientDirectory, manifest, ct).ConfigureAwait(false);
                if (fresh is not null && !gameExited.IsCompleted)
                {
                    try
                    {
                        if (feed.Update(fresh))
                            AppLog.Write("[AT-05]");
                    }
                    catch (ObjectDisposedException) { return; }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Write("[AT-06]", ex); }
    }

    /// <summary>
    /// A plate press means different things by state: skip a retry countdown, restart a failed
    /// patch, or launch. Launching needs Ready, a manifest, room under the cap and an account
    /// unless sign-in is off.
    /// </summary>
    private async Task PlayAsync()
    {
        if (State == PatchState.Retrying) { _retryWait?.Cancel(); return; }
        if (State == PatchState.Failed) { await RunPatchAsync(); return; }
        if (State != PatchState.Ready || _manifest is null || GamesRunning >= MaxGamesFromThisLauncher) return;
        if (!EnsureAccount()) return;

        State = PatchState.Starting;
        StatusText = "جار تشغيل اللعبة";
        ShowCheck = false;

        try
        {
            // The current client is used unless the new client is enabled, allowed for the
            // account, and its last pass completed.
            bool currentClient = !NewClientActive || !_newClientReady;
            if (currentClient)
            {
                StatusText = "جار فحص الاتصال";
                string gateHost = GameLauncher.GateHostFromArguments(_cfg.GameArguments);
                // A route is chosen only for the current client, using the gate host taken from
                // the game arguments.
                await Task.Run(() => LinkRoute.ChooseForGame(_cfg, gateHost), _cts.Token);
                StatusText = "جار تشغيل اللعبة";
            }
            var verdict = await Task.Run(() => _integrity.CheckAsync(_cfg.ClientDirectory, _manifest, _cts.Token), _cts.Token);

            // When the integrity server was unreachable and SwitchForRetry succeeds, the attempt
            // restarts from Ready through a recursive call.
            if (currentClient && _integrity.LastUnreachable
                && LinkRoute.SwitchForRetry("[LK-18]"))
            {
                State = PatchState.Ready;
                await PlayAsync();
                return;
            }

            // Damaged files trigger a full patch instead of a launch. The user presses play again
            // after it finishes.
            if (verdict.NeedsRepair)
            {
                AppLog.Write("[MX-12]");
                await RunPatchAsync();
                return;
            }
            // A refusal returns to Ready. An outdated or damaged launcher offers the download
            // page; anything else shows a generic message.
            if (!verdict.MayPlay)
            {
                State = PatchState.Ready;
                if (_integrity.LastReason == "launcher-hash-mismatch")
                {
                    AppLog.Write("[AT-12]");
                    var go = await ShowDialogAsync(new DialogModel
                    {
                        Title = "المشغل قديم",
                        Body = "أغلق المشغل وافتحه من جديد ليحدث نفسه. وإن تكرر ذلك فنزل أحدث نسخة من الموقع.",
                        PrimaryLabel = "تنزيل المشغل", SecondaryLabel = "حسنا"
                    });
                    if (go) GameLauncher.OpenUrl(LauncherDownloadUrl);
                }
                else if (_integrity.LastDamaged)
                {
                    var go = await ShowDialogAsync(new DialogModel
                    {
                        Title = "المشغل تالف",
                        Body = "لا يمكن للمشغل أن يتحقق من ملفاته. نزل المشغل من جديد من الموقع.",
                        PrimaryLabel = "تنزيل المشغل", SecondaryLabel = "إغلاق"
                    });
                    if (go) GameLauncher.OpenUrl(LauncherDownloadUrl);
                }
                else
                    await ShowDialogAsync(new DialogModel
                    {
                        Title = "تعذر بدء اللعبة",
                        Body = "تعذر التحقق من ملفات اللعبة. أعد المحاولة بعد قليل، وإن تكرر ذلك فتواصل مع الدعم.",
                        PrimaryLabel = "حسنا"
                    });
                return;
            }

            if (NewClientActive)
            {
                if (_newClientReady)
                {
                    if (NewClientCheck.FailedBefore())
                        MetaTip = "النسخة الجديدة لم تعمل على هذا الجهاز آخر مرة.";
                    await PlayNewClientAsync();
                    return;
                }
                AppLog.Write("[NC-09]");
                MetaTip = "العميل الجديد لم يكتمل تحديثه، فيعمل العميل الحالي.";
            }

            // PvP is used only when available, whatever Mode holds.
            var mode = PvpAvailable ? Mode : GameMode.PvE;
            if (!LauncherGuard.SelectGame(mode))
            {
                State = PatchState.Ready;
                await ShowDialogAsync(new DialogModel
                {
                    Title = "تعذر تجهيز اللعبة",
                    Body = mode == GameMode.PvP
                        ? "تعذر تجهيز سيرفر المعارك. جرب سيرفر السراب أو أعد فتح المشغل."
                        : "تعذر تجهيز اللعبة. أعد فتح المشغل.",
                    PrimaryLabel = "حسنا"
                });
                return;
            }

            // Missing PvP settings files are filled in before a PvP launch.
            if (mode == GameMode.PvP)
                await Task.Run(() => PvpSettingsFiles.FillMissing(_cfg.ClientDirectory));

            // The callback switches the status text to the install message when VcRuntime invokes
            // it.
            var runtime = await VcRuntime.EnsureAsync(_cfg.ClientDirectory, () => StatusText = "جار تثبيت مكون ويندوز اللازم للحماية من الغش", _cts.Token);
            if (!runtime.MayPlay)
            {
                State = PatchState.Ready;
                if (runtime.NeedsRestart)
                    await ShowDialogAsync(new DialogModel
                    {
                        Title = "أعد تشغيل ويندوز",
                        Body = "ثبت المشغل مكونا يحتاجه ويندوز للحماية من الغش، لكنه لا يعمل قبل إعادة تشغيل الجهاز. أعد تشغيل ويندوز ثم افتح المشغل واضغط «ابدأ اللعب».",
                        PrimaryLabel = "حسنا"
                    });
                else
                {
                    bool go = await ShowDialogAsync(new DialogModel
                    {
                        Title = "ينقص ويندوز مكون مطلوب",
                        Body = "تحتاج الحماية من الغش إلى حزمة Microsoft Visual C++ بنسخة 32 بت، وتعذر تثبيتها تلقائيا. نزلها من موقع مايكروسوفت وثبتها، ثم أعد تشغيل ويندوز وافتح المشغل من جديد.",
                        PrimaryLabel = "تنزيل الحزمة", SecondaryLabel = "إغلاق"
                    });
                    if (go) GameLauncher.OpenUrl("https://aka.ms/vs/17/release/vc_redist.x86.exe");
                }
                return;
            }

            StatusText = "جار تشغيل اللعبة";

            // The ticket is requested only after integrity, runtime and route checks, right before
            // anti-cheat preparation.
            var login = await PrepareLoginAsync(_cts.Token, relayRetry: true);
            if (login.Retry)
            {
                State = PatchState.Ready;
                await PlayAsync();
                return;
            }
            if (login.Stop)
            {
                State = PatchState.Ready;
                return;
            }

            string effectsDirectory = _cfg.ClientDirectory;
            await Task.Run(() => EffectsSwitch.Settle(effectsDirectory));

            // A token failure with a switchable route restarts the attempt. Any other failure,
            // when anti-cheat is required, stops with a dialog. When it is not required, the game
            // starts even if preparation failed.
            bool eacReady = await EacSession.PrepareAsync(_cfg, _integrity.Token, _cts.Token);
            if (EacSession.Required && !eacReady && EacSession.LastTokenFailed
                && LinkRoute.SwitchForRetry("[LK-20]"))
            {
                State = PatchState.Ready;
                await PlayAsync();
                return;
            }
            if (EacSession.Required && !eacReady)
            {
                AppLog.Write("[EAC-15]");
                State = PatchState.Ready;
                await ShowDialogAsync(new DialogModel
                {
                    Title = "تعذر تجهيز الحماية من الغش",
                    Body = "تحقق من اتصالك بالإنترنت ثم أعد المحاولة. وإن تكرر ذلك فتواصل مع الدعم.",
                    PrimaryLabel = "حسنا",
                });
                return;
            }

            GameLauncher.Launch launch;
            try
            {
                launch = await GameLauncher.StartAsync(_cfg, _integrity.Token, _cts.Token);
            }
            finally
            {
                // The session is cleared after StartAsync whether it succeeded or threw, but only
                // if preparation had succeeded.
                if (eacReady)
                    EacSession.Clear();
            }

            // The game is tracked before any feed starts, and both feeds stop on the same cleanup
            // task.
            TrackGame(launch.Cleanup);
            if (launch.TokenFeed is { } tokenFeed)
                StartLoginFeed(login, tokenFeed.MapName, mode, launch.Cleanup);
            if (launch.TokenFeed is { } tkFeed)
                _ = RefreshSessionTokenLoopAsync(tkFeed, launch.Cleanup, _manifest, _cts.Token);

            State = PatchState.Ready;
            RefreshConsole();
            // The window is hidden, and the app shuts down once this game's cleanup completes. The
            // continuation runs on the thread pool, hence Dispatcher.Invoke.
            if (_cfg.CloseOnLaunch)
            {
                Application.Current.MainWindow?.Hide();
                _ = launch.Cleanup.ContinueWith(_ => Application.Current.Dispatcher.Invoke(Application.Current.Shutdown),
                    CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }
        catch (EacStartException ex)
        {
            // The refusal is reported first. ServiceProblem then picks between the
            // administrator-rights advice and the restart advice.
            EacSession.ReportRefused(ex);
            State = PatchState.Ready;
            await ShowDialogAsync(ex.ServiceProblem
                ? new DialogModel
                {
                    Title = "تعذر تثبيت الحماية من الغش",
                    Body = "أغلق المشغل، ثم شغله بصلاحيات المسؤول واضغط «ابدأ اللعب». وإن استمرت المشكلة فأعد تشغيل ويندوز مرة واحدة وحاول مجددا، ثم تواصل مع الدعم.",
                    PrimaryLabel = "حسنا",
                }
                : new DialogModel
                {
                    Title = "لم تبدأ الحماية من الغش",
                    Body = "إذا ثبتها للتو فأعد تشغيل ويندوز وحاول مجددا، وإلا فأغلق مشغلات الألعاب الأخرى وحاول مجددا، ثم تواصل مع الدعم.",
                    PrimaryLabel = "حسنا",
                });
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Other failures are worded by Friendly, ignoring its transient flag, and the plate
            // returns to Ready.
            AppLog.Write("[MX-07]", ex);
            State = PatchState.Ready;
            var (title, body, _) = Friendly(ex);
            await ShowDialogAsync(new DialogModel { Title = "تعذر تشغيل اللعبة", Body = title + " " + body, PrimaryLabel = "حسنا" });
        }
    }

    /// <summary>
    /// Set only by a completed slice pass. It is cleared when a pass starts, when the new client is
    /// switched off, and after the GPU dialog.
    /// </summary>
    private bool _newClientReady;
    private PatchService? _slicePatch;

    /// <summary>
    /// Follows the current-client launch but skips route choice, SelectGame, runtime and
    /// anti-cheat, and has no route retry for the ticket. A ticket reply that withdraws access
    /// turns NewClientRowVisible false here, so the next press uses the current client.
    /// </summary>
    private async Task PlayNewClientAsync()
    {
        var mode = PvpAvailable ? Mode : GameMode.PvE;
        var login = await PrepareLoginAsync(_cts.Token);
        if (login.Stop) { State = PatchState.Ready; return; }

        // التذكرة تكشف أن العميل لم يعد مسموحا لهذا الحساب: يُنبَّه ويعمل العميل الحالي في المرة التالية.
        if (!NewClientRowVisible)
        {
            MetaTip = "العميل الجديد لم يعد متاحا لهذا الحساب. اضغط «ابدأ اللعب» مجددا لتلعب بالنسخة الحالية.";
            State = PatchState.Ready;
            return;
        }

        GameLauncher.Launch launch;
        try
        {
            string gateHost = GameLauncher.GateHostFromArguments(_cfg.GameArguments);
            string args = NewClient.Arguments(_cfg, mode, gateHost);

            launch = await GameLauncher.StartPlainAsync(
                _cfg, NewClient.Directory(_cfg), "MirageClient.exe", args, mode, _integrity.Token, _cts.Token,
                verdict =>
                {
                    // The health callback can arrive off the UI thread, so the GPU dialog is
                    // queued on the dispatcher.
                    if (verdict == NewClientHealth.Verdict.RendererFailed)
                        Application.Current?.Dispatcher.BeginInvoke(ShowNewClientGpuDialogAsync);
                });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logged, then rethrown to PlayAsync, which shows the launch-failure dialog.
            AppLog.Write("[NC-10]", ex);
            throw;
        }

        AppLog.Write("[NC-08]");
        TrackGame(launch.Cleanup);

        if (launch.TokenFeed is { } feed)
        {
            StartLoginFeed(login, feed.MapName, mode, launch.Cleanup);
            _ = RefreshSessionTokenLoopAsync(feed, launch.Cleanup, _manifest, _cts.Token);
        }

        State = PatchState.Ready;
        RefreshConsole();
        if (_cfg.CloseOnLaunch)
        {
            Application.Current.MainWindow?.Hide();
            _ = launch.Cleanup.ContinueWith(_ => Application.Current.Dispatcher.Invoke(Application.Current.Shutdown),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// The primary button opens a driver page for the detected adapters and keeps the setting. The
    /// secondary button turns the new client off in storage and in memory, so the next press uses
    /// the current client.
    /// </summary>
    private async Task ShowNewClientGpuDialogAsync()
    {
        bool update = await ShowDialogAsync(new DialogModel
        {
            Title = "بطاقة الرسوميات لا تدعم النسخة الجديدة",
            Body = "لم تستطع النسخة الجديدة من اللعبة تشغيل الرسوميات على هذا الجهاز. حدث تعريف بطاقة الرسوميات ثم أعد المحاولة، أو العب بالنسخة الحالية.",
            PrimaryLabel = "تحديث التعريف",
            SecondaryLabel = "اللعب بالنسخة الحالية",
        });
        if (update)
        {
            GameLauncher.OpenUrl(NewClientHealth.DriverPage(NewClientCheck.AdapterNames()));
            return;
        }
        NewClient.Save(false);
        _savedNewClient = false;
        _newClientReady = false;
        NewClientOn = false;
        AppLog.Write("[NC-06]");
        MetaTip = "أطفئ العميل الجديد على هذا الجهاز، فيعمل العميل الحالي.";
    }

    /// <summary>
    /// Runs after the new client is switched on in settings while Ready and idle. Shutdown ends
    /// quietly; otherwise the console returns to Ready at 100 even if the pass failed, since
    /// failures only set MetaTip.
    /// </summary>
    private async Task RunNewClientUpdateNowAsync()
    {
        try
        {
            await RunSlicePassAsync(new Progress<PatchProgress>(OnPatchProgress));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        Progress = 100;
        State = PatchState.Ready;
        RefreshConsole();
    }

    /// <summary>كل لعبة من هذا المشغل تحسب خروجها من نفسها، لا من عداد يحفظ أو يخرب.</summary>
    private void TrackGame(Task cleanup)
    {
        // The count rises on the caller's thread. The continuation lowers it on the dispatcher,
        // and is skipped when no application exists.
        lock (_games) _games.Add(cleanup);
        GamesRunning++;
        cleanup.ContinueWith(
            _ => Application.Current?.Dispatcher.Invoke(() =>
            {
                lock (_games) _games.Remove(cleanup);
                GamesRunning = Math.Max(0, GamesRunning - 1);
            }),
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Once set, the next close request passes without asking again.
    /// </summary>
    bool _closeConfirmed;

    /// <summary>
    /// Returns false and starts a question when a game runs or patching is checking, downloading or
    /// paused. The window then closes later through closeWindow if confirmed. A running download is
    /// paused during the question and resumed on cancel only if it is still paused.
    /// </summary>
    public bool CanCloseNow(Action closeWindow)
    {
        if (_closeConfirmed) return true;
        if (IsGameRunning)
        {
            AskThenCloseAsync(new DialogModel
            {
                Title = "اللعبة تعمل الآن",
                Body = "إغلاق المشغل يغلق اللعبة أيضا. هل تريد إغلاقهما؟",
                PrimaryLabel = "إغلاق المشغل واللعبة", SecondaryLabel = "إبقاء المشغل مفتوحا",
                PrimaryIsDanger = true
            }, closeWindow);
            return false;
        }
        if (State is PatchState.Checking or PatchState.Downloading or PatchState.Paused)
        {
            bool wasDownloading = State == PatchState.Downloading;
            if (wasDownloading) TogglePause();
            AskThenCloseAsync(new DialogModel
            {
                Title = "إيقاف التحديث؟",
                Body = "التحديث لم ينته بعد. إذا أغلقت المشغل الآن يكمل التحديث من حيث توقف عند فتحه مرة أخرى.",
                PrimaryLabel = "إغلاق المشغل", SecondaryLabel = "متابعة التحديث"
            }, closeWindow, () => { if (wasDownloading && State == PatchState.Paused) TogglePause(); });
            return false;
        }
        return true;
    }

    private async Task AskThenCloseAsync(DialogModel d, Action closeWindow, Action? onCancel = null)
    {
        if (await ShowDialogAsync(d)) { _closeConfirmed = true; closeWindow(); }
        else onCancel?.Invoke();
    }

    DialogModel? _dialog;
    public DialogModel? Dialog
    {
        get => _dialog;
        private set { if (Set(ref _dialog, value)) OnPropertyChanged(nameof(IsDialogOpen)); }
    }
    public bool IsDialogOpen => Dialog is not null;
    public RelayCommand DialogPrimaryCommand { get; }
    public RelayCommand DialogSecondaryCommand { get; }
    public RelayCommand CopyDialogCodeCommand { get; }

    /// <summary>أكثر من نافذة مرة واحدة كانت تتنقل تحت الفأرة وتضغط «إلغاء» من لم يقصدها.</summary>
    public Task<bool> ShowDialogAsync(DialogModel d)
    {
        // Shows the dialog at once when none is open; otherwise it is queued. Each caller awaits
        // its own model's Done, so answers reach callers in first-in, first-out order.
        if (Dialog is null)
            Dialog = d;
        else
            _dialogQueue.Enqueue(d);
        return d.Done.Task;
    }

    public void CloseDialog(bool primary)
    {
        var d = Dialog;
        if (d is null) return;
        // The next queued dialog is shown before the closed one's result is set, so the awaiting
        // caller resumes with the next dialog already in place.
        Dialog = _dialogQueue.Count > 0 ? _dialogQueue.Dequeue() : null;
        d.Done.TrySetResult(primary);
    }

    /// <summary>
    /// رسالة من تشغيلة سابقة. تُظهر النافذة إن كانت مخفية ثم تعرض الرسالة.
    /// </summary>
    private Task ShowCrashNoticeAsync(string title, string body, string? code)
    {
        var window = Application.Current?.MainWindow;
        // The window is shown and activated first, since CloseOnLaunch may have hidden it.
        if (window is not null && !window.IsVisible)
        {
            window.Show();
            window.Activate();
        }
        return ShowDialogAsync(new DialogModel
        {
            Title = title,
            Body = body,
            Code = code,
            PrimaryLabel = "حسنا",
        });
    }

    bool _isSettingsOpen;

    readonly Queue<DialogModel> _dialogQueue = new();
    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        set
        {
            // Only opening resets values; closing keeps edits. Each open reloads the launcher
            // choices from their saved values and discards unapplied edits. Game option values
            // such as resolution, shadows and volumes are not reset here.
            if (!Set(ref _isSettingsOpen, value) || !value) return;
            SettingsApplyMessage = "";
            LauncherMotion = MotionEnabled;
            FrameRateChoice = _savedFrameRate;
            ReduceEffects = _savedReduceEffects;
            NewClientOn = _savedNewClient;
            AltConnection = _savedAltConnection;
        }
    }

    private string _selectedSettingsTab = "display";

    public RelayCommand ApplySettingsCommand { get; }
    public RelayCommand<string> SelectSettingsTabCommand { get; }
    public RelayCommand<string> SetShadowLevelCommand { get; }

    /// <summary>تبويب مفتوح في عرض الإعدادات.</summary>
    public string SelectedSettingsTab
    {
        get => _selectedSettingsTab;
        set
        {
            if (Set(ref _selectedSettingsTab, value))
            {
                OnPropertyChanged(nameof(SettingsFileHint));
            }
        }
    }
    /// <summary>
    /// Initialized before the constructor body, which copies it into _motionEnabled.
    /// </summary>
    bool _launcherMotion = Mirage.Launcher.Services.LauncherMotion.Load();

    public bool LauncherMotion { get => _launcherMotion; set => Set(ref _launcherMotion, value); }
    bool _motionEnabled;
    public bool MotionEnabled { get => _motionEnabled; private set => Set(ref _motionEnabled, value); }

    /// <summary>
    /// Each _saved field holds the stored value and the matching property holds the edit.
    /// ApplySettingsAsync writes a launcher setting only when the two differ.
    /// </summary>
    int _savedFrameRate = FrameRateCap.Load();
    int _frameRateChoice;
    public int FrameRateChoice { get => _frameRateChoice; set => Set(ref _frameRateChoice, value); }

    bool _savedReduceEffects = EffectsSwitch.Load();
    bool _reduceEffects;
    public bool ReduceEffects { get => _reduceEffects; set => Set(ref _reduceEffects, value); }
    bool _savedNewClient = NewClient.Load();
    bool _newClientOn;
    public bool NewClientOn { get => _newClientOn; set => Set(ref _newClientOn, value); }

    bool _savedAltConnection = LinkRoute.LoadAlways();
    bool _altConnection;
    public bool AltConnection { get => _altConnection; set => Set(ref _altConnection, value); }

    /// <summary>
    /// A preview override wins; otherwise the access store decides for the current account name,
    /// which may be null.
    /// </summary>
    public bool NewClientRowVisible => _previewNewClientRow
        ?? NewClientAccessStore.Allowed(CurrentAccount?.Account);

    /// <summary>
    /// The new client is used only when it is switched on and the current account is allowed it.
    /// </summary>
    private bool NewClientActive => _savedNewClient && NewClientRowVisible;
    ResolutionOption? _selectedResolution;
    public ResolutionOption? SelectedResolution { get => _selectedResolution; set => Set(ref _selectedResolution, value); }
    /// <summary>
    /// ليس لدى كل جهاز كل نسبة، لذا القائمة تابعة للأنماط المعلنة من النظام.
    /// </summary>
    public ObservableCollection<ResolutionOption> AvailableResolutions { get; } = new();

    string _settingsApplyMessage = "";
    public string SettingsApplyMessage { get => _settingsApplyMessage; private set => Set(ref _settingsApplyMessage, value); }

    short _shadowLevel;
    public short ShadowLevel { get => _shadowLevel; set => Set(ref _shadowLevel, value); }
    bool _characterOutline;
    public bool CharacterOutline { get => _characterOutline; set => Set(ref _characterOutline, value); }
    bool _antialiasing;
    public bool Antialiasing { get => _antialiasing; set => Set(ref _antialiasing, value); }
    bool _glowEffect;
    public bool GlowEffect { get => _glowEffect; set => Set(ref _glowEffect, value); }
    bool _fullscreen;
    public bool Fullscreen { get => _fullscreen; set => Set(ref _fullscreen, value); }
    bool _showInterface;
    public bool ShowInterface { get => _showInterface; set => Set(ref _showInterface, value); }
    bool _screenVibration;
    public bool ScreenVibration { get => _screenVibration; set => Set(ref _screenVibration, value); }
    bool _characterEffect;
    public bool CharacterEffect { get => _characterEffect; set => Set(ref _characterEffect, value); }

    int _masterVolume;
    public int MasterVolume { get => _masterVolume; set => Set(ref _masterVolume, value); }
    int _musicVolume;
    public int MusicVolume { get => _musicVolume; set => Set(ref _musicVolume, value); }
    int _effectsVolume;
    public int EffectsVolume { get => _effectsVolume; set => Set(ref _effectsVolume, value); }
    int _environmentVolume;
    public int EnvironmentVolume { get => _environmentVolume; set => Set(ref _environmentVolume, value); }

    bool _hasSavedSettingsFile;
    public bool HasSavedSettingsFile
    {
        get => _hasSavedSettingsFile;
        private set { if (Set(ref _hasSavedSettingsFile, value)) OnPropertyChanged(nameof(SettingsFileHint)); }
    }

    /// <summary>استدعاء اختبار: يحدد الحالة المرئية في الإعدادات بلا تشغيل اللعبة أو الخادم.</summary>
    internal bool? PreviewPvp { get; set; }
    /// <summary>
    /// A preview value overrides the LauncherGuard check.
    /// </summary>
    public bool PvpAvailable => PreviewPvp ?? LauncherGuard.HasPvpGame;

    /// <summary>
    /// The launcher tab always gets its own hint. Other tabs show a different hint depending on
    /// whether a settings file was read or saved.
    /// </summary>
    public string SettingsFileHint => SelectedSettingsTab == "launcher"
        ? "يتغير المشغل فور الحفظ، ويبقى اختيارك في كل مرة تفتحه."
        : HasSavedSettingsFile
            ? "تطبق الإعدادات عند تشغيل اللعبة في المرة القادمة."
            : "لا يوجد ملف إعدادات محفوظ بعد في هذا المجلد؛ هذه قيم بداية، ويحفظها زر الحفظ.";

    /// <summary>
    /// Modes are read on the pool and the collection is filled on the dispatcher. The saved
    /// resolution is matched by width and height; if the display does not list it, an extra option
    /// keeps the saved value selectable. Without a saved value, the first listed mode is chosen.
    /// </summary>
    async Task LoadResolutionAsync()
    {
        try
        {
            IReadOnlyList<(int Width, int Height)> modes = await Task.Run(() => DisplayResolutions.GetSupportedResolutions(null)).ConfigureAwait(false);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                AvailableResolutions.Clear();
                foreach (var (w, h) in modes) AvailableResolutions.Add(new ResolutionOption(w, h));
            });

            var saved = OptionMco.ReadResolution(_cfg.ClientDirectory);
            var initial = saved is { } s
                ? AvailableResolutions.FirstOrDefault(r => r.Width == s.Item1 && r.Height == s.Item2)
                  ?? new ResolutionOption(s.Item1, s.Item2)
                : AvailableResolutions.FirstOrDefault();
            await Application.Current.Dispatcher.InvokeAsync(() => SelectedResolution = initial);
        }
        catch (Exception ex) { AppLog.Write("[MX-04]", ex); }
    }

    /// <summary>
    /// Either file alone marks HasSavedSettingsFile. A missing file leaves its properties at their
    /// defaults.
    /// </summary>
    async Task LoadOptionExtrasAsync()
    {
        try
        {
            var e = await Task.Run(() => OptionMco.ReadExtras(_cfg.ClientDirectory)).ConfigureAwait(false);
            if (e is { } extras)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ShadowLevel = extras.CharacterShadow;
                    CharacterOutline = extras.CharacterOutline;
                    Fullscreen = extras.Fullscreen;
                    Antialiasing = extras.Antialiasing;
                    GlowEffect = extras.GlowEffect;
                    ScreenVibration = extras.ScreenVibration;
                    CharacterEffect = extras.CharacterEffect;
                    ShowInterface = extras.ShowInterface;
                    HasSavedSettingsFile = true;
                });
            }

            var v = await Task.Run(() => OptionSoundMco.Read(_cfg.ClientDirectory)).ConfigureAwait(false);
            if (v is { } vol)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    MasterVolume = vol.Master;
                    MusicVolume = vol.Music;
                    EffectsVolume = vol.Effects;
                    EnvironmentVolume = vol.Environment;
                    HasSavedSettingsFile = true;
                });
            }
        }
        catch (Exception ex) { AppLog.Write("[MX-05]", ex); }
    }

    /// <summary>
    /// Launcher settings are saved only on change, but the three game option files are always
    /// rewritten. Enabling the new client while Ready and idle starts a background slice pass, and
    /// disabling it clears the ready flag. The dialog closes only when all three writes succeed.
    /// </summary>
    private async Task ApplySettingsAsync()
    {
        if (LauncherMotion != MotionEnabled)
        {
            Mirage.Launcher.Services.LauncherMotion.Save(LauncherMotion);
            MotionEnabled = LauncherMotion;
            AppLog.Write(MotionEnabled ? "[MX-21]" : "[MX-20]");
        }
        if (FrameRateChoice != _savedFrameRate) { FrameRateCap.Save(FrameRateChoice); _savedFrameRate = FrameRateChoice; }
        if (ReduceEffects != _savedReduceEffects)
        {
            EffectsSwitch.Save(ReduceEffects);
            _savedReduceEffects = ReduceEffects;
            AppLog.Write(ReduceEffects ? "[FX-06]" : "[FX-07]");
            string effectsDirectory = _cfg.ClientDirectory;
            await Task.Run(() => EffectsSwitch.Settle(effectsDirectory));
        }
        if (NewClientOn != _savedNewClient)
        {
            NewClient.Save(NewClientOn);
            _savedNewClient = NewClientOn;
            AppLog.Write(NewClientOn ? "[NC-05]" : "[NC-06]");
            if (!NewClientOn) _newClientReady = false;
            else if (State == PatchState.Ready && !IsGameRunning) _ = RunNewClientUpdateNowAsync();
        }
        if (AltConnection != _savedAltConnection)
        {
            LinkRoute.SaveAlways(AltConnection);
            _savedAltConnection = AltConnection;
            AppLog.Write(AltConnection ? "[LK-07]" : "[LK-08]");
        }
        bool okResolution = true;
        // Width and height are narrowed to short for the option file.
        if (SelectedResolution is { } halfRes)
            okResolution = await Task.Run(() => OptionMco.WriteResolution(_cfg.ClientDirectory, (short)halfRes.Width, (short)halfRes.Height));

        var extras = new OptionMco.OptionExtras(ShadowLevel, CharacterOutline, Fullscreen, Antialiasing, GlowEffect, ScreenVibration, CharacterEffect, ShowInterface);
        bool okExtras = await Task.Run(() => OptionMco.WriteExtras(_cfg.ClientDirectory, extras));

        var volumes = new OptionSoundMco.Volumes((short)MasterVolume, (short)MusicVolume, (short)EffectsVolume, (short)EnvironmentVolume);
        bool okVolumes = await Task.Run(() => OptionSoundMco.Write(_cfg.ClientDirectory, volumes));

        bool ok = okResolution && okExtras && okVolumes;
        // PvP copies are refreshed only after every write succeeded.
        if (ok && PvpAvailable)
            await Task.Run(() => PvpSettingsFiles.MirrorAfterApply(_cfg.ClientDirectory));

        SettingsApplyMessage = ok ? "" : "تعذر حفظ بعض الإعدادات: لم توجد ملفات الإعدادات. قد يحل «فحص الملفات وإصلاحها» هذه المشكلة.";
        if (ok) { HasSavedSettingsFile = true; IsSettingsOpen = false; }
    }

    /// <summary>
    /// Sets the console directly for previews. RefreshConsole in Ready overwrites the status and
    /// check, so for zero games they are restored afterwards; with games running the computed text
    /// stays.
    /// </summary>
    internal void PreviewConsole(PatchState state, string status, string percent, double progress,
        string metaRight, string metaLeft, bool check, int games = 0)
    {
        State = state;
        GamesRunning = games;
        StatusText = status;
        PercentText = percent;
        Progress = progress;
        MetaRight = metaRight;
        MetaLeft = metaLeft;
        ShowCheck = check;
        RefreshConsole();
        if (state == PatchState.Ready && games == 0)
        {
            StatusText = status;
            ShowCheck = check;
        }
        OnPropertyChanged(nameof(PvpAvailable));
    }

    internal void PreviewServer(ServerState s) => ServerState = s;

    internal void PreviewMotion(bool on)
    {
        LauncherMotion = on;
        MotionEnabled = on;
    }

    internal void PreviewFrameRate(int choice) => FrameRateChoice = choice;

    internal void PreviewNewClientRow(bool shown)
    {
        _previewNewClientRow = shown;
        OnPropertyChanged(nameof(NewClientRowVisible));
    }
    private bool? _previewNewClientRow;

    /// <summary>
    /// An unparsable string gives an empty label. Otherwise the result is the day number followed
    /// by the month name from Months, with no year.
    /// </summary>
    internal static string ArabicDate(string iso)
    {
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime d))
            return "";
        return $"{d.Day} {Months[d.Month - 1]}";
    }

    /// <summary>
    /// The unit follows the total: 300,000,000 of 1,500,000,000 shows 0.3 of 1.5 GB, and
    /// 250,000,000 of 800,000,000 shows 250 of 800 MB. Below a megabyte kilobytes are used, with
    /// the total shown as at least 1.
    /// </summary>
    internal static string SizePair(long done, long total)
    {
        if (total >= 1_000_000_000) return $"{done / 1e9:0.0} من {total / 1e9:0.0} غيغابايت";
        if (total >= 1_000_000) return $"{done / 1e6:0} من {total / 1e6:0} ميغابايت";
        return $"{done / 1000.0:0} من {Math.Max(1.0, total / 1000.0):0} كيلوبايت";
    }

    /// <summary>
    /// From one megabyte per second upward one decimal is shown, so 2,500,000 gives 2.5. Below that
    /// whole kilobytes are shown.
    /// </summary>
    internal static string Speed(double bps)
        => bps >= 1_000_000 ? $"{bps / 1e6:0.0} ميغابايت/ث" : $"{bps / 1000.0:0} كيلوبايت/ث";

    /// <summary>
    /// Math.Round rounds halves to even: 150 seconds is 2.5 minutes and gives 2. 3,599 seconds
    /// rounds to 60 minutes, so it falls through to hours and gives one hour. 5,400 seconds is 1.5
    /// hours and gives 2.
    /// </summary>
    internal static string Eta(double seconds)
    {
        if (seconds < 60) return "أقل من دقيقة";
        int minutes = (int)Math.Round(seconds / 60);
        if (minutes < 60) return "نحو " + Count(minutes, "دقيقة", "دقيقتين", "دقائق", "دقيقة");
        int hours = (int)Math.Round(seconds / 3600);
        return "نحو " + Count(hours, "ساعة", "ساعتين", "ساعات", "ساعة");
    }

    /// <summary>
    /// Picks the word form by count: 1 singular, 2 dual, 3 to 10 the number with the plural, and
    /// anything else, such as 11, the number with the last form.
    /// </summary>
    internal static string Count(int n, string one, string two, string plural, string many)
        => n switch { 1 => one, 2 => two, >= 3 and <= 10 => $"{n} {plural}", _ => $"{n} {many}" };
}
