using System.Globalization;
using DalvaFen.Resources;

namespace DalvaFen;

/// <summary>The interface language: <c>ru</c> (the default) or <c>en</c>.</summary>
public static class UiLanguage
{
    public static string Current { get; private set; } = "ru";

    /// <summary>Raised after a switch, so windows rebuild their texts.</summary>
    public static event EventHandler? Changed;

    /// <summary>Sets the culture <see cref="Strings"/> and the number formats use.</summary>
    public static void Switch(string language)
    {
        var culture = CultureInfo.GetCultureInfo(language == "en" ? "en" : "ru");
        Current = culture.Name;
        Strings.Culture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
