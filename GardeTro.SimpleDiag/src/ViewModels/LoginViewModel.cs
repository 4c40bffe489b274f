/*
 * Runs a combined login and registration form. SubmitAsync checks the bound fields and asks the
 * service which user this terminal is already bound to. It then logs in or registers through the
 * API client. On success it stores a session through LocalUserContext, honouring RememberMe, and
 * sets LoginSucceeded; failures go to ErrorMessage. IsLoginMode picks the branch and drives the
 * three computed label properties.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeTro.Comm.Client;

namespace GardeTro.SimpleDiag.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly ServiceApiClient _api;

    [ObservableProperty] private bool _isLoginMode = true;
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _loginSucceeded;
    [ObservableProperty] private string _loggedInDisplayName = "";
    [ObservableProperty] private bool _rememberMe = true;

    public LoginViewModel(ServiceApiClient api)
    {
        _api = api;
    }

    public string ModeTitle => IsLoginMode ? "密码登录" : "注册账号";
    public string SwitchModeText => IsLoginMode ? "没有账号？立即注册" : "已有账号？返回登录";
    public string ActionButtonText => IsLoginMode ? "登 录" : "注 册";

    /// <summary>
    /// Generated hook that runs after IsLoginMode changes. The computed labels have no backing
    /// fields, so without these notifications the bindings would keep the old mode's text. Clearing
    /// the error stops one mode's message from showing in the other.
    /// </summary>
    partial void OnIsLoginModeChanged(bool value)
    {
        ErrorMessage = "";
        OnPropertyChanged(nameof(ModeTitle));
        OnPropertyChanged(nameof(SwitchModeText));
        OnPropertyChanged(nameof(ActionButtonText));
    }

    [RelayCommand]
    private void SwitchMode()
    {
        IsLoginMode = !IsLoginMode;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Cleared first so a message from an earlier attempt never survives. Each check returns at
        // the first missing field, so only one message shows. DisplayName is required only in
        // register mode.
        ErrorMessage = "";
        if (string.IsNullOrWhiteSpace(UserName))
        {
            ErrorMessage = "请输入用户名";
            return;
        }
        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "请输入密码";
            return;
        }
        if (!IsLoginMode && string.IsNullOrWhiteSpace(DisplayName))
        {
            ErrorMessage = "请输入显示名称";
            return;
        }

        IsBusy = true;
        try
        {
            // 检查终端是否已绑定其他用户
            var meResult = await _api.GetMyUserInfoAsync();
            // Set only when the call succeeded and reports a logged-in user. A null result, a
            // failure or a not-logged-in state all count as unbound, so they never block login or
            // registration.
            string? boundUserId = (meResult?.Success == true && meResult!.Data?.IsLoggedIn == true)
                ? meResult.Data.UserId
                : null;

            if (IsLoginMode)
            {
                var result = await _api.LoginAsync(UserName, Password);
                if (result?.Success == true && result.Data != null)
                {
                    // Checked only after the server accepts the credentials, and compared
                    // case-insensitively: bound "ABC" with returned "abc" passes. On a mismatch no
                    // session is saved.
                    if (!string.IsNullOrEmpty(boundUserId) &&
                        !string.Equals(boundUserId, result.Data.UserId, StringComparison.OrdinalIgnoreCase))
                    {
                        ErrorMessage = "该终端已绑定到其他用户，不允许切换用户登录";
                        return;
                    }
                    var session = new UserSession
                    {
                        UserId = result.Data.UserId,
                        UserName = result.Data.UserName,
                        DisplayName = result.Data.DisplayName
                    };
                    LocalUserContext.SaveLoginSession(session, RememberMe);
                    LoggedInDisplayName = session.DisplayName;
                    LoginSucceeded = true;
                }
                else
                {
                    // The server's message wins; the fallback shows only when the result or its
                    // Message is null.
                    ErrorMessage = result?.Message ?? "登录失败，请检查用户名和密码";
                }
            }
            else
            {
                // A bound terminal refuses registration before any account is created.
                if (!string.IsNullOrEmpty(boundUserId))
                {
                    ErrorMessage = "该终端已绑定到其他用户，不允许注册新用户";
                    return;
                }
                var result = await _api.RegisterAsync(UserName, DisplayName, Password);
                if (result?.Success == true && result.Data != null)
                {
                    var session = new UserSession
                    {
                        UserId = result.Data.UserId,
                        UserName = result.Data.UserName,
                        DisplayName = result.Data.DisplayName
                    };
                    LocalUserContext.SaveLoginSession(session, RememberMe);
                    LoggedInDisplayName = session.DisplayName;
                    LoginSucceeded = true;
                }
                else
                {
                    ErrorMessage = result?.Message ?? "注册失败，请重试";
                }
            }
        }
        catch (Exception ex)
        {
            // Catches exceptions from any of the API calls or from saving the session. The early
            // returns above also pass through finally, so IsBusy is cleared on every path.
            ErrorMessage = $"网络错误：{ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
