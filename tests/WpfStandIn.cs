// Test stand-in for the few WPF types that the program's tested code names: WPF is not on these
// machines. Mono loads every assembly attribute (WPF's ThemeInfo among them) before it lets the
// tests reach the program's internal types, lays out TreeItem's WPF fields, and compiles
// MyConnect.Login, which shows its errors in a message box. This assembly answers for
// PresentationFramework and PresentationCore with these types; the message box only records what
// it was asked to show.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Windows
{
    public enum ResourceDictionaryLocation { None, SourceAssembly, ExternalAssembly }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation) { }
    }

    public class Window { }

    public class Application
    {
        public static Application Current { get; } = new Application();
        public Window MainWindow { get; set; }
    }

    public enum MessageBoxButton { OK }
    public enum MessageBoxImage { None, Error = 16, Information = 64 }
    public enum MessageBoxResult { None }

    public static class MessageBox
    {
        public static readonly List<string> Shown = new List<string>();

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Shown.Add(caption + ": " + text);
            return MessageBoxResult.None;
        }

        public static MessageBoxResult Show(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(text, caption, button, icon);
        }
    }
}

namespace System.Windows.Controls
{
    public class TextBlock { }
    public class TextBox { }
}

namespace System.Windows.Media
{
    public class Brush { }
    public struct Color
    {
        public static Color FromRgb(byte r, byte g, byte b) { return new Color(); }
    }
    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

internal static class WpfStandIn
{
    [ModuleInitializer]
    internal static void Register()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string name = new AssemblyName(e.Name).Name;
            return name == "PresentationFramework" || name == "PresentationCore" ? typeof(WpfStandIn).Assembly : null;
        };
    }
}
