using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace FolderOrbit.App;

/// <summary>Text blocks built in code with one of the app's text styles.</summary>
public static class Ui
{
    public static TextBlock Text(string text, string styleKey) =>
        new() { Text = text, Style = (Style)Application.Current.Resources[styleKey] };

    /// <summary>Figures of equal width, so sizes and counts line up from row to row.</summary>
    public static TextBlock Numeric(string text, string styleKey)
    {
        var block = Text(text, styleKey);
        Typography.SetNumeralAlignment(block, FontNumeralAlignment.Tabular);
        return block;
    }
}
