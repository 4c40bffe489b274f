using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeTro.Plugins.Framework;
using GardeTro.UI;
using GardeTro.UI.Dialogs;
using Avalonia.Controls.ApplicationLifetimes;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using Avalonia.Controls.Primitives;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;

namespace GardeTro.SimpleDiag.Views
{
    /// <summary>
    /// 主窗口 - 简单诊断工具
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Values are explicit, so reordering members keeps each number the same.
        /// </summary>
        private enum ConfigSectionType
        {
            AuxChannels = 0,
            PID = 1,
            Rate = 2,
            Filter = 3,
            Master = 4,
            Receiver = 5,
            OSD = 6,
            Failsafe = 7,
        }

#if LEGACY_LOGIN // uncalled inline login overload; its AccountManager calls and login result shape exist nowhere else
        #region 账号登录

        private async Task ShowLoginDialogAsync(MainWindow mainWindow)
        {
            try
            {
                var usernameBox = new TextBox
                {
                    Watermark = "请输入用户名", FontSize = 14,
                    Padding = new Thickness(12, 10),
                    Background = new SolidColorBrush(Color.Parse("#0f0f23")),
                    Foreground = new SolidColorBrush(Color.Parse("#e0e0e0")),
                    BorderBrush = new SolidColorBrush(Color.Parse("#3a3a5a")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6)
                };
                var passwordBox = new TextBox
                {
                    PasswordChar = '●', Watermark = "请输入密码", FontSize = 14,
                    Padding = new Thickness(12, 10),
                    Background = new SolidColorBrush(Color.Parse("#0f0f23")),
                    Foreground = new SolidColorBrush(Color.Parse("#e0e0e0")),
                    BorderBrush = new SolidColorBrush(Color.Parse("#3a3a5a")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6)
                };

                var passwordConfirmBox = new TextBox
                {
                    PasswordChar = '●', Watermark = "请再次输入密码", FontSize = 14,
                    Padding = new Thickness(12, 10),
                    Background = new SolidColorBrush(Color.Parse("#0f0f23")),
                    Foreground = new SolidColorBrush(Color.Parse("#e0e0e0")),
                    BorderBrush = new SolidColorBrush(Color.Parse("#3a3a5a")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6)
                };

                var displayNameBox = new TextBox
                {
                    Watermark = "请输入显示名称", FontSize = 14,
                    Padding = new Thickness(12, 10),
                    Background = new SolidColorBrush(Color.Parse("#0f0f23")),
                    Foreground = new SolidColorBrush(Color.Parse("#e0e0e0")),
                    BorderBrush = new SolidColorBrush(Color.Parse("#3a3a5a")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6)
                };

                // Hidden at start because the dialog opens in login mode; the toggle reveals it
                // for registration.
                var displayNameField = new StackPanel
                {
                    Spacing = 6, IsVisible = false,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "显示名称", FontSize = 13,
                            Foreground = new SolidColorBrush(Color.Parse("#888888")),
                            Margin = new Thickness(4, 0, 0, 0)
                        },
                        displayNameBox
                    }
                };

                var passwordConfirmField = new StackPanel
                {
                    Spacing = 6, IsVisible = false,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "确认密码", FontSize = 13,
                            Foreground = new SolidColorBrush(Color.Parse("#888888")),
                            Margin = new Thickness(4, 0, 0, 0)
                        },
                        passwordConfirmBox
                    }
                };

                var errorBlock = new TextBlock
                {
                    Foreground = new SolidColorBrush(Color.Parse("#ff6b6b")),
                    FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false
                };

                // One client serves every confirm attempt in this dialog, so a failed login and a
                // later retry go through the same instance.
                var api = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
                // Captured by both the toggle handler and the confirm validator, so the validator
                // always acts on the mode showing when confirm is pressed.
                var isLoginMode = true;

                var dialog = StandardFormDialog.Create("密码登录 / 注册", mainWindow, "🔑", dialogWidth: 435);
                dialog.WithConfirmText("登 录");

                var modeToggleBtn = new Button
                {
                    Content = "没有账号？立即注册", FontSize = 12,
                    Foreground = new SolidColorBrush(Color.Parse("#00aaff")),
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(8, 4), Cursor = new Cursor(StandardCursorType.Hand),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // Checked by default, so a plain login persists the account unless the user opts
                // out.
                var rememberMeCheck = new CheckBox
                {
                    Content = "记住登录状态", IsChecked = true, FontSize = 12,
                    Foreground = new SolidColorBrush(Color.Parse("#aaaaaa")),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0)
                };

                var tipsText = new TextBlock
                {
                    Text = "登录后可使用多终端漫游等高级功能。\n您可以注册登录，也可以直接关闭继续匿名使用。",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.Parse("#8888aa")),
                    TextWrapping = TextWrapping.Wrap, LineHeight = 20,
                    Margin = new Thickness(0, 0, 0, 4)
                };

                var tipsBorder = new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#16213e")),
                    BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff")),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(14, 10, 14, 10),
                    Child = tipsText
                };

                // Each mode must set visibility, title, confirm text and toggle text together, or
                // the dialog shows one mode while validating as the other.
                modeToggleBtn.Click += (_, _) =>
                {
                    isLoginMode = !isLoginMode;
                    if (isLoginMode)
                    {
                        displayNameField.IsVisible = false;
                        passwordConfirmField.IsVisible = false;
                        dialog.WithTitle("密码登录 / 注册");
                        dialog.WithConfirmText("登 录");
                        modeToggleBtn.Content = "没有账号？立即注册";
                    }
                    else
                    {
                        displayNameField.IsVisible = true;
                        passwordConfirmField.IsVisible = true;
                        dialog.WithTitle("账号注册");
                        dialog.WithConfirmText("注 册");
                        modeToggleBtn.Content = "已有账号？返回登录";
                    }
                };

                dialog.AddContent(tipsBorder)
                    .AddField("用户名", usernameBox)
                    .AddContent(displayNameField).AddField("密码", passwordBox)
                    .AddContent(passwordConfirmField)
                    .AddContent(errorBlock)
                    .AddContent(rememberMeCheck)
                    .AddContent(modeToggleBtn)
                    .WithConfirmValidator(async () =>
                    {
                        var username = usernameBox.Text?.Trim() ?? "";
                        // The password is trimmed like the username, so leading or trailing spaces
                        // never reach the server; the registration branch compares and sends the
                        // same trimmed value, and changing one path alone would let accounts be
                        // created that can't log in.
                        var password = passwordBox.Text?.Trim() ?? "";

                        // Empty fields are rejected before any request is sent; each failure shows
                        // its message in errorBlock and returns false to the dialog.
                        if (string.IsNullOrEmpty(username)) { errorBlock.IsVisible = true; errorBlock.Text = "请输入用户名"; return false; }
                        if (string.IsNullOrEmpty(password)) { errorBlock.IsVisible = true; errorBlock.Text = "请输入密码"; return false; }

                        if (isLoginMode)
                        {
                            var result = await api.LoginAsync(username, password);
                            if (result.Success && result.User != null)
                            {
                                bool remember = rememberMeCheck.IsChecked == true;

                                // The token is read from the same api instance that just logged
                                // in, so this call must stay after LoginAsync and use that
                                // instance.
                                var token = AccountManager.GetJwtToken(api);
                                // Only when "remember" is checked are the user and token persisted
                                // together through Save; otherwise only the token is handed to
                                // UpdateJwtToken and the user record is not saved.
                                if (remember)
                                {
                                    AccountManager.Save(result.User, remember, token);
                                }
                                else
                                {
                                    AccountManager.UpdateJwtToken(token);
                                }

                                await ShowSuccessNotification($"欢迎，{result.User.DisplayName}！登录成功。");
                                return true;
                            }
                            else
                            {
                                errorBlock.IsVisible = true;
                                errorBlock.Text = result.Error ?? "登录失败";
                                return false;
                            }
                        }
                        else
                        {
                            var displayName = displayNameBox.Text?.Trim() ?? "";
                            var passwordConfirm = passwordConfirmBox.Text?.Trim() ?? "";

                            if (string.IsNullOrEmpty(displayName)) { errorBlock.IsVisible = true; errorBlock.Text = "请输入显示名称"; return false; }
                            // Both values are already trimmed, so "abc " and "abc" count as
                            // matching.
                            if (password != passwordConfirm) { errorBlock.IsVisible = true; errorBlock.Text = "两次输入的密码不一致"; return false; }

                            // Registration only reports success; it doesn't sign in or save
                            // anything through AccountManager.
                            var result = await api.RegisterAsync(username, displayName, password);
                            if (result.Success)
                            {
                                await ShowSuccessNotification($"注册成功！欢迎，{result.Username}");
                                return true;
                            }
                            else
                            {
                                errorBlock.IsVisible = true;
                                errorBlock.Text = result.Error ?? "注册失败";
                                return false;
                            }
                        }
                    });

                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the dialog is only logged and not
                // rethrown, so callers continue as if the dialog was closed.
                FileLogger.Log($"Login dialog error: {ex.Message}");
            }
        }

        #endregion
#endif

        internal async Task ConnectFlightControllerAsync()
        {
            if (_msp == null)
                return;
            _reconnectPort = null;

            // The same action toggles: when already connected it disconnects, updates status and
            // stops telemetry and the connection timer instead of reconnecting.
            if (_msp.IsConnected)
            {
                _msp.Disconnect();
                ShowToast("已断开连接", "info");
                UpdateConnectionStatus(false);
                StopTelemetry();
                _connectionTimer?.Stop();
                return;
            }

            var portName = _viewModel.SelectedPort;
            // With no port chosen, the user is sent to the connect page rather than trying a
            // default port.
            if (string.IsNullOrEmpty(portName))
            {
                ShowToast("请先在连接页面选择串口", "warning");
                OnNavigationRequested("connection");
                return;
            }

            // 115200 is used when no view exists, nothing is selected, "自动检测" is selected, or the
            // text isn't an integer; e.g. "57600" gives 57600, "abc" keeps 115200.
            var baud = 115200;
            var baudItem = ConnectionPageView?.BaudRate.SelectedItem as string;
            if (baudItem != null && baudItem != "自动检测" && int.TryParse(baudItem, out var b))
                baud = b;

            ShowToast($"正在连接 {portName}...", "info");
            Log($"连接 {portName} @ {baud}");

            try
            {
                var result = await _msp.ConnectAutoAsync(portName, baud);
                if (result.Success)
                {
                    ShowToast($"已连接到 {portName}", "success");
                    UpdateConnectionStatus(true);
                    _reconnectPort = portName;

                    // Controller info is fetched and awaited before telemetry starts, so the two
                    // never run at the same time at connect.
                    await FetchFlightControllerInfoAsync();
                    StartTelemetry();
                }
                else
                {
                    // A failed connect leaves the connection status untouched and starts no
                    // telemetry.
                    ShowToast($"连接失败: {result.ErrorMessage}", "error");
                }
            }
            catch (Exception ex)
            {
                ShowToast($"连接异常: {ex.Message}", "error");
                Log($"连接异常: {ex.Message}");
            }
        }
    }
}
