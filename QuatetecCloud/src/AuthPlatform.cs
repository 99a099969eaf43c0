/*
 * Reports the operating system for authentication, using TestPlatform when set and otherwise the
 * app's actual operating system.
 */
using Quatetec.AppBase;

namespace Quatetec.Cloud
{
    public sealed class AuthPlatform : PlatformInfo
    {
        public static AuthPlatform Current { get; } = new AuthPlatform();
        public static OperatingSystem? TestPlatform { get; set; }

        public override OperatingSystem OperatingSystem => TestPlatform ?? AppBase.AppBase.OperatingSystem;
    }
}
