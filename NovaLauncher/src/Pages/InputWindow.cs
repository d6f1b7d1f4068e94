/*
 * Shows a small modal prompt that asks for one line of text, built entirely in code with a
 * heading, a text box seeded with an initial value, and a confirm button. The button sets
 * DialogResult to true, which closes a window opened with ShowDialog, and the caller then reads
 * the typed text from ValueText.
 */
using System.Windows;
using System.Windows.Controls;

namespace NovaLauncher.Pages;

public class InputWindow : Window
{
    private readonly TextBox _box = new();
    /// <summary>
    /// Reads the box live, so the text stays readable after the window closes.
    /// </summary>
    public string ValueText => _box.Text;

    public InputWindow(string title, string initial = "")
    {
        Title = title;
        Width = 380; Height = 200;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.ToolWindow;
        Background = Ui.Panel;

        var sp = new StackPanel { Margin = new Thickness(16) };
        sp.Children.Add(new TextBlock { Text = title, Foreground = Ui.Text, FontSize = 14,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        _box.Text = initial;
        _box.FontSize = 13.5;
        _box.Height = 36;
        _box.VerticalContentAlignment = VerticalAlignment.Center;
        _box.Style = (Style)System.Windows.Application.Current.Resources["NovaInputStyle"];
        sp.Children.Add(_box);
        var ok = Ui.Primary("确定", (_, _) => { DialogResult = true; });
        ok.Margin = new Thickness(0, 14, 0, 0);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.MinWidth = 88;
        sp.Children.Add(ok);
        Content = sp;

        NovaWindowChrome.Apply(this);

        // Selecting the initial text first means the user's first keystroke replaces it.
        _box.SelectAll(); _box.Focus();
    }
}
