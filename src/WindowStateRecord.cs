using System.Globalization;
using System.Windows;

/// <summary>
/// A window's place and size, kept under a key and the window's title.
/// </summary>
internal sealed class WindowStateRecord
{
	private string key = string.Empty;
	private string title = string.Empty;
	private Rect bounds;

	public void SetKey(string value)
	{
		key = value;
	}

	public void SetTitle(string value)
	{
		title = value;
	}

	/// <summary>
	/// A maximized or minimized window is stored with the place it has when restored.
	/// </summary>
	public void SetBounds(Window window)
	{
		bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.Width, window.Height) : window.RestoreBounds;
	}

	public string GetSettingName()
	{
		return SettingName(key, title);
	}

	public string GetBounds()
	{
		return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3}", bounds.X, bounds.Y, bounds.Width, bounds.Height);
	}

	public static string SettingName(string key, string title)
	{
		return "Window." + key + "." + title;
	}
}
