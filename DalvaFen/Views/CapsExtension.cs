using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using System;
using System.Globalization;
using DalvaFen.Resources;

namespace DalvaFen.Views;

/// <summary>
/// Текст с <see cref="System.Globalization.CultureInfo.CurrentUICulture"/> (а не «инвариантным»):
/// у турецкого «I» без точки, поэтому «information».ToUpper() даёт «İNFORMATİON».
/// </summary>
public sealed class CapsExtension : MarkupExtension
{
    /// <summary>Ключ в <see cref="Strings"/>.</summary>
    public string Key { get; set; } = "";

    public CapsExtension() { }
    public CapsExtension(string key) { Key = key; }

    /// <summary>
    /// Returns a plain string rather than a binding, so the text is fixed when the XAML loads.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => Caps.Of(Strings.ResourceManager.GetString(Key, Strings.Culture));
}

public static class Caps
{
    /// <summary>
    /// Null text or a missing key becomes an empty string instead of throwing. Casing follows
    /// CurrentUICulture even if Strings.Culture is set.
    /// </summary>
    public static string Of(string? text) => (text ?? "").ToUpper(CultureInfo.CurrentUICulture);

    /// <summary>
    /// То же, что в <see cref="CapsExtension"/>, но для привязки поверх данных:
    /// <c>Text="{Binding StepText, Converter={x:Static views:Caps.Converter}}"</c>.
    /// </summary>
    public static IValueConverter Converter { get; } = new FuncValueConverter<string?, string>(Of);
}
