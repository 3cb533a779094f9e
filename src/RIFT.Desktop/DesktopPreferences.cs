/*
 * Holds the desktop display preferences and the path of their settings file. Switching language
 * sets the text catalog, the process and thread cultures, and every catalog string stored in WPF
 * application resources.
 */
using System.Globalization;
using System.Windows;
using RIFT.Core;
using RIFT.Security;

namespace RIFT.Desktop;

public sealed record DesktopPreferences(bool TrayOnClose = false, string Language = "tr", bool Compact = true, bool ShowHidden = true);

public static class Localization
{
    public static string Path => System.IO.Path.Combine(Paths.DataRoot, "desktop.json");
    public static void Apply(string language)
    {
        TextCatalog.Language = language;
        // Any language other than "en" gets Turkish culture.
        CultureInfo culture = CultureInfo.GetCultureInfo(language == "en" ? "en-GB" : "tr-TR");
        CultureInfo.CurrentUICulture = culture; CultureInfo.CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture; CultureInfo.DefaultThreadCurrentCulture = culture;
        foreach (var item in TextCatalog.English)
        {
            System.Windows.Application.Current.Resources[TextCatalog.ResourceKey(item.Key)] = TextCatalog.T(item.Key);
        }
    }
}
