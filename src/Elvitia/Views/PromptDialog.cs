/*
 * Builds and shows a modal, borderless, right-to-left text prompt whose look comes from brushes
 * and styles in the application resources. The window holds a rounded card with the title, a
 * wrapping prompt line, a text box seeded with the default value, and Save and Cancel buttons. The
 * caller gets the trimmed text if Save closes the dialog, or null if it is closed any other way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RemoteShare.App;

/// <summary>Styled in-app text prompt.</summary>
public static class PromptDialog
{
    public static string? Ask(Window owner, string title, string prompt, string defaultValue = "")
    {
        // WindowStyle.None together with AllowsTransparency and a transparent background hides the
        // native frame, so the rounded Border below is the only visible shape;
        // SizeToContent.Height lets the window grow when the prompt wraps onto several lines.
        var win = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            FlowDirection = FlowDirection.RightToLeft
        };

        var card = new Border
        {
            Background = (Brush)Application.Current.Resources["AppBg"],
            CornerRadius = new CornerRadius(16),
            BorderBrush = (Brush)Application.Current.Resources["LineBrush"],
            BorderThickness = new Thickness(1),
            Padding = new Thickness(22),
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Foreground = (Brush)Application.Current.Resources["TextBrush"], FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        stack.Children.Add(new TextBlock { Text = prompt, Foreground = (Brush)Application.Current.Resources["MutedBrush"], FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });

        var box = new TextBox
        {
            Style = (Style)Application.Current.Resources["ModernTextBox"],
            Text = defaultValue,
        };
        stack.Children.Add(box);

        var buttons = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Only the Save handler sets this, so cancelling, pressing Escape or closing the window
        // some other way leaves it null.
        string? result = null;

        var save = new Button { Style = (Style)Application.Current.Resources["PrimaryButton"], Content = "حفظ", IsDefault = true };
        // Setting DialogResult closes the modal window; the text is trimmed, so "  abc " comes
        // back as "abc" and a whitespace-only entry comes back as an empty string, not null.
        save.Click += (_, _) => { result = box.Text.Trim(); win.DialogResult = true; };

        var cancel = new Button { Style = (Style)Application.Current.Resources["GhostButton"], Content = "إلغاء", Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(18, 0, 18, 0), IsCancel = true };
        cancel.Click += (_, _) => { win.DialogResult = false; };

        Grid.SetColumn(save, 0);
        Grid.SetColumn(cancel, 1);
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        stack.Children.Add(buttons);

        card.Child = stack;
        win.Content = card;

        // Focus and selection wait until the box is loaded, so typing straight away replaces the
        // default value.
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        win.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) win.DialogResult = false; };

        // ShowDialog blocks until the window closes, and only a true result hands back the saved
        // text.
        return win.ShowDialog() == true ? result : null;
    }
}
