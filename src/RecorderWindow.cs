/*
 * Runs the recorder's main window. It builds a borderless UI from an embedded XAML resource and
 * wires its named controls to handlers. A background loop polls the game client and live game data
 * about every two seconds, appends frames to a RecordingSession and finishes it into a compressed
 * recording in the data folder. Finished recordings get an owner sidecar file. They are uploaded
 * on a one-minute timer under one lock and queued for replay downloads on a ten-second timer under
 * a second lock. Browser login, restore and logout set the account state that uploads read, and a
 * preview flag replaces disk and network work with canned UI states that VerifyUi drives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Web.Script.Serialization;
using WinForms = System.Windows.Forms;
using Path = System.IO.Path;

namespace NorvoLia {
internal sealed class RecorderWindow : Window {
  /// <summary>
  /// Data folder for connection.bin, active.jsonl, league-path.txt, the replay-disabled marker and
  /// the *.wcr.json.gz recordings with their .owner and .uploaded sidecar files.
  /// </summary>
  private readonly string directory;
  private readonly bool preview;
  private readonly Grid view;
  private readonly Button start;
  private readonly Button stop;
  private readonly Button manual;
  /// <summary>
  /// Newest-first log capped at 200 entries; recent holds the same entry objects but keeps only the
  /// newest two for the home page.
  /// </summary>
  private readonly ObservableCollection<ActivityEntry> activity = new ObservableCollection<ActivityEntry>();
  private readonly ObservableCollection<ActivityEntry> recent = new ObservableCollection<ActivityEntry>();
  private readonly LeagueClient league = new LeagueClient();
  /// <summary>
  /// Lets only one UploadPending run at a time; other callers try WaitAsync(0) and return at once
  /// if it is held.
  /// </summary>
  private readonly SemaphoreSlim uploadLock = new SemaphoreSlim(1, 1);
  private readonly DispatcherTimer uploadTimer = new DispatcherTimer();
  private readonly DispatcherTimer replayTimer = new DispatcherTimer();
  /// <summary>
  /// Shared by DownloadReplays, which skips a tick if the lock is held, and OpenReplay, which waits
  /// for it, so a replay launch and background replay downloads never run their work together.
  /// </summary>
  private readonly SemaphoreSlim replayLock = new SemaphoreSlim(1, 1);
  /// <summary>
  /// Saved on disk as the absence of the replay-disabled marker file; preview always starts with it
  /// on.
  /// </summary>
  private bool replayEnabled = true;
  /// <summary>
  /// Cancels the running RecordLoop; worker is that loop's task, and a non-null, unfinished worker
  /// means detection is active.
  /// </summary>
  private CancellationTokenSource cancellation;
  private Task worker;
  /// <summary>
  /// Account code used for uploads; empty or whitespace means logged out. Async methods compare it
  /// against a snapshot taken before an await to notice a login or logout that happened meanwhile.
  /// </summary>
  private string code;
  private AccountConnection account;
  /// <summary>
  /// Non-null only while a browser login is waiting; pendingLogin holds the session whose
  /// confirmation text and URL the UI shows.
  /// </summary>
  private CancellationTokenSource loginCancellation;
  private BrowserLogin pendingLogin;
  /// <summary>
  /// True while a server-side logout is in flight; it blocks new logins and uploads until that
  /// finishes.
  /// </summary>
  private bool loggingOut;
  /// <summary>
  /// Set once the window starts closing; from then on OnUi drops queued UI work and background
  /// loops stop early.
  /// </summary>
  private bool closing;
  private bool detecting;
  private bool automaticMode = true;
  /// <summary>
  /// Last upload failure message shown in the UI; UploadPending logs a failure only when its
  /// message differs from this one.
  /// </summary>
  private string lastUploadError;
  private bool uploading;
  /// <summary>
  /// Readable role text from the last ShowRecording call, shown again by SetState once recording
  /// stops.
  /// </summary>
  private string lastRole;
  /// <summary>
  /// Non-null while OpenReplay is preparing a launch; it doubles as the guard that refuses a second
  /// launch.
  /// </summary>
  private CancellationTokenSource launchCancellation;
  private string lastReplayUri;
  /// <summary>
  /// Written by the replay launch callback on a pool thread and read by RecordLoop on another
  /// thread, so a game started by a replay launch is not auto-recorded.
  /// </summary>
  private volatile string launchedReplayGameId;

  public RecorderWindow(bool preview = false) {
    this.preview = preview;
    // Outside preview this resolves to the per-user LocalApplicationData folder plus
    // OBVATOR-LOL-Recorder; preview uses a separate temp folder so it never touches real data.
    directory = Path.Combine(preview ? Path.GetTempPath() : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), preview ? "OBVATOR-LOL-Recorder-Preview" : "OBVATOR-LOL-Recorder");
    Directory.CreateDirectory(directory);
    // Preview always enables replays; otherwise they stay on unless the marker file exists.
    replayEnabled = preview || !File.Exists(Path.Combine(directory, "replay-disabled"));
    Title = "OBVATOR LOL Recorder 1.3.0";
    Width = 1100;
    Height = 780;
    MinWidth = 880;
    MinHeight = 600;
    // Shrinks the window to fit the work area minus 24 px. For a 1024×600 work area: Width =
    // min(1100, 1000) = 1000, Height = min(780, 576) = 576, MinWidth stays 880 and MinHeight
    // becomes 576, so the minimum never exceeds the start size.
    if (!preview) {
      Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
      Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
      MinWidth = Math.Min(MinWidth, Width);
      MinHeight = Math.Min(MinHeight, Height);
    }
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    // With no system frame, WindowChrome turns the top 40 px into the drag area and keeps a 6 px
    // resize border; the minimize, maximize and close buttons come from the XAML.
    WindowStyle = WindowStyle.None;
    ResizeMode = ResizeMode.CanResize;
    Background = Brush("#11141C");
    WindowChrome.SetWindowChrome(this, new WindowChrome {
      CaptionHeight = 40,
      ResizeBorderThickness = new Thickness(6),
      GlassFrameThickness = new Thickness(0),
      CornerRadius = new CornerRadius(0),
      UseAeroCaptionButtons = false
    });
    // The XAML root must be a Grid; every Find call looks up names inside it.
    using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("recorder-window.xaml"))
      view = (Grid)XamlReader.Load(source);
    Content = view;
    // The icon is optional. OnLoad caching reads the whole stream during EndInit, so disposing the
    // stream afterwards is fine, and Freeze makes the image shareable across threads.
    using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("recorder.ico")) {
      if (icon != null) {
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = icon;
        image.EndInit();
        image.Freeze();
        Icon = image;
      }
    }
    start = Find<Button>("StartButton");
    stop = Find<Button>("StopButton");
    manual = Find<Button>("ManualButton");
    // Preview starts with an empty connection; otherwise the saved login is loaded and its code
    // becomes the upload credential.
    account = preview ? new AccountConnection() : AccountConnection.Load(Path.Combine(directory, "connection.bin"));
    code = account.Code;
    Label("VersionLabel", "v1.3.0");
    Find<ItemsControl>("AllActivity").ItemsSource = activity;
    Find<ItemsControl>("RecentActivity").ItemsSource = recent;
    // Navigate sets these IsChecked values itself, so calling it from code raises Checked once
    // more and repeats the same navigation.
    Find<RadioButton>("HomeNav").Checked += delegate { Navigate("home"); };
    Find<RadioButton>("ReplayNav").Checked += delegate { Navigate("replay"); };
    Find<RadioButton>("SettingsNav").Checked += delegate { Navigate("settings"); };
    Find<RadioButton>("ActivityNav").Checked += delegate { Navigate("activity"); };
    Click("MinimizeButton", delegate { WindowState = WindowState.Minimized; });
    Click("MaximizeButton", delegate { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; });
    Click("CloseButton", delegate { Close(); });
    // While maximized, adds a 7 px margin around the content and swaps the maximize button glyph.
    StateChanged += delegate {
      Find<Button>("MaximizeButton").Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
      view.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
    };
    Click("WebButton", delegate { Open("https://replay-hub.example/recordings"); });
    Click("GuideButton", delegate { Open("https://replay-hub.example/recorder"); });
    Click("LaunchWebButton", delegate { Open("https://replay-hub.example/recordings"); });
    // Retry replays the last URI that reached OpenReplay; it does nothing before the first launch.
    Click("LaunchRetryButton", delegate { if (lastReplayUri != null) OpenReplay(lastReplayUri); });
    Click("LaunchCancelButton", delegate { if (launchCancellation != null) launchCancellation.Cancel(); });
    // Opens the settings page and starts a browser login only when there is no code yet.
    Click("ConnectButton", delegate {
      Navigate("settings");
      if (string.IsNullOrWhiteSpace(code)) StartBrowserLogin();
    });
    Click("LoginButton", delegate { StartBrowserLogin(); });
    Click("CancelLoginButton", delegate { CancelBrowserLogin(); });
    Click("ReopenLoginButton", delegate { if (pendingLogin != null) Open(pendingLogin.VerificationUrl); });
    Click("LogoutButton", delegate { Logout(); });
    // The flag changes only after the marker file is written or deleted, so a failed save leaves
    // the old setting and just logs the error. Turning replays on also starts a download pass at
    // once.
    Click("ReplayToggleButton", delegate {
      bool enable = !replayEnabled;
      try {
        if (!preview) {
          string marker = Path.Combine(directory, "replay-disabled");
          if (enable) File.Delete(marker);
          else File.WriteAllText(marker, "disabled");
        }
        replayEnabled = enable;
        RefreshReplays();
        if (enable) DownloadReplays();
      } catch (Exception error) {
        AddLog("리플레이 설정을 저장하지 못했습니다: " + error.Message);
      }
    });
    Click("ReplayFolderButton", delegate { string replayFolder = ReplayDownload.Folder(directory); Directory.CreateDirectory(replayFolder); Open(replayFolder); });
    Click("AllActivityButton", delegate { Navigate("activity"); });
    Click("FolderButton", delegate { Open(directory); });
    Click("SettingsFolderButton", delegate { Open(directory); });
    Click("PathButton", delegate { SelectLeaguePath(); });
    start.Click += delegate { StartRecording(true); };
    stop.Click += async delegate { await StopRecording(); };
    // Manual mode asks for confirmation outside preview; StartRecording ignores the click if a
    // loop is already running.
    manual.Click += delegate {
      if (preview || MessageBox.Show(this, "수동 모드는 게임 종류와 관계없이 현재 또는 다음 게임을 기록합니다. 수동 기록을 시작할까요?", "수동 기록", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) StartRecording(false);
    };
    // Clearing lastUploadError lets the next failure be logged and shown again, even if its
    // message is the same as before.
    Click("RetryButton", delegate {
      if (string.IsNullOrWhiteSpace(code)) {
        Navigate("settings");
        Feedback("먼저 프로그램에서 로그인해주세요.", true);
        return;
      }
      lastUploadError = null;
      UploadPending();
    });
    // activity is newest-first, so it is reversed to copy the log in time order.
    Click("CopyLogButton", delegate {
      try {
        Clipboard.SetText(String.Join(Environment.NewLine, activity.Reverse().Select(item => item.Time + "  " + item.Text)));
        Find<Button>("CopyLogButton").Content = "복사 완료";
      } catch { AddLog("클립보드를 사용할 수 없습니다. 잠시 후 다시 시도해주세요."); }
    });
    // Uploads retry every minute and pending replay downloads are checked every ten seconds; both
    // timers run only outside preview.
    uploadTimer.Interval = TimeSpan.FromMinutes(1);
    uploadTimer.Tick += delegate { UploadPending(); };
    replayTimer.Interval = TimeSpan.FromSeconds(10);
    replayTimer.Tick += delegate { DownloadReplays(); };
    // The order matters here: restore the league path before detection reads the client, restore
    // the connection so uploads have a code, then start automatic detection last. Detection starts
    // in preview too, where StartRecording only sets the waiting state.
    Loaded += delegate {
      AddLog("수집기가 준비되었습니다. 사용자 설정 게임만 자동으로 기록합니다.");
      if (!preview && File.Exists(Path.Combine(directory, "active.jsonl"))) AddLog("중단된 기록을 복구합니다.");
      RefreshQueue();
      if (!preview) {
        // A failed protocol registration is only logged; recording still works without it.
        try { ReplayProtocol.Register(); } catch (Exception) { AddLog("웹 다시보기 연결을 등록하지 못했습니다. 이 PC의 프로그램 실행 권한을 확인해주세요."); }
        string path = Path.Combine(directory, "league-path.txt");
        if (File.Exists(path)) {
          league.InstallDirectory = File.ReadAllText(path);
          Label("LeaguePathLabel", league.InstallDirectory);
        }
        uploadTimer.Start();
        replayTimer.Start();
        RestoreConnection();
        DownloadReplays();
      }
      StartRecording(true);
    };
    Closing += OnClosing;
  }

  /// <summary>
  /// Throws when a named control is missing, so a mismatch between the XAML and this class fails at
  /// the first lookup instead of silently doing nothing.
  /// </summary>
  private T Find<T>(string name) where T : FrameworkElement {
    T element = view.FindName(name) as T;
    if (element == null) throw new InvalidOperationException("Missing UI control: " + name);
    return element;
  }

  /// <summary>
  /// Parses a hex colour such as "#11141C" and freezes the brush so it can be used from any thread.
  /// </summary>
  private static SolidColorBrush Brush(string color) {
    SolidColorBrush brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color);
    brush.Freeze();
    return brush;
  }

  private void Label(string name, string text) { Find<TextBlock>(name).Text = text; }
  private void Click(string name, RoutedEventHandler handler) { Find<Button>(name).Click += handler; }
  /// <summary>
  /// Every update from a pool thread goes through here. It runs inline on the UI thread, otherwise
  /// it queues the action to the dispatcher. Once closing is set, actions are silently dropped,
  /// including log lines and state text.
  /// </summary>
  private void OnUi(Action action) {
    if (Dispatcher.HasShutdownStarted || closing) return;
    if (Dispatcher.CheckAccess()) action();
    else Dispatcher.BeginInvoke(action);
  }

  /// <summary>
  /// Shell execute opens URLs in the default browser and folders in the file manager; a failure is
  /// logged instead of thrown.
  /// </summary>
  private void Open(string path) { try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception error) { AddLog("열지 못했습니다: " + error.Message); } }

  /// <summary>
  /// Exactly one page is shown when page is home, replay, settings or activity. Any other value
  /// hides all four while the titles fall back to the activity text.
  /// </summary>
  private void Navigate(string page) {
    Find<FrameworkElement>("HomePage").Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
    Find<FrameworkElement>("SettingsPage").Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
    Find<FrameworkElement>("ActivityPage").Visibility = page == "activity" ? Visibility.Visible : Visibility.Collapsed;
    Find<FrameworkElement>("ReplayPage").Visibility = page == "replay" ? Visibility.Visible : Visibility.Collapsed;
    Find<RadioButton>("HomeNav").IsChecked = page == "home";
    Find<RadioButton>("SettingsNav").IsChecked = page == "settings";
    Find<RadioButton>("ActivityNav").IsChecked = page == "activity";
    Find<RadioButton>("ReplayNav").IsChecked = page == "replay";
    Label("PageTitle", page == "home" ? "플레이에만 집중하세요." : page == "replay" ? "한 번의 클릭으로, 다시보기." : page == "settings" ? "한 번 연결하면, 준비 끝." : "기록의 진행 상황을 한눈에.");
    Label("PageDescription", page == "home" ? "내전이 시작되면, 수집기가 흐름을 기록할게요." : page == "replay" ? "웹에서 고른 경기를 롤에서 바로 재생하세요." : page == "settings" ? "사이트 연결과 게임 감지 환경을 설정하세요." : "수집부터 저장, 업로드까지 모든 과정을 확인하세요.");
    Find<ScrollViewer>("ContentScroll").ScrollToTop();
  }

  /// <summary>
  /// Handles a replay request arriving as a URI. It brings the window forward and refuses to start
  /// while another launch is pending. It waits for the replay lock, then on a pool thread resolves
  /// the ticket, installs and watches the replay, and reports progress back through OnUi. The
  /// finally block always restores the buttons and clears launchCancellation so a new request can
  /// start.
  /// </summary>
  internal async void OpenReplay(string uri) {
    if (closing || preview) return;
    string requestTicket;
    // An ArgumentException means the URI did not yield a ticket; the request is dropped without
    // touching the UI.
    try { requestTicket = ReplayProtocol.Ticket(uri); }
    catch (ArgumentException) { return; }
    if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
    Show();
    Activate();
    Navigate("replay");
    if (launchCancellation != null) {
      AddLog("다시보기를 준비 중입니다. 취소하거나 준비가 끝난 뒤 다른 경기를 선택해주세요.");
      return;
    }
    lastReplayUri = uri;
    CancellationTokenSource local = new CancellationTokenSource();
    launchCancellation = local;
    Label("LaunchTitle", "리플레이를 준비하고 있어요");
    Label("LaunchStatus", "공개 범위와 파일 정보를 확인합니다.");
    Label("LaunchFile", "");
    ProgressBar launchProgress = Find<ProgressBar>("LaunchProgress");
    launchProgress.Visibility = Visibility.Visible;
    launchProgress.IsIndeterminate = true;
    Find<Button>("LaunchRetryButton").Visibility = Visibility.Collapsed;
    Find<Button>("LaunchCancelButton").Visibility = Visibility.Visible;
    // WaitAsync can be cancelled before it acquires the lock, so this flag keeps the finally block
    // from releasing a lock it never took.
    bool lockedForLaunch = false;
    try {
      await replayLock.WaitAsync(local.Token);
      lockedForLaunch = true;
      Action work = delegate {
        ReplayLaunchInfo info = ReplayLauncher.Resolve(requestTicket, local.Token);
        OnUi(delegate { Label("LaunchFile", info.FileName + " · 패치 " + info.Version); });
        // The first progress report switches the bar from indeterminate to a value.
        Action<string, int> report = delegate(string message, int value) {
          OnUi(delegate {
            Label("LaunchStatus", message);
            launchProgress.IsIndeterminate = false;
            launchProgress.Value = value;
          });
        };
        // InstallAndWatch receives callbacks for client requests, file download, progress and the
        // launched game id; the last one sets launchedReplayGameId so RecordLoop skips that game.
        string saved = ReplayLauncher.InstallAndWatch(info, delegate(string path, string method, Dictionary<string, object> body) {
          return league.ReplayRequest(path, method, body);
        }, delegate(string path) {
          ReplayLauncher.Download(info, path, report, local.Token);
        }, report, delegate(string game) { launchedReplayGameId = game; }, local.Token);
        OnUi(delegate { Label("LaunchFile", saved); });
      };
      // The continuation returns to the UI thread, so the labels below are set directly without
      // OnUi.
      await Task.Run(work, local.Token);
      Label("LaunchTitle", "롤에 재생을 요청했어요");
      Label("LaunchStatus", "롤 창에서 다시보기가 시작되는지 확인해주세요.");
      AddLog("웹에서 선택한 리플레이를 롤 폴더에 저장하고 재생을 요청했습니다.");
    } catch (Exception error) {
      // Cancellation is checked first, so a launch cancelled mid-download shows the cancel text
      // even when the underlying error was a WebException; IO, data and access errors show their
      // own message.
      string message = local.IsCancellationRequested ? "준비를 취소했습니다. 웹에서 다른 경기를 선택할 수 있어요." : error is WebException ? "롤 또는 다운로드 서버에 연결하지 못했습니다. 롤에 로그인한 뒤 다시 시도해주세요." : error is IOException || error is InvalidDataException || error is UnauthorizedAccessException ? error.Message : "다시보기를 준비하지 못했습니다. 롤 클라이언트와 인터넷 연결을 확인해주세요.";
      Label("LaunchTitle", local.IsCancellationRequested ? "다시보기 준비 취소" : "다시보기 준비를 확인해주세요");
      Label("LaunchStatus", message);
      AddLog("다시보기 · " + message);
      Find<Button>("LaunchRetryButton").Visibility = Visibility.Visible;
    } finally {
      if (lockedForLaunch) replayLock.Release();
      launchProgress.IsIndeterminate = false;
      launchProgress.Visibility = Visibility.Collapsed;
      Find<Button>("LaunchCancelButton").Visibility = Visibility.Collapsed;
      launchCancellation = null;
      local.Dispose();
    }
  }

  /// <summary>
  /// Safe from any thread because the list changes run through OnUi; each new entry also resets the
  /// copy button text to its default.
  /// </summary>
  private void AddLog(string value) {
    OnUi(delegate {
      ActivityEntry entry = new ActivityEntry { Time = DateTime.Now.ToString("HH:mm:ss"), Text = value };
      activity.Insert(0, entry);
      recent.Insert(0, entry);
      while (activity.Count > 200) activity.RemoveAt(activity.Count - 1);
      while (recent.Count > 2) recent.RemoveAt(recent.Count - 1);
      Find<Button>("CopyLogButton").Content = "내역 복사";
    });
  }

  private void Feedback(string text, bool error) {
    Label("ConnectionFeedback", text);
    Find<TextBlock>("ConnectionFeedback").Foreground = Brush(error ? "#F0B183" : "#8BE4C3");
  }

  /// <summary>
  /// Derives the whole account panel from code, loginCancellation, loggingOut and pendingLogin. A
  /// restored login shows a checking placeholder until RestoreConnection fills in the name, and the
  /// expiry hint appears only when ExpiresAt parses as a date.
  /// </summary>
  private void RefreshAccountUi() {
    bool connected = !string.IsNullOrWhiteSpace(code);
    bool waiting = loginCancellation != null;
    Label("AccountName", connected ? account.Name.Length > 0 ? account.Name : "기존 연결 확인 중…" : "아직 로그인하지 않았어요");
    DateTime expiry;
    string hint = connected && DateTime.TryParse(account.ExpiresAt, out expiry) ? expiry.ToLocalTime().ToString("yyyy.MM.dd") + "까지 자동 업로드 · 이 PC에 로그인 저장" : "브라우저에서 로그인하면 프로그램이 자동으로 연결됩니다.";
    Label("AccountHint", hint);
    Find<Button>("LoginButton").Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
    Find<Button>("LoginButton").IsEnabled = !waiting && !loggingOut;
    Find<Button>("LogoutButton").Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
    Find<Button>("LogoutButton").IsEnabled = !loggingOut;
    Find<FrameworkElement>("LoginProgress").Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
    // Splits the confirmation after its third character, for example "123456" becomes "123 456";
    // this assumes at least three characters.
    Label("LoginConfirmation", pendingLogin == null ? "준비 중…" : pendingLogin.Confirmation.Insert(3, " "));
    Find<Button>("ReopenLoginButton").IsEnabled = pendingLogin != null;
  }

  /// <summary>
  /// Device-style login: Start gets a session with a verification URL, the browser opens it, and
  /// Complete waits until the user approves. Only then is the connection saved and adopted, the
  /// active recording claimed for the account and uploads started. Preview stops after showing a
  /// fixed confirmation and leaves the wait state for CancelBrowserLogin to clear.
  /// </summary>
  private async void StartBrowserLogin() {
    if (loginCancellation != null || loggingOut || !string.IsNullOrWhiteSpace(code)) return;
    CancellationTokenSource cancel = new CancellationTokenSource();
    loginCancellation = cancel;
    Feedback("브라우저에서 로그인한 계정을 확인하고 연결해주세요.", false);
    RefreshAccountUi();
    if (preview) {
      pendingLogin = new BrowserLogin { Confirmation = "123456", VerificationUrl = "https://replay-hub.example/recorder/connect" };
      RefreshAccountUi();
      return;
    }
    BrowserLogin session = null;
    bool keySaved = false;
    try {
      session = await BrowserLogin.Start(cancel.Token);
      pendingLogin = session;
      RefreshAccountUi();
      Open(session.VerificationUrl);
      AccountConnection connected = await session.Complete(cancel.Token);
      // A cancel that arrives after Complete returns still discards the connection; the finally
      // block then revokes the session because keySaved is still false.
      cancel.Token.ThrowIfCancellationRequested();
      connected.Save(Path.Combine(directory, "connection.bin"));
      account = connected;
      code = account.Code;
      lastUploadError = null;
      keySaved = true;
      ClaimCurrentRecording();
      Feedback(account.Name + " 계정으로 로그인했습니다. 경기 종료 후 자동 업로드합니다.", false);
      AddLog("브라우저 로그인을 완료했습니다. " + account.Name + " 계정에 기록합니다.");
      UploadPending();
    } catch (OperationCanceledException) {
      Feedback("로그인을 취소했습니다. 기록 수집은 계속할 수 있습니다.", false);
    } catch (Exception error) {
      Feedback(error.Message, true);
    } finally {
      // Any session that was not saved, whether it failed or was cancelled, is revoked on the
      // server without waiting.
      if (!keySaved && session != null) RevokePendingLogin(session);
      // Clears the shared state only if the field still holds this attempt's source.
      if (ReferenceEquals(loginCancellation, cancel)) {
        loginCancellation = null;
        pendingLogin = null;
      }
      cancel.Dispose();
      RefreshQueue();
    }
  }

  /// <summary>
  /// Fire-and-forget: the caller does not wait, and preview has no server session to cancel.
  /// </summary>
  private async void RevokePendingLogin(BrowserLogin request) {
    if (!preview) await request.Cancel();
  }

  /// <summary>
  /// Outside preview, cancelling makes StartBrowserLogin's pending await throw, and its finally
  /// block does the cleanup. Preview has no pending await, so it cleans up here.
  /// </summary>
  private void CancelBrowserLogin() {
    if (loginCancellation == null) return;
    loginCancellation.Cancel();
    if (preview) {
      loginCancellation.Dispose();
      loginCancellation = null;
      pendingLogin = null;
      Feedback("로그인을 취소했습니다.", false);
      RefreshAccountUi();
    }
  }

  /// <summary>
  /// Checks the saved code with the server at startup. A 401 status clears the login and deletes
  /// connection.bin. Any other login error keeps the code so uploads can retry later. The result is
  /// thrown away if the window is closing or the code changed during the await.
  /// </summary>
  private async void RestoreConnection() {
    string restoredCode = code;
    if (string.IsNullOrWhiteSpace(restoredCode)) return;
    bool restoredLegacy = account.IsLegacy;
    try {
      AccountConnection fresh = await BrowserLogin.Check(restoredCode);
      if (closing || code != restoredCode) return;
      fresh.Save(Path.Combine(directory, "connection.bin"));
      account = fresh;
      if (restoredLegacy) {
        // Every recording with no owner sidecar is assigned to the freshly checked account.
        foreach (string file in Directory.GetFiles(directory, "*.wcr.json.gz")) if (!File.Exists(file + ".owner")) File.WriteAllText(file + ".owner", account.OwnerId);
        ClaimCurrentRecording();
      }
      Feedback(account.Name + " 계정으로 자동 업로드합니다.", false);
    } catch (RecorderLoginException error) {
      if (code != restoredCode) return;
      if (error.Status == 401) {
        code = "";
        account = new AccountConnection();
        try { File.Delete(Path.Combine(directory, "connection.bin")); }
        catch (IOException) { AddLog("만료된 로그인 파일을 지우지 못했습니다."); }
        catch (UnauthorizedAccessException) { AddLog("로그인 파일을 지울 권한이 없습니다."); }
        Feedback("로그인이 만료되거나 연결이 해제되었습니다. 다시 로그인해주세요.", true);
      } else Feedback("서버 연결을 확인하지 못했습니다. 오프라인 기록은 계속 저장됩니다.", true);
    } catch (Exception error) {
      Feedback(error.Message, true);
    } finally {
      RefreshQueue();
      UploadPending();
    }
  }

  /// <summary>
  /// Deletes the saved login first; if that fails nothing else changes. Local state is cleared
  /// before the server revoke so uploads stop at once, and loggingOut blocks a new login until the
  /// revoke finishes.
  /// </summary>
  private async void Logout() {
    if (loggingOut || string.IsNullOrWhiteSpace(code)) return;
    string revokingCode = code;
    try {
      if (!preview) File.Delete(Path.Combine(directory, "connection.bin"));
    } catch (Exception) {
      Feedback("로그인 파일을 지우지 못해 로그아웃하지 못했습니다. 저장 폴더의 접근 권한을 확인해주세요.", true);
      return;
    }
    code = "";
    account = new AccountConnection();
    lastUploadError = null;
    loggingOut = true;
    RefreshQueue();
    Feedback("이 PC에서 로그아웃했습니다. 기록 파일은 PC에 남습니다.", false);
    AddLog("프로그램에서 로그아웃했습니다. 자동 업로드를 중지합니다.");
    try {
      if (!preview) await BrowserLogin.Logout(revokingCode);
    } catch (Exception) {
      Feedback("이 PC의 로그인은 해제됐습니다. 서버 연결 해제는 웹의 내전 기록에서도 할 수 있습니다.", true);
    } finally {
      loggingOut = false;
      RefreshQueue();
    }
  }

  /// <summary>
  /// Builds the sidecar name that matches a recording: "&lt;id&gt;.wcr.json.gz" gets
  /// "&lt;id&gt;.wcr.json.gz.owner".
  /// </summary>
  private string OwnerFile(string id) { return Path.Combine(directory, id + ".wcr.json.gz.owner"); }

  /// <summary>
  /// Writes the owner only once; without a linked account it writes "unlinked", which
  /// ClaimCurrentRecording may later replace.
  /// </summary>
  private void RememberOwner(RecordingSession session) {
    string file = OwnerFile(Json.Text(session.Header, "id", ""));
    if (!File.Exists(file)) File.WriteAllText(file, account.OwnerId.Length > 0 ? account.OwnerId : "unlinked");
  }

  /// <summary>
  /// Reads the first line of active.jsonl with ReadWrite sharing because the recording loop may
  /// still have it open. The id must parse as a Guid and is written back in the default Guid
  /// format. The owner file is replaced only when it is missing or "unlinked", so a recording owned
  /// by another account keeps its owner. Read and parse errors are ignored.
  /// </summary>
  private void ClaimCurrentRecording() {
    string active = Path.Combine(directory, "active.jsonl");
    if (account.OwnerId.Length == 0 || !File.Exists(active)) return;
    try {
      using (FileStream stream = new FileStream(active, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (StreamReader reader = new StreamReader(stream)) {
        Dictionary<string, object> packet = Json.Decode(reader.ReadLine());
        string id = Json.Text(Json.Child(packet, "data"), "id", "");
        Guid parsed;
        if (!Guid.TryParse(id, out parsed)) return;
        string file = OwnerFile(parsed.ToString());
        if (!File.Exists(file) || File.ReadAllText(file).Trim() == "unlinked") File.WriteAllText(file, account.OwnerId);
      }
    } catch (IOException) { } catch (ArgumentException) { } catch (UnauthorizedAccessException) { }
  }

  private bool BelongsToAccount(string file) { return BelongsToAccount(file, account.OwnerId); }
  /// <summary>
  /// A recording belongs to an account only when ownerId is non-empty and the trimmed .owner file
  /// matches it; a missing file or an IO or access error counts as not belonging.
  /// </summary>
  internal static bool BelongsToAccount(string file, string ownerId) { try { return ownerId.Length > 0 && File.Exists(file + ".owner") && File.ReadAllText(file + ".owner").Trim() == ownerId; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } }

  /// <summary>
  /// Accepts only a folder that contains the client executable; the path is used at once and saved
  /// to league-path.txt for the next start.
  /// </summary>
  private void SelectLeaguePath() {
    using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog { Description = "LeagueClient.exe가 있는 League of Legends 폴더를 선택하세요." }) {
      if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
      if (!File.Exists(Path.Combine(dialog.SelectedPath, "LeagueClient.exe"))) { MessageBox.Show(this, "LeagueClient.exe가 있는 폴더를 선택해주세요.", Title); return; }
      league.InstallDirectory = dialog.SelectedPath;
      File.WriteAllText(Path.Combine(directory, "league-path.txt"), dialog.SelectedPath);
      Label("LeaguePathLabel", dialog.SelectedPath);
      AddLog("롤 경로를 저장했습니다. 자동 감지에 사용합니다.");
    }
  }

  private void PresentState(string eyebrow, string title, string description, string color) {
    Label("StateEyebrow", eyebrow);
    Label("StateTitle", title);
    Label("StateDescription", description);
    Find<TextBlock>("StateEyebrow").Foreground = Brush(color);
    Find<Ellipse>("StateDot").Fill = Brush(color);
    Find<Ellipse>("OrbitDot").Fill = Brush(color);
  }

  /// <summary>
  /// Maps a status string to a display state by substring, first match wins. For example, "게임 연결 종료
  /// · 부분 기록 저장 · 다음 경기 대기 중…" contains both "부분 기록 저장" and "다음 경기", but the partial-save branch is
  /// checked first. Unmatched text falls back to a ready card chosen by automaticMode.
  /// </summary>
  private void SetState(string value) {
    OnUi(delegate {
      if (lastRole != null) Label("RoleLabel", "마지막 기록 · " + lastRole);
      if (value.Contains("오류")) PresentState("CHECK REQUIRED", "기록을 잠시 멈췄어요", value, "#F0B183");
      else if (value.Contains("대기 꺼짐")) PresentState("PAUSED", "자동 감지가 꺼져 있어요", "다시 켜면 다음 사용자 설정 게임부터 자동으로 기록합니다.", "#A2AEC7");
      else if (value.Contains("자동 기록 제외")) PresentState("CUSTOM GAMES ONLY", "이 경기는 자동 기록하지 않아요", "일반·랭크 또는 게임 종류를 확인할 수 없는 상태입니다.", "#E6BB82");
      else if (value.Contains("부분 기록 저장")) PresentState("SAVED ON THIS PC", "지금까지의 기록을 저장했어요", "게임 연결이 종료되어 부분 기록으로 저장했습니다. 다음 내전을 기다립니다.", "#E6BB82");
      else if (value.Contains("확인 중")) PresentState("RECONNECTING", "게임 연결을 확인하고 있어요", value, "#E6BB82");
      else if (value.Contains("다음 경기")) PresentState("READY FOR NEXT GAME", "기록 완료. 다음 내전도 함께해요", "저장한 파일은 PC에 보관되며, 로그인한 계정으로 자동 업로드합니다.", "#83DABC");
      else if (value.Contains("클라이언트 확인 대기")) PresentState("WAITING FOR CUSTOM GAME", "사용자 설정 게임을 기다리고 있어요", "롤을 실행하고 사용자 설정 게임에 입장하세요. 게임 중에도 대기 상태라면 설정에서 롤 경로를 확인해주세요.", "#A2B3FF");
      else PresentState(automaticMode ? "READY TO RECORD" : "MANUAL RECORDING", automaticMode ? "사용자 설정 게임을 기다리고 있어요" : "수동 기록을 준비했어요", automaticMode ? "사용자 설정 게임이 시작되면 자동으로 기록합니다." : "현재 또는 다음 게임을 종류와 관계없이 기록합니다.", "#A2B3FF");
    });
  }

  /// <summary>
  /// Formats seconds as minutes and seconds without an hour field: 842 gives "14:02" and 3725 gives
  /// "62:05". Roles other than spectator and participant are shown as unknown.
  /// </summary>
  private void ShowRecording(double seconds, int frames, int events, string role) {
    OnUi(delegate {
      string label = role == "spectator" ? "관전자" : role == "participant" ? "참가자" : "역할 미확인";
      lastRole = label;
      PresentState("RECORDING", "내전의 흐름을 기록하고 있어요", "CS, 레벨, 아이템과 주요 사건을 이 PC에 저장하고 있습니다.", "#85DFBA");
      Label("GameTime", string.Format("{0:00}:{1:00}", (int)seconds / 60, (int)seconds % 60));
      Label("FrameCount", frames.ToString("N0"));
      Label("EventCount", events.ToString("N0"));
      Label("RoleLabel", label + " · " + (automaticMode ? "자동 기록" : "수동 기록"));
    });
  }

  /// <summary>
  /// Changes controls directly, so it must run on the UI thread; the active state shows the stop
  /// button and disables start and manual.
  /// </summary>
  private void UpdateMode(bool active, bool automatic) {
    detecting = active;
    automaticMode = automatic;
    start.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
    stop.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    start.IsEnabled = !active;
    stop.IsEnabled = active;
    manual.IsEnabled = !active;
    Label("DetectionLabel", !active ? "감지 꺼짐" : automatic ? "자동 감지 켜짐" : "수동 기록 켜짐");
    Label("ModeHint", active && !automatic ? "모든 게임 종류 기록" : "일반 · 랭크 게임 제외");
    Find<Border>("DetectionBadge").Background = Brush(active ? "#17322E" : "#2A3040");
    Find<TextBlock>("DetectionLabel").Foreground = Brush(active ? "#8BE4C3" : "#9FAAC0");
    Find<Ellipse>("DetectionDot").Fill = Brush(active ? "#6CD7B0" : "#8290AA");
  }

  /// <summary>
  /// Rescans the folder on every call. Pending means not uploaded and owned by the current account;
  /// other means not uploaded and owned by someone else, so when logged out every unuploaded file
  /// counts as other. The badge shows uploading first, then an error, then the login state.
  /// </summary>
  private void RefreshQueue() {
    OnUi(delegate {
      string[] files = Directory.GetFiles(directory, "*.wcr.json.gz");
      int pending = files.Count(file => !File.Exists(file + ".uploaded") && BelongsToAccount(file));
      int other = files.Count(file => !File.Exists(file + ".uploaded") && !BelongsToAccount(file));
      bool connected = !string.IsNullOrWhiteSpace(code);
      RefreshAccountUi();
      Label("QueueLabel", "업로드 대기 " + pending + "개 · PC에 " + files.Length + "개 보관");
      RefreshReplays();
      Label("UploadSummary", pending == 0 ? other > 0 ? "이 PC에 자동 업로드 대상이 아닌 기록 " + other + "개가 있습니다. 원래 계정으로 로그인하거나 웹에서 파일을 직접 올릴 수 있습니다." : "업로드를 기다리는 기록이 없습니다." : "업로드 대기 " + pending + "개 · 파일은 이 PC에 보관 중입니다.");
      Label("ConnectionBadge", uploading ? "업로드 중" : lastUploadError != null ? "확인 필요" : connected ? "로그인됨" : "로그인 필요");
      Find<TextBlock>("ConnectionBadge").Foreground = Brush(connected && lastUploadError == null ? "#85DFBA" : "#E0B774");
      Label("ConnectionDescription", lastUploadError != null ? "업로드를 완료하지 못했어요.\n활동 내역에서 확인해주세요." : connected ? "경기가 끝나면 업로드합니다.\n원본 파일은 PC에도 남아요." : "로그인하면 경기 종료 후\n웹에서 바로 돌아볼 수 있어요.");
      Find<Button>("ConnectButton").Content = connected ? "계정 설정 보기  →" : "로그인하고 연결하기  →";
      Find<Button>("RetryButton").IsEnabled = !uploading;
      Find<Button>("RetryButton").Content = uploading ? "업로드 중…" : "업로드 다시 시도";
      Find<TextBlock>("UploadFeedback").Visibility = lastUploadError == null ? Visibility.Collapsed : Visibility.Visible;
      Label("UploadFeedback", lastUploadError ?? "");
    });
  }

  /// <summary>
  /// Touches controls directly and is always called on the UI thread; the detail line shows the
  /// message of the first job ReplayDownload.List returns.
  /// </summary>
  private void RefreshReplays() {
    List<ReplayDownload> jobs = ReplayDownload.List(directory);
    Find<Button>("ReplayToggleButton").Content = replayEnabled ? "자동 저장 켜짐" : "자동 저장 꺼짐";
    Find<Button>("ReplayToggleButton").Foreground = Brush(replayEnabled ? "#85DFBA" : "#A2AEC7");
    Label("ReplayStatus", jobs.Count == 0 ? "내전이 끝나면 롤에서 리플레이를 내려받아 PC에 보관합니다." : "대기 " + jobs.Count(job => job.Status == "pending") + "개 · 저장 " + jobs.Count(job => job.Status == "saved") + "개 · 확인 필요 " + jobs.Count(job => job.Status == "failed") + "개");
    Label("ReplayDetail", jobs.Count > 0 ? jobs[0].Message : "게임이 끝난 뒤에도 롤 클라이언트와 수집기를 켜두세요.");
  }

  /// <summary>
  /// Skips the pass entirely if the lock is held by a launch or an earlier pass. Each pending job
  /// that is due is advanced on a pool thread, and any failure pushes its next attempt one minute
  /// out. Every job is saved after its step, and a message is logged only when it changed, so a
  /// retry that keeps failing is not logged every ten seconds.
  /// </summary>
  private async void DownloadReplays() {
    if (preview || closing || !replayEnabled || !await replayLock.WaitAsync(0)) return;
    Action work = delegate {
      foreach (ReplayDownload job in ReplayDownload.List(directory).Where(item => item.Status == "pending" && item.NextAttempt <= DateTime.UtcNow)) {
        if (closing || !replayEnabled) break;
        string previous = job.Message;
        try { job.Advance(directory, delegate(string path, string method, Dictionary<string, object> body) { return league.ReplayRequest(path, method, body); }, DateTime.UtcNow); }
        catch (Exception error) {
          job.NextAttempt = DateTime.UtcNow.AddMinutes(1);
          job.Message = error is WebException ? "롤에 리플레이를 요청하지 못했습니다. 잠시 후 다시 시도합니다." : error.Message;
        }
        job.Save(directory);
        if (job.Message != previous) AddLog("리플레이 · " + job.Message);
      }
    };
    try { await Task.Run(work); } catch (Exception error) { AddLog("리플레이 상태를 저장하지 못했습니다: " + error.Message); }
    finally { replayLock.Release(); OnUi(RefreshReplays); }
  }

  /// <summary>
  /// Allows one loop at a time. The mode flips to active before the loop starts and back once it
  /// ends, whether by stop, error or the loop's own break. An upload pass then picks up whatever
  /// was just saved.
  /// </summary>
  private async void StartRecording(bool automatic) {
    if (worker != null && !worker.IsCompleted) return;
    UpdateMode(true, automatic);
    if (preview) { SetState("게임 시작 대기 중…"); return; }
    cancellation = new CancellationTokenSource();
    CancellationToken token = cancellation.Token;
    worker = Task.Run(delegate { return RecordLoop(token, automatic); });
    await worker;
    UpdateMode(false, automatic);
    cancellation.Dispose();
    cancellation = null;
    UploadPending();
  }

  /// <summary>
  /// Awaiting the worker means that when this returns the loop has finished any open session with
  /// the reason "manual"; StartRecording's continuation resets the mode afterwards.
  /// </summary>
  private async Task StopRecording() {
    stop.IsEnabled = false;
    if (preview) { UpdateMode(false, automaticMode); SetState("대기 꺼짐"); return; }
    if (cancellation != null) cancellation.Cancel();
    if (worker != null) await worker;
  }

  /// <summary>
  /// Polls every two seconds until cancelled. Automatic mode first reads the client context and
  /// waits until a custom game is in progress. Each game frame from the live client is then
  /// appended to one RecordingSession, which is finished on game end, hitting its limit, a game
  /// change or 60 seconds without frames. An unexpected exception is logged and ends the loop; the
  /// finally block disposes any unfinished session.
  /// </summary>
  private async Task RecordLoop(CancellationToken token, bool automatic) {
    RecordingSession session = null;
    DateTime lastConnection = DateTime.UtcNow;
    bool waitingForNext = false;
    try {
      string activePath = Path.Combine(directory, "active.jsonl");
      // Resumes an interrupted capture from active.jsonl. A session that already ended is saved as
      // a normal game end, and in automatic mode a session not captured as "custom-auto" is saved
      // as recovered instead of being continued.
      session = RecordingSession.Recover(activePath);
      if (session != null) RememberOwner(session);
      if (session != null) AddLog("이전 기록을 복구했습니다. 같은 경기가 이어지면 계속 기록합니다.");
      if (session != null && session.Ended) { Finish(session, "game_end"); session = null; }
      if (session != null && automatic && Json.Text(Json.Child(session.Header, "capture"), "mode", "") != "custom-auto") { Finish(session, "recovered"); session = null; }
      SetState("게임 시작 대기 중…");
      while (!token.IsCancellationRequested) {
        GameContext context = null;
        if (automatic) {
          // Any read error leaves context null, which the loop treats as the client not being
          // found yet.
          try { context = league.ReadContext(); }
          catch (WebException) { } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
          if (session != null && context != null) {
            string savedId = Json.Text(Json.Child(session.Header, "capture"), "riotGameId", "");
            // Ends the open session when the client reports the launched replay, a non-custom game
            // in progress, or a different real game id. With saved id "123", context "456"
            // finishes the session while "0" or an empty id keeps it.
            if (context.GameId == launchedReplayGameId || !context.IsCustom && context.InProgress || savedId.Length > 0 && context.GameId != "0" && context.GameId.Length > 0 && context.GameId != savedId) { Finish(session, "recovered"); session = null; }
          }
          // With no session, automatic mode only waits and shows why: no client, a replay, a
          // non-custom game, or no custom game in progress yet.
          if (session == null && (context == null || !context.IsCustom || !context.InProgress || context.GameId == launchedReplayGameId)) {
            SetState(context != null && context.GameId == launchedReplayGameId ? "다시보기 재생 중 · 자동 기록 제외" : context == null ? "롤 클라이언트 확인 대기 · 감지되지 않으면 롤 경로를 선택하세요." : (!context.IsCustom && context.InProgress ? "일반·랭크 또는 종류 미확인 게임 · 자동 기록 제외" : "사용자 설정 게임 시작 대기 중…"));
            try { await Task.Delay(2000, token); }
            catch (TaskCanceledException) { break; }
            continue;
          }
        }
        Dictionary<string, object> frame = null;
        try { frame = LiveClient.Read(); }
        catch (WebException) { } catch (ArgumentException) { }
        if (frame != null && RecordingSession.IsGame(frame)) {
          if (session != null && !session.Matches(frame)) { Finish(session, "recovered"); session = null; }
          // A new session never starts on an end packet. Manual mode accepts any game frame;
          // automatic mode also needs a custom game in progress and passes its context into the
          // session header.
          if (session == null && !RecordingSession.IsEndedPacket(frame) && (!automatic || context != null && context.IsCustom && context.InProgress)) {
            session = RecordingSession.Create(frame, Path.Combine(directory, "active.jsonl"), DateTime.UtcNow, automatic ? context : null);
            RememberOwner(session);
            AddLog(automatic ? "사용자 설정 게임을 감지했습니다. 자동 기록을 시작합니다." : "수동 기록을 시작합니다.");
            waitingForNext = false;
          }
          if (session != null) {
            session.Append(frame, DateTime.UtcNow);
            lastConnection = DateTime.UtcNow;
            string role = Json.Text(Json.Child(session.Header, "capture"), "role", "");
            ShowRecording(session.LastTime, session.Frames.Count, session.Events.Count, role);
            // After saving, the loop breaks when the triggering frame was not itself an end
            // packet, for example on reaching the limit, which ends detection. A normal end packet
            // keeps polling for the next game.
            if (session.Ended || session.AtLimit) { Finish(session, session.Ended ? "game_end" : "limit"); session = null; waitingForNext = true; if (!RecordingSession.IsEndedPacket(frame)) break; }
          } else SetState("경기 기록 저장 완료 · 다음 경기 대기 중…");
        } else if (session != null) {
          // Frames can go missing for up to 60 seconds, for example during a reconnect. The first
          // poll at or past that point saves a partial recording marked disconnected.
          if ((DateTime.UtcNow - lastConnection).TotalSeconds >= 60) { Finish(session, "disconnected"); session = null; SetState("게임 연결 종료 · 부분 기록 저장 · 다음 경기 대기 중…"); }
          else SetState("게임 연결 확인 중… 기록은 PC에 보관 중입니다.");
        } else SetState(waitingForNext ? "다음 경기 대기 중…" : "게임 시작 대기 중…");
        try { await Task.Delay(2000, token); }
        catch (TaskCanceledException) { break; }
      }
      // Reached on cancellation; any session still open is saved with the reason "manual".
      if (session != null) { Finish(session, "manual"); session = null; }
      SetState("대기 꺼짐 · 로컬 기록 저장 완료");
    } catch (Exception error) {
      AddLog("기록 중 오류: " + error.Message + " 원본 파일은 보존됩니다.");
      SetState("기록 중지 · 오류 내용을 확인해주세요.");
    } finally {
      if (session != null) session.Dispose();
      RefreshQueue();
    }
  }

  /// <summary>
  /// Runs on the worker thread. A null result from session.Finish means nothing was saved, so there
  /// is no log line and no replay job. Uploads and replay downloads are started through OnUi
  /// because both use UI-thread state.
  /// </summary>
  private void Finish(RecordingSession session, string reason) {
    string saved = session.Finish(directory, reason);
    if (saved != null) AddLog(reason == "game_end" ? "경기 종료를 확인하고 파일을 저장했습니다." : "부분 기록을 저장했습니다. 수집되지 않은 구간은 사이트에 표시됩니다.");
    if (saved != null && replayEnabled) {
      try { ReplayDownload.Queue(directory, session.Header); }
      catch (Exception error) { AddLog("리플레이 대기를 저장하지 못했습니다: " + error.Message); }
    }
    RefreshQueue();
    OnUi(delegate { UploadPending(); DownloadReplays(); });
  }

  /// <summary>
  /// Needs a code, a known owner id and a free lock. Code and owner are snapshotted, and files are
  /// sent oldest name first; the loop stops if the window closes or the account changes. A rejected
  /// file with InvalidDataException is skipped so the rest still upload, and the last rejection is
  /// raised at the end; any other error stops the pass.
  /// </summary>
  private async void UploadPending() {
    if (preview || closing || loggingOut || string.IsNullOrWhiteSpace(code) || account.OwnerId.Length == 0) return;
    if (!await uploadLock.WaitAsync(0)) return;
    uploading = true; RefreshQueue();
    string currentCode = code;
    string currentOwner = account.OwnerId;
    try {
      Action work = delegate {
        InvalidDataException rejected = null;
        foreach (string file in Directory.GetFiles(directory, "*.wcr.json.gz").OrderBy(path => path)) {
          if (closing || code != currentCode) break;
          if (!File.Exists(file + ".uploaded") && BelongsToAccount(file, currentOwner)) {
            string summary;
            try { summary = Upload.Send(file, currentCode); }
            catch (InvalidDataException error) { rejected = error; continue; }
            // The .uploaded sidecar holds the server summary and keeps the file out of every later
            // pass and out of the pending count.
            File.WriteAllText(file + ".uploaded", summary, Encoding.UTF8);
            AddLog("업로드 완료: " + Path.GetFileName(file));
            lastUploadError = null;
          }
        }
        if (rejected != null) throw rejected;
      };
      await Task.Run(work);
    } catch (Exception error) { if (lastUploadError != error.Message) { AddLog(error.Message); lastUploadError = error.Message; } }
    finally { uploading = false; uploadLock.Release(); RefreshQueue(); }
  }

  /// <summary>
  /// While a recording runs, the first close is cancelled and confirmed with the user; answering no
  /// leaves everything running. On yes, closing is set, the loop is stopped so it saves its
  /// session, and Close is called again. That second call returns at once because closing is
  /// already true, so the window closes.
  /// </summary>
  private async void OnClosing(object sender, CancelEventArgs e) {
    if (closing) return;
    if (!preview && worker != null && !worker.IsCompleted) {
      e.Cancel = true;
      if (MessageBox.Show(this, "진행 중인 기록을 저장하고 종료할까요?", "수집기 종료", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
      CancelBrowserLogin();
      if (launchCancellation != null) launchCancellation.Cancel();
      closing = true;
      uploadTimer.Stop();
      replayTimer.Stop();
      await StopRecording();
      Close();
      return;
    }
    CancelBrowserLogin();
    if (launchCancellation != null) launchCancellation.Cancel();
    closing = true;
    uploadTimer.Stop();
    replayTimer.Stop();
  }

  /// <summary>
  /// Puts the window into fixed demo states for screenshots; unknown names do nothing.
  /// </summary>
  internal void ShowPreview(string state) {
    if (state == "replay") { Navigate("replay"); return; }
    if (state == "settings") { Navigate("settings"); return; }
    if (state == "activity" || state == "error") {
      AddLog("경기 종료를 확인하고 파일을 저장했습니다.");
      AddLog("인터넷에 연결하지 못했습니다. 다음에 다시 업로드합니다.");
      lastUploadError = "인터넷에 연결하지 못했습니다. 파일은 이 PC에 보관됩니다.";
      RefreshQueue();
      Navigate("activity");
      return;
    }
    if (state == "recording") { AddLog("사용자 설정 게임을 감지했습니다. 참가자 모드로 기록합니다."); ShowRecording(842, 422, 17, "participant"); return; }
    if (state == "spectator") { ShowRecording(842, 422, 17, "spectator"); return; }
    if (state == "paused") { UpdateMode(false, true); SetState("대기 꺼짐"); return; }
    if (state == "compact") { Width = 880; Height = 620; }
  }

  /// <summary>
  /// Runs in preview only and drives each control in turn, throwing when the UI is not in the
  /// expected state and saving screenshots through Program.SavePreview. Preview branches make
  /// login, logout, stop and start finish synchronously, so each check can read the state right
  /// after the click.
  /// </summary>
  internal void VerifyUi(string output) {
    Directory.CreateDirectory(output);
    if (!detecting || manual.IsEnabled) throw new Exception("Automatic detection controls were not initialized");
    Find<Button>("ConnectButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    if (Find<FrameworkElement>("SettingsPage").Visibility != Visibility.Visible) throw new Exception("Connection navigation failed");
    if (Find<FrameworkElement>("LoginProgress").Visibility != Visibility.Visible || Find<TextBlock>("LoginConfirmation").Text != "123 456") throw new Exception("Login waiting UI missing");
    Program.SavePreview(this, Path.Combine(output, "login.png"));
    Find<Button>("CancelLoginButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    if (loginCancellation != null || !Find<Button>("LoginButton").IsEnabled) throw new Exception("Login cancellation failed");
    Program.SavePreview(this, Path.Combine(output, "settings.png"));
    account = new AccountConnection { Code = "wcr1." + Guid.NewGuid() + "." + new string('a', 43), OwnerId = Guid.NewGuid().ToString(), Name = "내전 플레이어", ExpiresAt = DateTime.UtcNow.AddDays(30).ToString("o") };
    code = account.Code;
    RefreshQueue();
    if (Find<Button>("LogoutButton").Visibility != Visibility.Visible || Find<TextBlock>("AccountName").Text != account.Name) throw new Exception("Connected account UI failed");
    Program.SavePreview(this, Path.Combine(output, "connected.png"));
    // In preview no await is reached, so Logout clears the code before it returns.
    Logout();
    if (code.Length != 0 || Find<Button>("LoginButton").Visibility != Visibility.Visible) throw new Exception("Logout UI failed");
    Find<Button>("ReplayToggleButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    if (replayEnabled) throw new Exception("Replay toggle did not turn off");
    Find<Button>("ReplayToggleButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    if (!replayEnabled) throw new Exception("Replay toggle did not turn on");
    Find<ScrollViewer>("ContentScroll").ScrollToBottom();
    Program.SavePreview(this, Path.Combine(output, "replay-settings.png"));
    Navigate("replay");
    UpdateLayout();
    if (Find<FrameworkElement>("ReplayPage").Visibility != Visibility.Visible || Find<Button>("LaunchWebButton").ActualHeight < 32) throw new Exception("Replay launch page failed");
    Program.SavePreview(this, Path.Combine(output, "replay.png"));
    Navigate("home");
    stop.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    if (detecting || !manual.IsEnabled || start.Visibility != Visibility.Visible) throw new Exception("Pause controls failed");
    Program.SavePreview(this, Path.Combine(output, "paused.png"));
    manual.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    if (!detecting || automaticMode || manual.IsEnabled) throw new Exception("Manual mode controls failed");
    stop.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    start.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    ShowPreview("spectator");
    if (!Find<TextBlock>("RoleLabel").Text.Contains("관전자") || Find<TextBlock>("GameTime").Text != "14:02") throw new Exception("Live metrics failed");
    Program.SavePreview(this, Path.Combine(output, "recording.png"));
    ShowPreview("error");
    if (Find<TextBlock>("UploadFeedback").Visibility != Visibility.Visible) throw new Exception("Upload error was hidden");
    Program.SavePreview(this, Path.Combine(output, "activity.png"));
    Navigate("home");
    ShowPreview("compact");
    Program.SavePreview(this, Path.Combine(output, "compact.png"));
    if (Find<Button>("StopButton").ActualHeight < 32) throw new Exception("Primary action is too small");
    // Writes a small JSON result file into the output folder after all checks pass.
    File.WriteAllText(Path.Combine(output, "result.json"), Json.Encode(Json.Map("ok", true, "checks", 13, "screens", 9)), Encoding.UTF8);
  }
}
}
