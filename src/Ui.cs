/*
 * Builds the app's WinUI controls in code from one fixed light palette, so every page gets the
 * same colors whatever the system theme. The brushes are static fields shared by every control
 * made here. Field, button and text-box factories override per-control theme resource keys so each
 * visual state keeps these colors. Linked turns message text into runs and clickable links using
 * spans from ChatRules.LinkSpans. Stage places a cropped picture beside a scrolling card that
 * holds a form.
 */
namespace SybeTor;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

internal static class Ui
{
    /// <summary>
    /// The raw color is public beside its brush Mine, which is built from it, for callers that need
    /// a Color rather than a Brush.
    /// </summary>
    public static readonly Color MineColor = Color.FromArgb(255, 31, 58, 95);

    /// <summary>
    /// Each brush is a single instance reused by every control that takes it, so changing one
    /// brush's Color would repaint all of those controls at once.
    /// </summary>
    public static readonly SolidColorBrush Mine = new(MineColor);
    public static readonly SolidColorBrush MineText = new(Color.FromArgb(255, 255, 255, 255));
    public static readonly SolidColorBrush Muted = new(Color.FromArgb(255, 96, 96, 102));
    public static readonly SolidColorBrush Danger = new(Color.FromArgb(255, 164, 42, 42));
    public static readonly SolidColorBrush Line = new(Color.FromArgb(255, 220, 220, 224));
    public static readonly SolidColorBrush Bubble = new(Color.FromArgb(255, 236, 236, 240));
    public static readonly SolidColorBrush Paper = new(Color.FromArgb(255, 255, 255, 255));
    public static readonly SolidColorBrush Canvas = new(Color.FromArgb(255, 244, 243, 246));
    public static readonly SolidColorBrush Ink = new(Color.FromArgb(255, 28, 28, 30));

    public static TextBlock Text(string value, double size = 14, bool wrap = true, bool secondary = false)
    {
        // With secondary false, Foreground is left unset, so the block keeps its inherited or
        // default text color.
        var block = new TextBlock { Text = value, FontSize = size, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
        if (secondary) block.Foreground = Muted;
        return block;
    }

    // Message text with URLs turned into openable links.
    public static RichTextBlock Linked(string body, Brush foreground)
    {
        var block = new RichTextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, Foreground = foreground };
        var paragraph = new Paragraph();
        var at = 0;
        foreach (var link in ChatRules.LinkSpans(body))
        {
            if (link.Start > at)
            {
                paragraph.Inlines.Add(new Run { Text = body[at..link.Start] });
            }

            // A URL that does not parse as an absolute URI stays as plain text, so no characters
            // of the message are dropped.
            if (!Uri.TryCreate(link.Url, UriKind.Absolute, out var uri))
            {
                paragraph.Inlines.Add(new Run { Text = link.Url });
            }
            else
            {
                var hyperlink = new Hyperlink { Foreground = foreground, UnderlineStyle = UnderlineStyle.Single };
                hyperlink.Inlines.Add(new Run { Text = link.Url });
                // The click handler launches the URI itself through the Windows launcher; NavigateUri
                // is left unset, or the link would open a second time.
                hyperlink.Click += async (_, _) => await Windows.System.Launcher.LaunchUriAsync(uri);
                paragraph.Inlines.Add(hyperlink);
            }

            // End is used as an exclusive bound, because the next slice starts exactly there.
            at = link.End;
        }

        if (at < body.Length)
        {
            paragraph.Inlines.Add(new Run { Text = body[at..] });
        }

        // This is reached only when neither the loop nor the tail added anything, as with an empty
        // body, so the paragraph always holds at least one inline.
        if (paragraph.Inlines.Count == 0)
        {
            paragraph.Inlines.Add(new Run { Text = body });
        }

        block.Blocks.Add(paragraph);
        return block;
    }

    public static TextBlock Caption(string value) =>
        new() { Text = value, FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The block starts Collapsed for a null or empty message, so an unused error line takes no
    /// space. SetError applies the same rule later.
    /// </summary>
    public static TextBlock Error(string? value = null) =>
        new() { Text = value ?? "", Foreground = Danger, TextWrapping = TextWrapping.Wrap, Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible };

    public static TextBox Box(string header, string placeholder = "") =>
        new() { Header = header, PlaceholderText = placeholder };

    public static PasswordBox Secret(string header) =>
        new() { Header = header };

    public static TextBox Field(string header, string placeholder = "")
    {
        // Unlike Box, this gives a rounded, padded box of at least 44 pixels, then pins its colors
        // through FieldChrome.
        var box = new TextBox { Header = header, PlaceholderText = placeholder, CornerRadius = new CornerRadius(10), MinHeight = 44, Padding = new Thickness(12, 8, 12, 8) };
        FieldChrome(box);
        return box;
    }

    public static PasswordBox SecretField(string header)
    {
        var box = new PasswordBox { Header = header, CornerRadius = new CornerRadius(10), MinHeight = 44, Padding = new Thickness(12, 8, 12, 8) };
        FieldChrome(box);
        return box;
    }

    /// <summary>
    /// Accent can return null when the resource is not a Style, and the button then keeps its
    /// default style.
    /// </summary>
    public static Button Primary(string label) =>
        new() { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 36, Style = Accent() };

    public static Button Submit(string label)
    {
        var button = new Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinHeight = 46,
            CornerRadius = new CornerRadius(10),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
        };
        // The two darker blues are the hover and pressed shades of Mine.
        Paint(button, Mine, MineText, new SolidColorBrush(Color.FromArgb(255, 22, 44, 74)), new SolidColorBrush(Color.FromArgb(255, 16, 32, 54)));
        return button;
    }

    public static Button Link(string label)
    {
        var button = new Button { Content = label, MinHeight = 36, Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(8), FontSize = 13 };
        // At rest the button is transparent with Mine text. It shows Bubble on hover and a
        // slightly darker grey when pressed.
        Paint(button, Clear, Mine, Bubble, new SolidColorBrush(Color.FromArgb(255, 226, 226, 232)));
        return button;
    }

    public static Button Quiet(string label) =>
        new() { Content = label, HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 36 };

    public static Style? Accent() =>
        Application.Current.Resources["AccentButtonStyle"] as Style;

    public static StackPanel Form() =>
        new() { Spacing = 12, Padding = new Thickness(28, 26, 28, 22), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };

    public static Image Mark(double size = 64) =>
        new() { Source = FileImage("Square150x150Logo.png"), Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Left };

    public static TextBlock Title(string value, double size = 28)
    {
        // Titles never wrap, so a long title stays on one line.
        var title = Text(value, size, wrap: false);
        title.FontWeight = FontWeights.SemiBold;
        title.Foreground = Ink;
        return title;
    }

    // Stage: picture left (cropped to fill), a floating card right.
    public static UIElement Stage(UIElement form)
    {
        var grid = new Grid();
        // The columns split 5:6, with the left column held to at least 340. At 1100 wide they get
        // 500 and 600. At 700 wide, 5/11 of the width is about 318, so the left column gets 340
        // and the right gets 360.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star), MinWidth = 340 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });

        // UniformToFill scales the picture to cover the whole column, so parts of it run past the
        // column's edges.
        var artwork = new Image { Source = FileImage("stage-list.png"), Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var poster = new Grid { Background = new SolidColorBrush(Color.FromArgb(255, 18, 8, 10)) };
        poster.Children.Add(artwork);
        // The clip is rebuilt on every resize to match the poster's new size, so the overflowing
        // artwork stays inside its column.
        poster.SizeChanged += (_, e) => poster.Clip = new RectangleGeometry { Rect = new(0, 0, e.NewSize.Width, e.NewSize.Height) };
        grid.Children.Add(poster);

        var panel = new Grid { Background = Canvas };
        // The card is capped at 440 by 660. A taller form scrolls inside it vertically, and
        // horizontal scrolling is off, so content wraps to the card's width.
        var card = new Border
        {
            Background = Paper,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            MaxWidth = 440,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(36, 28, 36, 28),
            MaxHeight = 660,
            Child = new ScrollViewer { Content = form, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        panel.Children.Add(card);
        // The poster keeps the default column 0.
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);

        return grid;
    }

    /// <summary>
    /// The path points to the Assets folder next to the running app. Combining it with the base
    /// directory gives an absolute file path, which the Uri constructor requires.
    /// </summary>
    private static BitmapImage FileImage(string file) =>
        new(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", file)));

    // TextBox draws its chrome from theme resources, which follow Windows dark
    // mode. Re-point them at the design tokens instead.
    private static void FieldChrome(Control box)
    {
        box.Resources["TextControlBackground"] = Paper;
        box.Resources["TextControlBackgroundPointerOver"] = Paper;
        box.Resources["TextControlBackgroundFocused"] = Paper;
        box.Resources["TextControlBorderBrush"] = Line;
        box.Resources["TextControlBorderBrushPointerOver"] = new SolidColorBrush(Color.FromArgb(255, 176, 176, 184));
        box.Resources["TextControlBorderBrushFocused"] = Mine;
        box.Resources["TextControlForeground"] = Ink;
        box.Resources["TextControlForegroundPointerOver"] = Ink;
        box.Resources["TextControlForegroundFocused"] = Ink;
        box.Resources["TextControlPlaceholderForeground"] = Muted;
        box.Resources["TextControlHeaderForeground"] = Muted;
    }

    /// <summary>
    /// Setting only Background would not last through hover or press, because the template reads
    /// the per-state resource keys. So each state is set here, with a fixed grey for disabled and a
    /// transparent border in every state.
    /// </summary>
    private static void Paint(Button button, Brush rest, Brush foreground, Brush hover, Brush pressed)
    {
        button.Background = rest;
        button.Foreground = foreground;
        button.BorderThickness = new Thickness(0);
        button.Resources["ButtonBackground"] = rest;
        button.Resources["ButtonBackgroundPointerOver"] = hover;
        button.Resources["ButtonBackgroundPressed"] = pressed;
        button.Resources["ButtonBackgroundDisabled"] = new SolidColorBrush(Color.FromArgb(255, 210, 210, 214));
        button.Resources["ButtonForeground"] = foreground;
        button.Resources["ButtonForegroundPointerOver"] = foreground;
        button.Resources["ButtonForegroundPressed"] = foreground;
        button.Resources["ButtonForegroundDisabled"] = Muted;
        button.Resources["ButtonBorderBrush"] = Clear;
        button.Resources["ButtonBorderBrushPointerOver"] = Clear;
        button.Resources["ButtonBorderBrushPressed"] = Clear;
        button.Resources["ButtonBorderBrushDisabled"] = Clear;
    }

    /// <summary>
    /// This field is declared below the methods that use it. The order is harmless, because those
    /// methods only read it after the type has been initialized.
    /// </summary>
    private static readonly SolidColorBrush Clear = new(Color.FromArgb(0, 0, 0, 0));

    /// <summary>
    /// These are the same scroll settings as the card in Stage: vertical scrolling appears only
    /// when needed, and content fits the width.
    /// </summary>
    public static ScrollViewer Scroll(UIElement child) =>
        new()
        {
            Content = child,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

    public static PersonPicture Avatar(string? name, int size = 40)
    {
        // A null name is accepted. The picture is always square at the given size.
        var picture = new PersonPicture { DisplayName = name };
        picture.Width = size;
        picture.Height = size;
        return picture;
    }

    public static void SetError(TextBlock block, string value)
    {
        // The null fallback guards callers that pass null despite the parameter type. Visibility
        // follows the same empty check as Error.
        block.Text = value ?? "";
        block.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
    }
}
