using System;
using System.Windows;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

/// <summary>
/// The program's start: runs a SessionWindow as the main window.
/// </summary>
public sealed class App : Application
{
	[STAThread]
	public static void Main()
	{
		new App().Run(new SessionWindow());
	}
}
