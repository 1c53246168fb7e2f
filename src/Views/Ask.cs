/*
 * Builds small modal prompts on the shared Ui dialog frame, plus combo boxes whose items keep
 * their value in Tag. Ask.Text shows one prompt with a text box and returns what was typed.
 * Choices.Value reads the selected Tag back out.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using IxveLix.Meetings;

namespace IxveLix.Views;

sealed record StartChoice(Meeting Meeting, string? Mic, bool System, bool Live);

static class Ask {
    /// <summary>
    /// Returns the typed text on OK. Cancel or closing the window returns null, because the result
    /// is only captured inside the OK handler.
    /// </summary>
    public static string Text(string title, string prompt, string value = "", bool multiline = false) {
        var w = Ui.Dialog(title, out var body, out var buttons, 460);
        body.Children.Add(new TextBlock {
            Text = prompt,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });

        var box = new TextBox {
            Text = value,
            Style = Ui.Style("Field"),
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Height = multiline ? 120 : double.NaN,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        AutomationProperties.SetAutomationId(box, "AskText");
        body.Children.Add(box);

        string result = null;
        buttons.Children.Add(Ui.DialogButton(L.T("ตกลง"), true, (_, _) => {
            result = box.Text;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            w.DialogResult = true;
        }, "AskOk"));
        buttons.Children.Add(Ui.DialogButton(L.T("ยกเลิก"), false, (_, _) => w.Close()));

        // Focus waits for Loaded because the box can't take keyboard focus before the window is
        // shown.
        w.Loaded += (_, _) => {
            box.Focus();
            box.SelectAll();
        };
        return w.ShowDialog() == true ? result : null;
    }
}

static class Choices {
    public static ComboBox Kinds(MeetingKind selected) {
        var combo = new ComboBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var k in Enum.GetValues<MeetingKind>()) {
            // The enum value goes in Tag, so Choices.Value can return it no matter what the label
            // says.
            combo.Items.Add(new ComboBoxItem { Content = Export.Words.Of(k), Tag = k, IsSelected = k == selected });
        }
        return combo;
    }

    public static ComboBox Languages(string selected) {
        var combo = new ComboBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var (value, label) in new[] {
                     ("auto", L.T("ไทยและอังกฤษปนกัน")),
                     ("th", L.T("ภาษาไทย")),
                     ("en", L.T("ภาษาอังกฤษ"))
                 }) {
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = value, IsSelected = value == selected });
        }
        return combo;
    }

    /// <summary>
    /// Returns the fallback when nothing is selected or the Tag isn't a T. For example,
    /// Languages("fr") selects no item, so Value(combo, "auto") gives "auto".
    /// </summary>
    public static T Value<T>(ComboBox c, T fallback) =>
        c.SelectedItem is ComboBoxItem { Tag: T v } ? v : fallback;
}
