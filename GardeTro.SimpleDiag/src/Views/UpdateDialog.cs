/*
 * Builds the body of a software-update dialog in code as a Grid holding six stacked panels:
 * checking, up to date, error, update found, downloading and downloaded. ShowAsync wraps the body
 * in a StandardDetailDialog host. It either shows pre-fetched version info at once, or starts a
 * network check when the host raises Opened. Each check, download or verification step calls
 * UpdateService and ends in ShowPage, which makes one panel visible and rebuilds the host's bottom
 * buttons, so the button clicks drive the next step. Status and progress events from the service
 * are posted to the UI thread before they touch any control.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GardeTro.Comm.Client;
using GardeTro.SimpleDiag.Services;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views
{
    /// <summary>
    /// 软件更新弹窗（代码构建）
    /// 使用 StandardDetailDialog 实现
    /// </summary>
    public class UpdateDialog : Grid
    {
        /// <summary>
        /// One service instance per dialog; the constructor subscribes to its StatusChanged and
        /// DownloadProgressChanged events.
        /// </summary>
        private readonly UpdateService _updateService;
        private readonly string _currentVersion;

        /// <summary>
        /// Set by StartCheckAsync or ShowUpdateInfo; StartDownloadAsync does nothing while this is
        /// null.
        /// </summary>
        private UpdateVersionInfo? _latestInfo;
        /// <summary>
        /// Holds a value only after a download succeeded and its SHA256 matched; it is reset to
        /// null on any hash problem, so InstallUpdate cannot run an unverified file.
        /// </summary>
        private string? _installerPath;
        /// <summary>
        /// Set to true only when ShowAsync received no pre-fetched info and the dialog runs its own
        /// check.
        /// </summary>
        private bool _manualCheck;
        /// <summary>
        /// Assigned by ShowAsync after construction; until then RefreshBottomButtons adds no
        /// buttons, because every host call is null-conditional.
        /// </summary>
        private StandardDetailDialog? _hostDialog;
        /// <summary>
        /// Records the page last passed to ShowPage.
        /// </summary>
        private Page _currentPage;

        /// <summary>
        /// All six panels start hidden; ShowPage makes exactly one of them visible.
        /// </summary>
        private StackPanel _panelChecking, _panelUpToDate, _panelError, _panelUpdateFound, _panelDownloading, _panelDownloaded;
        private TextBlock _txtCurrentVersion, _txtErrorMsg, _txtNewVersion, _txtPublishDate, _txtReleaseNotes, _txtFileSize;
        private TextBlock _txtDownloadStatus, _txtDownloadProgress, _txtDownloadedPath;
        private Border _progressBarFill;

        /// <summary>
        /// No panel is visible after construction; the caller must reach ShowPage through
        /// ShowUpdateInfo or StartCheckAsync.
        /// </summary>
        public UpdateDialog(string currentVersion)
        {
            _currentVersion = currentVersion;
            _updateService = new UpdateService();
            Margin = new Avalonia.Thickness(0);

            // Horizontal scrolling is disabled so content is measured to the viewport width and
            // the wrapping text blocks wrap instead of extending sideways.
            var bodyScroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Padding = new Avalonia.Thickness(12, 8) };
            var content = new StackPanel { Spacing = 12 };

            // 检查中
            _panelChecking = new StackPanel { Spacing = 12, IsVisible = false };
            _panelChecking.Children.Add(new TextBlock { Text = "⏳", FontSize = 36, HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.Parse("#00d4ff")) });
            _panelChecking.Children.Add(new TextBlock { Text = "正在检查更新...", FontSize = 14, Foreground = new SolidColorBrush(Color.Parse("#a0a0a0")), HorizontalAlignment = HorizontalAlignment.Center });
            content.Children.Add(_panelChecking);

            // 已是最新
            _panelUpToDate = new StackPanel { Spacing = 12, IsVisible = false };
            _panelUpToDate.Children.Add(new TextBlock { Text = "✅", FontSize = 36, HorizontalAlignment = HorizontalAlignment.Center });
            _panelUpToDate.Children.Add(new TextBlock { Text = "你已使用最新版本！", FontSize = 16, Foreground = new SolidColorBrush(Color.Parse("#3fb950")), HorizontalAlignment = HorizontalAlignment.Center });
            // Text is filled in by StartCheckAsync just before the up-to-date page is shown.
            _txtCurrentVersion = new TextBlock { FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#888")), HorizontalAlignment = HorizontalAlignment.Center };
            _panelUpToDate.Children.Add(_txtCurrentVersion);
            content.Children.Add(_panelUpToDate);

            // 错误
            _panelError = new StackPanel { Spacing = 12, IsVisible = false };
            _panelError.Children.Add(new TextBlock { Text = "❓", FontSize = 36, HorizontalAlignment = HorizontalAlignment.Center });
            // Wrapping lets long error messages fit the fixed dialog width.
            _txtErrorMsg = new TextBlock { FontSize = 14, Foreground = new SolidColorBrush(Color.Parse("#d29922")), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            _panelError.Children.Add(_txtErrorMsg);
            content.Children.Add(_panelError);

            // 有新版本
            _panelUpdateFound = new StackPanel { Spacing = 12, IsVisible = false };
            var newVerBorder = new Border { Background = new SolidColorBrush(Color.Parse("#0d0d14")), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(14, 12) };
            // The "*" column lets the version take the remaining width, while the Auto column
            // sizes the publish date to its content.
            var verGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var verLeft = new StackPanel { Spacing = 4 };
            verLeft.Children.Add(new TextBlock { Text = "最新版本", FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#888")) });
            _txtNewVersion = new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#00d4ff")) };
            verLeft.Children.Add(_txtNewVersion);
            verGrid.Children.Add(verLeft);
            var verRight = new StackPanel { [Grid.ColumnProperty] = 1, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
            verRight.Children.Add(new TextBlock { Text = "发布日期", FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#888")), HorizontalAlignment = HorizontalAlignment.Right });
            _txtPublishDate = new TextBlock { FontSize = 14, Foreground = new SolidColorBrush(Color.Parse("#a0a0a0")), HorizontalAlignment = HorizontalAlignment.Right };
            verRight.Children.Add(_txtPublishDate);
            verGrid.Children.Add(verRight);
            newVerBorder.Child = verGrid;
            _panelUpdateFound.Children.Add(newVerBorder);

            var notesBorder = new Border { Background = new SolidColorBrush(Color.Parse("#0d0d14")), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(14, 12) };
            var notesPanel = new StackPanel { Spacing = 6 };
            notesPanel.Children.Add(new TextBlock { Text = "更新内容", FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.Parse("#a0a0a0")) });
            _txtReleaseNotes = new TextBlock { FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#c0c0c0")), TextWrapping = Avalonia.Media.TextWrapping.Wrap, LineHeight = 20 };
            notesPanel.Children.Add(_txtReleaseNotes);
            notesBorder.Child = notesPanel;
            _panelUpdateFound.Children.Add(notesBorder);

            // Left empty by ShowUpdateInfo when the package or its size is unknown.
            _txtFileSize = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#666")), Margin = new Avalonia.Thickness(4, 0) };
            _panelUpdateFound.Children.Add(_txtFileSize);
            content.Children.Add(_panelUpdateFound);

            // 下载中
            _panelDownloading = new StackPanel { Spacing = 12, IsVisible = false };
            _txtDownloadStatus = new TextBlock { FontSize = 14, Foreground = new SolidColorBrush(Color.Parse("#a0a0a0")) };
            _panelDownloading.Children.Add(_txtDownloadStatus);

            // The progress bar is an 8-pixel background with a fill border inside it;
            // OnDownloadProgress sets the fill width in pixels.
            var progBg = new Border { Background = new SolidColorBrush(Color.Parse("#0d0d14")), CornerRadius = new Avalonia.CornerRadius(4), Height = 8 };
            // Left alignment makes the fill grow from the left edge as its Width increases from 0.
            var progFill = new Border { Background = new SolidColorBrush(Color.Parse("#00d4ff")), CornerRadius = new Avalonia.CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            progBg.Child = progFill;
            _panelDownloading.Children.Add(progBg);
            _progressBarFill = progFill;

            _txtDownloadProgress = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#666")), HorizontalAlignment = HorizontalAlignment.Right };
            _panelDownloading.Children.Add(_txtDownloadProgress);
            content.Children.Add(_panelDownloading);

            // 下载完成
            _panelDownloaded = new StackPanel { Spacing = 12, IsVisible = false };
            _panelDownloaded.Children.Add(new TextBlock { Text = "✅", FontSize = 36, HorizontalAlignment = HorizontalAlignment.Center });
            _panelDownloaded.Children.Add(new TextBlock { Text = "下载完成！", FontSize = 16, Foreground = new SolidColorBrush(Color.Parse("#3fb950")), HorizontalAlignment = HorizontalAlignment.Center });
            _txtDownloadedPath = new TextBlock { FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#555")), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(8, 0) };
            _panelDownloaded.Children.Add(_txtDownloadedPath);
            content.Children.Add(_panelDownloaded);

            bodyScroll.Content = content;
            Children.Add(bodyScroll);

            // These events may be raised off the UI thread, so both handlers post their updates
            // through Dispatcher.UIThread.
            _updateService.StatusChanged += OnStatusChanged;
            _updateService.DownloadProgressChanged += OnDownloadProgress;
        }

        // ─── 静态方法：创建并显示弹窗 ───

        /// <summary>按钮工厂：使用预定义的样式类</summary>
        private static Button CreateActionButton(string text, string styleClass)
        {
            // MinWidth keeps short labels such as "跳过" the same width as longer ones.
            var btn = new Button { Content = text, MinWidth = 90 };
            btn.Classes.Add(styleClass);
            return btn;
        }

        /// <summary>
        /// preFetchedInfo lets a caller that has already checked skip the network request; no
        /// IsNewVersion comparison is made on that path.
        /// </summary>
        public static async Task ShowAsync(Avalonia.Controls.Window owner, string currentVersion, UpdateVersionInfo? preFetchedInfo = null)
        {
            var dialogContent = new UpdateDialog(currentVersion);

            var host = StandardDetailDialog.Create(
                "软件更新", owner, "⬆", width: 520, height: 480)
                .WithContent(dialogContent)
                .ShowMinimizeButton(false)
                .ShowMaximizeButton(false);

            // This must be set before ShowUpdateInfo runs, because ShowPage then calls
            // RefreshBottomButtons, which adds buttons only when a host exists.
            dialogContent._hostDialog = host;

            if (preFetchedInfo != null)
            {
                dialogContent.ShowUpdateInfo(preFetchedInfo);
            }
            else
            {
                // 内部请求更新（窗口 Opened 后开始网络请求，不阻塞 ShowAsync）
                dialogContent._manualCheck = true;
                // The check starts after the window opens, so host.ShowAsync is not delayed by the
                // network request; any exception is logged and turned into the error page.
                host.Opened += async (_, _) =>
                {
                    try { await dialogContent.StartCheckAsync(); }
                    catch (Exception ex)
                    {
                        FileLogger.LogException(ex, "UpdateDialog.Opened");
                        dialogContent.ShowError("检查更新时发生异常，请稍后重试。");
                    }
                };
            }

            await host.ShowAsync();
        }

        /// <summary>
        /// Closes the host with false; this is the action of the skip button.
        /// </summary>
        private void CloseHost()
        {
            (_hostDialog)?.CloseDialog(false);
        }

        // ─── 检查更新 ───

        private async Task StartCheckAsync()
        {
            // Checking has no case in RefreshBottomButtons, so the bottom bar stays empty while
            // the request runs.
            ShowPage(Page.Checking);

            // A null result is treated as a connection failure.
            _latestInfo = await _updateService.CheckUpdateAsync();

            if (_latestInfo == null)
            {
                ShowError("无法连接到更新服务器，请检查网络后重试。");
                return;
            }

            // The latest version is passed first and the installed version second; when it is not
            // newer, the up-to-date page shows the current version.
            if (!_updateService.IsNewVersion(_latestInfo.Version, _currentVersion))
            {
                _txtCurrentVersion.Text = "当前版本：v" + _currentVersion;
                ShowPage(Page.UpToDate);
                return;
            }

            ShowUpdateInfo(_latestInfo);
        }

        private void ShowUpdateInfo(UpdateVersionInfo info)
        {
            _latestInfo = info;
            // pkg may be null; the size line is blank when pkg is null or its FileSize is 0 or
            // less.
            var pkg = info.GetCurrentPlatformPackage();

            _txtNewVersion.Text = "v" + info.Version;
            _txtPublishDate.Text = info.PublishDate;
            _txtReleaseNotes.Text = info.ReleaseNotes;
            _txtFileSize.Text = pkg != null && pkg.FileSize > 0
                ? "安装包大小：" + UpdateService.FormatFileSize(pkg.FileSize)
                : "";

            ShowPage(Page.UpdateFound);
        }

        // ─── 下载 ───

        private async Task StartDownloadAsync()
        {
            // Guards against a download being started before any version info is known.
            if (_latestInfo == null) return;

            var pkg = _latestInfo.GetCurrentPlatformPackage();
            // A missing package or an empty URL ends on the error page without showing the
            // downloading page.
            if (pkg == null || string.IsNullOrEmpty(pkg.DownloadUrl))
            {
                ShowError("未找到当前平台的安装包。");
                return;
            }

            ShowPage(Page.Downloading);

            // A null path is treated as a failed download.
            _installerPath = await _updateService.DownloadAsync(pkg.DownloadUrl, _latestInfo.Version);

            if (_installerPath == null)
            {
                ShowError("下载失败，请稍后重试或手动下载安装。");
                return;
            }

            // SHA256 校验
            if (string.IsNullOrEmpty(pkg.Sha256))
            {
                _installerPath = null;
                ShowError("更新信息缺少安装包校验值，无法验证安装包，请稍后重试或手动下载安装。");
                return;
            }

            // A hash mismatch also clears the path, so a retry has to download the file again.
            if (!UpdateService.VerifySha256(_installerPath, pkg.Sha256))
            {
                _installerPath = null;
                ShowError("安装包校验失败，文件可能已损坏，请重新下载。");
                return;
            }

            // The full local path is shown so the user can find the installer.
            _txtDownloadedPath.Text = _installerPath;
            ShowPage(Page.Downloaded);
        }

        // ─── 安装 ───

        private void InstallUpdate()
        {
            // Does nothing unless a verified download has set the path.
            if (_installerPath == null) return;
            UpdateService.RunInstaller(_installerPath);
            // 弹窗不关闭
        }

        // ─── 进度回调 ───

        private void OnStatusChanged(string status)
        {
            // Post queues the assignment on the UI thread and returns without waiting for it.
            Dispatcher.UIThread.Post(() => { _txtDownloadStatus.Text = status; });
        }

        private void OnDownloadProgress(long downloaded, long total)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // When the total is known, the fill is scaled to 380 pixels; for example, 5 MB of
                // 20 MB gives 0.25, a 95-pixel fill and the text "(25%)". When the total is 0 or
                // unknown, a fixed 40-pixel fill is shown with only the downloaded amount.
                if (total > 0)
                {
                    double prog = (double)downloaded / total;
                    // 380 is a fixed pixel width and is not measured from the background border.
                    _progressBarFill.Width = 380 * prog;
                    _txtDownloadProgress.Text = $"{UpdateService.FormatFileSize(downloaded)} / {UpdateService.FormatFileSize(total)} ({prog:P0})";
                }
                else
                {
                    _txtDownloadProgress.Text = "已下载 " + UpdateService.FormatFileSize(downloaded);
                    _progressBarFill.Width = 40;
                }
            });
        }

        /// <summary>
        /// Sets the message before switching pages, so the error panel never appears with stale
        /// text.
        /// </summary>
        private void ShowError(string msg)
        {
            _txtErrorMsg.Text = msg;
            ShowPage(Page.Error);
        }

        // ─── 页面 ───

        private enum Page { Checking, UpToDate, UpdateFound, Downloading, Downloaded, Error }

        /// <summary>
        /// Every state change goes through here so panel visibility and the bottom buttons stay in
        /// step.
        /// </summary>
        private void ShowPage(Page page)
        {
            _currentPage = page;
            _panelChecking.IsVisible = page == Page.Checking;
            _panelUpToDate.IsVisible = page == Page.UpToDate;
            _panelError.IsVisible = page == Page.Error;
            _panelUpdateFound.IsVisible = page == Page.UpdateFound;
            _panelDownloading.IsVisible = page == Page.Downloading;
            _panelDownloaded.IsVisible = page == Page.Downloaded;
            // Leaving the downloading page resets the bar and text, so the next download starts
            // from an empty bar.
            if (page != Page.Downloading) { _progressBarFill.Width = 0; _txtDownloadProgress.Text = ""; }
            RefreshBottomButtons(page);
        }

        /// <summary>
        /// Clears the host's buttons, then creates new buttons with new handlers for the given
        /// page; the Checking page falls to the default case and gets no buttons.
        /// </summary>
        private void RefreshBottomButtons(Page page)
        {
            _hostDialog?.ClearBottomButtons();

            switch (page)
            {
                case Page.UpToDate:
                {
                    var btnLatest = CreateActionButton("重新检查", "secondary-btn");
                    // Re-runs the whole check, which first switches back to the checking page.
                    btnLatest.Click += async (_, _) => await StartCheckAsync();
                    _hostDialog?.AddBottomButton(btnLatest);
                    break;
                }
                case Page.Error:
                {
                    var btnRetry = CreateActionButton("重新检查", "secondary-btn");
                    btnRetry.Click += async (_, _) => await StartCheckAsync();
                    _hostDialog?.AddBottomButton(btnRetry);
                    break;
                }
                case Page.UpdateFound:
                {
                    var btnSkip = CreateActionButton("跳过", "secondary-btn");
                    // Skip only closes the host; nothing about the skipped version is recorded
                    // here.
                    btnSkip.Click += (_, _) => CloseHost();
                    _hostDialog?.AddBottomButton(btnSkip);
                    var btnDl = CreateActionButton("下载更新", "primary-btn");
                    btnDl.Click += async (_, _) => await StartDownloadAsync();
                    _hostDialog?.AddBottomButton(btnDl);
                    break;
                }
                case Page.Downloading:
                {
                    var btnCancel = CreateActionButton("取消", "secondary-btn");
                    // Cancel asks the service to stop; the page changes only when
                    // StartDownloadAsync continues after DownloadAsync returns.
                    btnCancel.Click += (_, _) => _updateService.CancelDownload();
                    _hostDialog?.AddBottomButton(btnCancel);
                    break;
                }
                case Page.Downloaded:
                {
                    var btnInstall = CreateActionButton("安装更新", "primary-btn");
                    // Starts the installer and leaves the dialog open.
                    btnInstall.Click += (_, _) => InstallUpdate();
                    _hostDialog?.AddBottomButton(btnInstall);
                    break;
                }
                default:
                    break;
            }
        }
    }
}
