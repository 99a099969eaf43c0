using System;

namespace Quatetec.Util
{
/// <summary>
/// One named setting, with its fixed type and its default known in one place, so reads can no longer be
/// accompanied by a typo, a wrong type or a wrong default.
/// </summary>
public abstract class SettingDef
{
    protected SettingDef(string name, bool isSecure)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Setting name must not be empty", "name");
        Name = name;
        IsSecure = isSecure;
    }

    /// <summary>Name of the setting as stored by the provider</summary>
    public string Name { get; private set; }

    /// <summary>Whether the setting is marked as secure</summary>
    public bool IsSecure { get; private set; }

    public abstract Type ValueType { get; }
    public abstract string DefaultText { get; }

    public override string ToString()
    {
        // Example: "secure:Net.Pass (String, default x)".
        return (IsSecure ? "secure:" : "") + Name + " (" + ValueType.Name + ", default " + DefaultText + ")";
    }
}

/// <summary>
/// Typed SettingDef - <c>new SettingDef&lt;bool>("Preferences.AnOption", false)</c> defines a setting of
/// type bool with the default false.
/// </summary>
public sealed class SettingDef<T> : SettingDef
{
    public SettingDef(string name, T defaultValue) : this(name, defaultValue, false)
    {
    }

    public SettingDef(string name, T defaultValue, bool isSecure) : base(name, isSecure)
    {
        Default = defaultValue;
    }

    public T Default { get; private set; }
    public override Type ValueType { get { return typeof(T); } }
    /// <summary>
    /// A null default shows as "null".
    /// </summary>
    public override string DefaultText { get { return Default != null ? Default.ToString() : "null"; } }
}
}
