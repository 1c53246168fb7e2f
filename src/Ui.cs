/*
 * Builds the shared WPF pieces the views put together: toolbar buttons, glyph icons, menus,
 * message boxes and a fixed-width modal dialog frame. Brushes and styles are looked up by key in
 * the application resources, so those keys must be loaded before any builder runs. Message boxes
 * and dialogs attach to the main window. Numbers go through ParseNumber and Num in invariant
 * culture, so a value written out reads back the same.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxveLix;

// widgets shared by the views: every toolbar control should look
// exactly like its neighbour
static class Ui {
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Leelawadee UI");

    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];
    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    /// <summary>
    /// When no brush is given, the icon takes the theme's TextBrush, so it matches plain text
    /// beside it.
    /// </summary>
    public static TextBlock Glyph(string glyph, double size = 14, Brush brush = null) => new() {
        Text = glyph,
        FontFamily = IconFont,
        FontSize = size,
        Foreground = brush ?? Res("TextBrush"),
        VerticalAlignment = VerticalAlignment.Center
    };

    // glyph + caption, for the widgets that carry a named command
    public static StackPanel IconText(string glyph, string text, Brush iconBrush = null) {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = 13,
            Foreground = iconBrush ?? Res("TextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 1, 6, 0)
        });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// An empty caption gives an icon-only button, and the tooltip then carries the meaning. Any
    /// other caption puts the glyph and text side by side.
    /// </summary>
    public static Button Tool(string glyph, string text, string tip, RoutedEventHandler click,
                              string id = null, Brush iconBrush = null) {
        var b = new Button {
            Style = Style("ToolButton"),
            ToolTip = tip,
            Content = text.Length == 0 ? Glyph(glyph, brush: iconBrush) : IconText(glyph, text, iconBrush)
        };
        b.Click += click;
        // The automation id is set only when one is given, so UI automation can find the button by
        // a stable name.
        if (id != null) {
            AutomationProperties.SetAutomationId(b, id);
        }
        return b;
    }

    public static Border VLine() => new() {
        Width = 1,
        Background = Res("LineBrush"),
        Margin = new Thickness(6, 5, 6, 5)
    };

    /// <summary>
    /// A null gesture becomes an empty string, so no shortcut text is shown. The click handler
    /// drops the sender and event arguments and just runs the action.
    /// </summary>
    public static MenuItem Item(string header, Action action, string glyph = null, string gesture = null) {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
        if (glyph != null) {
            item.Icon = Glyph(glyph, 13);
        }
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Items are added as given, so callers can mix MenuItems with separators. Setting IsOpen shows
    /// the menu at once, just below the target.
    /// </summary>
    public static void DropDown(FrameworkElement target, params object[] items) {
        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var item in items) {
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    public static void Warn(Exception ex, Window owner = null) =>
        MessageBox.Show(owner ?? Application.Current.MainWindow, Errors.Describe(ex),
                        "GarnoTra Meeting Assistant", MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void Info(string text, Window owner = null) =>
        MessageBox.Show(owner ?? Application.Current.MainWindow, text,
                        "GarnoTra Meeting Assistant", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// No is the default answer, so pressing Enter declines. The method returns true only when Yes
    /// is chosen.
    /// </summary>
    public static bool Confirm(string text, Window owner = null, MessageBoxImage icon = MessageBoxImage.Question) =>
        MessageBox.Show(owner ?? Application.Current.MainWindow, text,
                        "GarnoTra Meeting Assistant", MessageBoxButton.YesNo, icon, MessageBoxResult.No) == MessageBoxResult.Yes;

    // modal frame every dialog shares: scrolling body, action row, fixed width
    public static Window Dialog(string title, out StackPanel body, out StackPanel buttons,
                                double width = 460) {
        body = new StackPanel { Margin = new Thickness(20, 16, 20, 8) };
        buttons = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 8, 20, 16)
        };

        var grid = new DockPanel();
        // The buttons are docked and added first, so the ScrollViewer, added last, fills the space
        // that remains.
        DockPanel.SetDock(buttons, Dock.Bottom);
        grid.Children.Add(buttons);
        grid.Children.Add(new ScrollViewer {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        var owner = Application.Current.MainWindow;
        return new Window {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            // owned by the main window only while it is shown
            Owner = owner is { IsVisible: true } ? owner : null,
            ShowInTaskbar = false,
            FontFamily = (FontFamily)Application.Current.Resources["UiFont"],
            Background = Brushes.White,
            Content = grid
        };
    }

    /// <summary>
    /// The primary button is also IsDefault, so Enter triggers it. Every button gets a left margin,
    /// which spaces out the right-aligned row.
    /// </summary>
    public static Button DialogButton(string text, bool primary, RoutedEventHandler click, string id = null) {
        var b = new Button {
            Content = text,
            Style = Style(primary ? "PrimaryButton" : "BaseButton"),
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 90,
            IsDefault = primary
        };
        b.Click += click;
        if (id != null) {
            AutomationProperties.SetAutomationId(b, id);
        }
        return b;
    }

    public static Button SecondaryButton(string text, RoutedEventHandler click) => DialogButton(text, false, click);

    public static TextBlock Label(string text) => new() {
        Text = text,
        Style = (Style)Application.Current.Resources["Label"],
        Margin = new Thickness(0, 8, 0, 3)
    };

    // invariant-culture parse so "6.00" round-trips whatever the OS locale
    public static double? ParseNumber(string text) {
        // A comma is read as the decimal point, so "6,5" becomes "6.5" and parses to 6.5. Text
        // such as "NaN" or "Infinity" parses, but the IsFinite check turns it into null.
        text = text.Trim().Replace(',', '.');
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out var n) && double.IsFinite(n)
            ? n : null;
    }

    /// <summary>
    /// Rounds to two places and drops trailing zeros: 6.0 gives "6", 3.14159 gives "3.14" and 2.50
    /// gives "2.5". ParseNumber reads each of these back.
    /// </summary>
    public static string Num(double v) => Math.Round(v, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
