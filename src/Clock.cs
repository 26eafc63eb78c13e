using System;
using System.Configuration;
using System.Globalization;
using System.Windows;

/// <summary>
/// Date, number and settings helper. Dates go to the database as Datum text and come back through
/// ParseDate; settings are the appSettings of the program's .config file.
/// </summary>
internal sealed class Clock
{
	private const string DatumFormat = "yyyy-MM-dd HH:mm:ss";

	/// <summary>
	/// The timestamp written at the start of each log line.
	/// </summary>
	public string Readf(DateTime value)
	{
		return value.ToString(CultureInfo.CurrentCulture);
	}

	public string Finetimef(DateTime value)
	{
		return value.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
	}

	public string Datum(DateTime value)
	{
		return value.ToString(DatumFormat, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Reads Datum text or a date in the current culture. A text that does not parse gives
	/// default(DateTime), whose year is 1.
	/// </summary>
	public DateTime ParseDate(string text)
	{
		DateTime result;
		if (!DateTime.TryParseExact(text, DatumFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
		{
			DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out result);
		}
		return result;
	}

	/// <summary>
	/// Reads a number in the current culture; a text that does not parse gives 0.
	/// </summary>
	public double ParseDouble(string text)
	{
		double result;
		double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result);
		return result;
	}

	public string FormatNumber(double value, int decimals)
	{
		return value.ToString("F" + decimals, CultureInfo.CurrentCulture);
	}

	/// <summary>
	/// Null when the setting is missing.
	/// </summary>
	public static string GetSetting(string name)
	{
		return ConfigurationManager.AppSettings[name];
	}

	/// <summary>
	/// Puts a window back where SaveWindow stored it under the same key and title. Without a stored
	/// place the window keeps its own.
	/// </summary>
	public static void RestoreWindow(string key, string title, Window window)
	{
		string stored = GetSetting(WindowStateRecord.SettingName(key, title));
		if (stored != null)
		{
			string[] parts = stored.Split(';');
			window.Left = double.Parse(parts[0], CultureInfo.InvariantCulture);
			window.Top = double.Parse(parts[1], CultureInfo.InvariantCulture);
			window.Width = double.Parse(parts[2], CultureInfo.InvariantCulture);
			window.Height = double.Parse(parts[3], CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Stores a window's place in the program's .config file.
	/// </summary>
	public static void SaveWindow(WindowStateRecord record)
	{
		Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
		config.AppSettings.Settings.Remove(record.GetSettingName());
		config.AppSettings.Settings.Add(record.GetSettingName(), record.GetBounds());
		config.Save(ConfigurationSaveMode.Modified);
		ConfigurationManager.RefreshSection("appSettings");
	}
}
