/*
 * Copies the device ID text box contents to the clipboard when its button is clicked, wiring that
 * click handler once the view first loads.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GardeTro.SimpleDiag.Views;

public partial class SettingsPage : UserControl
{
	private bool _copyEventBound;

	public SettingsPage()
	{
		InitializeComponent(loadXaml: true);
		base.Loaded += OnLoaded;
	}

	private void OnLoaded(object? _, RoutedEventArgs __)
	{
		// Loaded can fire again after reattachment, so the flag stops a second click handler from
		// being added.
		if (_copyEventBound)
		{
			return;
		}
		_copyEventBound = true;
		CopyDeviceIdBtn.Click += async delegate
		{
			string text = DeviceIdBox.Text;
			if (!string.IsNullOrEmpty(text))
			{
				// Without a hosting top level there is no clipboard, and nothing is copied.
				Avalonia.Input.Platform.IClipboard clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
				if (clipboard != null)
				{
					await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboard, text);
				}
			}
		};
	}
}
