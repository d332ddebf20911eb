using System.Windows.Markup;

namespace CalviVik.Manager.Localization;

/// <summary>A markup extension that resolves a translation key in the active language.</summary>
[MarkupExtensionReturnType(typeof(string))]
public class TExtension : MarkupExtension
{
    public TExtension()
    {
    }

    public TExtension(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string Key { get; set; }

    /// <summary>
    /// Returns a plain string, not a binding, so a later language change won't update it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.Get(Key);
}
