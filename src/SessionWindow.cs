/*
 * WPF window that asks Clock to restore its placement by title once its handle exists, and on
 * close hands Clock a record of its title and bounds.
 */
using System;
using System.Windows;

public sealed class SessionWindow : Window {
    static SessionWindow() {
        // Makes WPF look up a default style keyed by SessionWindow rather than Window.
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SessionWindow), new FrameworkPropertyMetadata(typeof(SessionWindow)));
    }

    public SessionWindow() { }

    protected override void OnSourceInitialized(EventArgs e) {
        Clock.RestoreWindow(string.Empty, Title, this);
        base.OnSourceInitialized(e);
    }

    protected override void OnClosed(EventArgs e) {
        WindowStateRecord record = new WindowStateRecord();
        record.SetKey(string.Empty);
        record.SetTitle(Title);
        record.SetBounds(this);
        Clock.SaveWindow(record);
        // Hands focus back to the owning window, if there is one.
        if (Owner != null) {
            Owner.Focus();
        }
        base.OnClosed(e);
    }
}
