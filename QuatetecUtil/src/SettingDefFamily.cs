/*
 * Builds SettingDef<T> instances named by the fixed prefix plus a suffix chosen by the caller, all
 * sharing the family's default and secure flag.
 */
using System;

namespace Quatetec.Util
{
/// <summary>
/// A prefixed family of SettingDefs of equal type and default, one per suffix.
/// </summary>
public sealed class SettingDefFamily<T>
{
    private readonly string _prefix;
    private readonly T _default;
    private readonly bool _isSecure;

    public SettingDefFamily(string prefix, T defaultValue) : this(prefix, defaultValue, false)
    {
    }

    public SettingDefFamily(string prefix, T defaultValue, bool isSecure)
    {
        if (string.IsNullOrEmpty(prefix))
            throw new ArgumentException("Setting prefix must not be empty", "prefix");
        _prefix = prefix;
        _default = defaultValue;
        _isSecure = isSecure;
    }

    public string Prefix { get { return _prefix; } }

    public SettingDef<T> For(string suffix)
    {
        // Creates a new definition on each call. The suffix is appended without a separator, so
        // prefix "Window." with suffix "Main" gives "Window.Main".
        return new SettingDef<T>(_prefix + suffix, _default, _isSecure);
    }
}
}
