using System.Windows;

internal enum MessageIcon
{
	Error,
	Information
}

/// <summary>
/// The program's message box, shown over its owner window when there is one.
/// </summary>
internal static class MessageDialog
{
	public static void Show(Window owner, string title, string message, MessageIcon icon)
	{
		MessageBoxImage image = icon == MessageIcon.Error ? MessageBoxImage.Error : MessageBoxImage.Information;
		if (owner != null)
		{
			MessageBox.Show(owner, message, title, MessageBoxButton.OK, image);
		}
		else
		{
			MessageBox.Show(message, title, MessageBoxButton.OK, image);
		}
	}
}
