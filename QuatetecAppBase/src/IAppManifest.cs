/*
 * Read-only identity and path contract for an app; AppLogging builds its log file name from
 * AppBaseName and its web log product name from AppProductID.
 */
namespace Quatetec.AppBase
{
    public interface IAppManifest
    {
        string AppProductID { get; }
        string AppName { get; } // e.g. Universal Vault Setup
        string AppBaseName { get; } // e.g. UVStanaloneSetup
        string AppPublisher { get; }
        string AppBasePublisher { get; }
        string AppBaseSubName { get; }
        string AppDataPath { get; }
        string AppDocumentsPath { get; }
        string AppBackupPath { get; }
        string AppRegistryPath { get; }
        string AppGroupIdentifier { get; }

        void Init(AppBase app);
    }
}
