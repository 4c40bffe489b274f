/*
 * Runs the login dialog. It binds a LoginViewModel built from the given API client and closes
 * itself with true once the model reports a successful login. Its public properties read the
 * model's results back after the dialog closes. On Windows, focusing the password box detaches the
 * input-method context from the window's native handle.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using GardeTro.Comm.Client;
using GardeTro.SimpleDiag.ViewModels;

namespace GardeTro.SimpleDiag.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;
    /// <summary>
    /// Passed as the flags argument so the null context is applied to the window's child windows as
    /// well.
    /// </summary>
    private const int IACE_CHILD = 1;

    [DllImport("imm32.dll", SetLastError = true)]
    private static extern nint ImmAssociateContextEx(nint hWnd, nint hIMC, uint dwFlags);

    /// <summary>
    /// The XAML compiler needs a public parameterless constructor; the program itself opens the
    /// window with its ServiceApiClient.
    /// </summary>
    public LoginWindow() => InitializeComponent(true);

    public LoginWindow(ServiceApiClient api)
    {
        InitializeComponent(true);
        _viewModel = new LoginViewModel(api);
        DataContext = _viewModel;
        // A successful login or register closes the window with true, the result ShowDialog<bool> awaits.
        _viewModel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(LoginViewModel.LoginSucceeded) && _viewModel.LoginSucceeded) Close(true); };
    }

    public bool LoginSucceeded => _viewModel.LoginSucceeded;
    /// <summary>
    /// Falls back to an empty string when the model has no display name.
    /// </summary>
    public string LoggedInDisplayName => _viewModel.LoggedInDisplayName ?? "";

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// 当密码框获得焦点时，将窗口的输入法上下文解除关联，彻底禁用输入法。
    /// </summary>
    private void PasswordBox_GotFocus(object? sender, RoutedEventArgs e)
    {
        // The imm32 call only runs on Windows.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var hwnd = TryGetHandle();
                // A zero handle means none could be obtained, so the input method is left
                // unchanged.
                if (hwnd != IntPtr.Zero)
                {
                    // 在该输入框获得焦点时，彻底禁用输入法。
                    ImmAssociateContextEx(hwnd, IntPtr.Zero, IACE_CHILD);
                }
            }
            catch { /* ignore */ }
        }
    }

    private nint TryGetHandle()
    {
        return TryGetWin32Handle(this);
    }

    private static nint TryGetWin32Handle(Window window)
    {
        try
        {
            // An exception or a null platform handle both yield zero, which the focus handler
            // skips.
            var platformHandle = window.TryGetPlatformHandle();
            if (platformHandle != null)
                return platformHandle.Handle;
        }
        catch { }
        return IntPtr.Zero;
    }
}
