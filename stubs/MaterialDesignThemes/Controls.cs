// Replacement for MaterialDesignThemes.Wpf, which no registry here serves: the XAML namespace,
// Card and PackIcon.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// A white sheet with rounded corners around its content.
    /// </summary>
    public class Card : Border
    {
        public Card()
        {
            Background = Brushes.White;
            CornerRadius = new CornerRadius(2);
            Padding = new Thickness(8);
        }
    }

    /// <summary>
    /// An icon of the size of one glyph; the glyph itself is a blank placeholder.
    /// </summary>
    public class PackIcon : Control
    {
        public PackIcon()
        {
            Width = 24;
            Height = 24;
        }

        public string Kind { get; set; }
    }
}
