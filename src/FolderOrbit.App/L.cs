using System;
using System.Globalization;
using Microsoft.Windows.ApplicationModel.Resources;

namespace FolderOrbit.App;

public static class L
{
    private static readonly ResourceLoader Loader = new();

    public static string S(string key)
    {
        var value = Loader.GetString(key);
        // A missing resource shows the key itself rather than empty text.
        return string.IsNullOrEmpty(value) ? key : value;
    }

    public static string F(string key, params object[] args)
    {
        return string.Format(CultureInfo.CurrentCulture, S(key), args);
    }

    /// <summary>Picks the plural variant: "Key_One" when count == 1, else "Key". The count is the first argument.</summary>
    public static string Plural(string key, long count, params object[] rest)
    {
        var name = count == 1 ? key + "_One" : key;
        // The count is formatted with group separators and placed ahead of the caller's arguments,
        // so it is always placeholder {0}.
        return F(name, [Format.Count(count), .. rest]);
    }
}
