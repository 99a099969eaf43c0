/*
 * WebDAV configuration presets: a custom setting or one named preset.
 */
namespace Quatetec.Cloud
{
    public enum WebDAVPreset
    {
        Custom,
        MagentaCLOUD
    }
}
