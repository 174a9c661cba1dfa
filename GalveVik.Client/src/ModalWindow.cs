using System.Windows;
using System.Windows.Media;

namespace GalveVik.Client;

/// <summary>
/// Base of the client's dialogs: a branded header (glyph, title, subtitle) above the content. The
/// header is drawn by the P3ModalWindow style of App.xaml, which every ModalWindow takes.
/// </summary>
public class ModalWindow : Window
{
    public static readonly DependencyProperty HeaderTitleProperty =
        DependencyProperty.Register(nameof(HeaderTitle), typeof(string), typeof(ModalWindow), new PropertyMetadata(""));

    public static readonly DependencyProperty HeaderSubtitleProperty =
        DependencyProperty.Register(nameof(HeaderSubtitle), typeof(string), typeof(ModalWindow), new PropertyMetadata(""));

    public static readonly DependencyProperty HeaderGlyphProperty =
        DependencyProperty.Register(nameof(HeaderGlyph), typeof(Geometry), typeof(ModalWindow), new PropertyMetadata(null));

    public ModalWindow() => SetResourceReference(StyleProperty, "P3ModalWindow");

    public string HeaderTitle
    {
        get => (string)GetValue(HeaderTitleProperty);
        set => SetValue(HeaderTitleProperty, value);
    }

    public string HeaderSubtitle
    {
        get => (string)GetValue(HeaderSubtitleProperty);
        set => SetValue(HeaderSubtitleProperty, value);
    }

    public Geometry? HeaderGlyph
    {
        get => (Geometry?)GetValue(HeaderGlyphProperty);
        set => SetValue(HeaderGlyphProperty, value);
    }
}
