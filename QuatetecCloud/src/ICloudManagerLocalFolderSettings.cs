/*
 * Exposes one flag that tells whether the local base folder is forced.
 */
namespace Quatetec.Cloud
{
    public interface ICloudManagerLocalFolderSettings
    {
        bool ForceLocalBaseFolder { get; }
    }
}
