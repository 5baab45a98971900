// Stand-in for the editor's resource model (SolbeTec.Core.Utils.Preferences): only the members Feather calls.
namespace SolbeTec.Core.Utils.Preferences;

public enum ePrefType
{
    Bool,
    String,
    Enum
}

/// <summary>Marks a setting shown in the editor's preferences: its key, label, text id, page and kind.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PrefsAttribute(string name, string displayName, string languageKey, string category, ePrefType type) : Attribute
{
    public string Name => name;
    public string DisplayName => displayName;
    public string LanguageKey => languageKey;
    public string Category => category;
    public ePrefType Type => type;
}
