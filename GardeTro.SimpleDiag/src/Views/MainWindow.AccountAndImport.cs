using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Messaging;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;
using GardeTro.Comm.Client;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    // ==================== 用户菜单 ====================

    private async void OnOpenAccountManage(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Close the user menu first so it does not stay open behind the modal dialog.
        UserMenuPopup.IsOpen = false;
        try
        {
            var win = new AccountManageWindow(new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText()));
            var session = LocalUserContext.CurrentUser;
            if (session != null) win.SetCurrentNickname(session.DisplayName);
            // After an unbind the button falls back to the login prompt, because the terminal no
            // longer holds a session.
            win.OnUnbindCompleted = () =>
            {
                UpdateLoginDisplay("登录");
                LoginBtn.SetValue(ToolTip.TipProperty, "登录/注册");
                ShowToast("终端绑定已解除，请重新登录", "info");
            };
            await win.ShowDialog(this);

            // 账户管理窗口关闭后（可能改了昵称），刷新显示
            var latest = LocalUserContext.CurrentUser;
            if (latest != null) UpdateLoginDisplay(latest.DisplayName);
        }
        catch (Exception ex)
        {
            FileLogger.Log($"AccountManage window error: {ex.Message}");
        }
    }

#if LEGACY_LOGIN // LoginWindow code-behind (TryLogin) standing in MainWindow; LoginViewModel.SubmitAsync is the built copy
    // ==================== 登录/注册（通过服务器 API） ====================

    private async Task<bool> TryLogin()
    {
        ErrorBlock.IsVisible = false;

        // 用户名校验
        if (string.IsNullOrWhiteSpace(UsernameBox.Text))
        {
            ErrorBlock.Text = "请输入用户名";
            ErrorBlock.IsVisible = true;
            UsernameBox.Focus();
            return false;
        }
        // The length is checked on the untrimmed text. The pattern below allows no whitespace, so
        // the later Trim never changes an accepted name.
        if (UsernameBox.Text.Length > 30)
        {
            ErrorBlock.Text = "用户名不能超过 30 个字符";
            ErrorBlock.IsVisible = true;
            UsernameBox.Focus();
            return false;
        }
        if (!System.Text.RegularExpressions.Regex.IsMatch(UsernameBox.Text, @"^[a-zA-Z0-9_]+$"))
        {
            ErrorBlock.Text = "用户名仅允许大小写字母、数字和下划线";
            ErrorBlock.IsVisible = true;
            UsernameBox.Focus();
            return false;
        }

        // 密码校验
        if (string.IsNullOrWhiteSpace(PasswordBox.Text))
        {
            ErrorBlock.Text = "请输入密码";
            ErrorBlock.IsVisible = true;
            PasswordBox.Focus();
            return false;
        }
        // The password is never trimmed, so spaces count toward the 6 characters.
        if (PasswordBox.Text.Length < 6)
        {
            ErrorBlock.Text = "密码至少需要 6 位字符";
            ErrorBlock.IsVisible = true;
            PasswordBox.Focus();
            return false;
        }

        // 注册模式额外校验
        if (!isLoginMode)
        {
            if (string.IsNullOrWhiteSpace(DisplayNameBox.Text))
            {
                ErrorBlock.Text = "请输入显示名称";
                ErrorBlock.IsVisible = true;
                DisplayNameBox.Focus();
                return false;
            }
            if (PasswordBox.Text != PasswordConfirmBox.Text)
            {
                ErrorBlock.Text = "两次输入的密码不一致";
                ErrorBlock.IsVisible = true;
                PasswordConfirmBox.Focus();
                return false;
            }
        }

        try
        {
            // 获取当前终端绑定的用户ID
            var meResult = await _apiClient.GetMyUserInfoAsync();
            // A failed lookup or a logged-out terminal gives null, and then no binding check
            // applies to the login or registration below.
            string? boundUserId = meResult?.Success == true && meResult.Data?.IsLoggedIn == true
                ? meResult.Data.UserId : null;
            // IsChecked is nullable, so an indeterminate checkbox counts as remember-me.
            bool rememberMe = rememberMeCheck.IsChecked != false;

            if (isLoginMode)
            {
                var result = await _apiClient.LoginAsync(UsernameBox.Text.Trim(), PasswordBox.Text);
                if (result?.Success == true && result.Data != null)
                {
                    // 安全策略：已绑定终端不允许切换到不同用户
                    if (!string.IsNullOrEmpty(boundUserId)
                        && !string.Equals(boundUserId, result.Data.UserId, StringComparison.OrdinalIgnoreCase))
                    {
                        ErrorBlock.Text = "该终端已绑定到其他用户，不允许切换用户登录";
                        ErrorBlock.IsVisible = true;
                        return false;
                    }
                    LocalUserContext.SaveLoginSession(new UserSession
                    {
                        UserId = result.Data.UserId,
                        UserName = result.Data.UserName,
                        DisplayName = result.Data.DisplayName
                    }, rememberMe);
                    UpdateLoginDisplay(result.Data.DisplayName);
                    ShowToast($"登录成功，欢迎 {result.Data.DisplayName}！", "success");
                    // Fire-and-forget: the login returns without waiting for the frame name
                    // refresh.
                    _ = FrameNameCache.RefreshAsync(_apiClient);
                    return true;
                }
                // The server message is preferred, and the fixed text is used only when the server
                // gave none.
                ErrorBlock.Text = result?.Message ?? "登录失败，请检查用户名和密码";
                ErrorBlock.IsVisible = true;
                return false;
            }
            else
            {
                var result = await _apiClient.RegisterAsync(
                    UsernameBox.Text.Trim(),
                    DisplayNameBox.Text.Trim(),
                    PasswordBox.Text);
                if (result?.Success == true && result.Data != null)
                {
                    // 安全策略：已绑定终端不允许注册新用户
                    if (!string.IsNullOrEmpty(boundUserId)
                        && !string.Equals(boundUserId, result.Data.UserId, StringComparison.OrdinalIgnoreCase))
                    {
                        ErrorBlock.Text = "该终端已绑定到其他用户，不允许注册新用户";
                        ErrorBlock.IsVisible = true;
                        return false;
                    }
                    LocalUserContext.SaveLoginSession(new UserSession
                    {
                        UserId = result.Data.UserId,
                        UserName = result.Data.UserName,
                        DisplayName = result.Data.DisplayName
                    }, rememberMe);
                    UpdateLoginDisplay(result.Data.DisplayName);
                    ShowToast($"注册成功，欢迎 {result.Data.DisplayName}！", "success");
                    return true;
                }
                // Registration failures and network errors both fall through to the shared display
                // below.
                ErrorBlock.Text = result?.Message ?? "注册失败，请重试";
            }
        }
        catch (Exception ex)
        {
            ErrorBlock.Text = $"网络错误：{ex.Message}";
        }

        ErrorBlock.IsVisible = true;
        return false;
    }
#endif

    // ==================== 控制标签页导入 ====================

    /// <summary>
    /// 控制标签页分支导入：读原始行，筛选各自分支命令
    /// </summary>
    private async Task ImportControlSection(string sectionName, string filePath)
    {
        if (_msp == null || !_msp.IsConnected) { ShowToast("飞控未连接", "warning"); return; }
        if (!File.Exists(filePath)) { ShowToast($"配置文件不存在: {filePath}", "error"); return; }

        try
        {
            var lines = await File.ReadAllLinesAsync(filePath);
            var allCommands = new List<string>();

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                // Blank lines and lines starting with # are skipped. Only the set, aux and rxfail
                // prefixes are kept, matched case-sensitively with a single following space.
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#")) continue;
                if ((trimmed.StartsWith("set ") || trimmed.StartsWith("aux ") || trimmed.StartsWith("rxfail "))
                    && MatchesSection(trimmed, sectionName))
                    allCommands.Add(trimmed);
            }

            // Returning here means the busy state and pause flag are never touched.
            if (allCommands.Count == 0) { ShowToast($"{sectionName} 分支无可导入命令", "warning"); return; }

            _viewModel.IsWriting = true;
            _viewModel.WriteProgressText = $"正在导入{sectionName}… 0/{allCommands.Count}";
            _viewModel.WriteProgressPercent = 0;
            _isPaused = true;
            try
            {
                // Only the All and Basic sections are written with isAllMode true.
                bool isAllMode = sectionName == "All" || sectionName == "Basic";
                // Progress<int> posts to the context it was created on. From then on the text
                // shows a percentage instead of the 0/N count.
                var progress = new Progress<int>(p => { _viewModel.WriteProgressPercent = p; _viewModel.WriteProgressText = $"正在导入{sectionName}… {p}%"; });
                var (written, failed) = await _msp.WriteCliConfigAsync(allCommands, isAllMode, progress);
                ShowToast($"已导入 {written} 条{sectionName}命令{(failed > 0 ? $"（{failed} 条失败）" : "")}", written > 0 ? "success" : "error");
                var imgName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                try
                {
                    // Usage is recorded through an optional plugin found by name. If its assembly
                    // cannot be resolved, the type stays null and nothing is called.
                    var recordType = Type.GetType("GardeTro.Plugin.AircraftShare.ViewModels.MyDownloadsViewModel, GardeTro.Plugin.AircraftShare");
                    var recordMethod = recordType?.GetMethod("RecordUsage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    recordMethod?.Invoke(null, new object[] { imgName });
                }
                catch { }
            }
            finally
            {
                // This runs even when the write throws, so the busy state and pause flag are
                // always cleared before the outer catch shows its toast.
                _isPaused = false;
                _viewModel.IsWriting = false;
                _viewModel.WriteProgressText = "";
            }
        }
        catch (Exception ex)
        {
            ShowToast($"导入失败: {ex.Message}", "error");
        }
    }
}
