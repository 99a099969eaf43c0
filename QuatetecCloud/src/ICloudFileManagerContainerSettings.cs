/*
 * Settings a container consults: a test of whether each managed file is included, and an integer
 * creation threshold.
 */
namespace Quatetec.Cloud
{
    public interface ICloudFileManagerContainerSettings
    {
        bool IsFileIncluded(ManagedFile file);
        int  CreationThreshold { get; }
    }
}
