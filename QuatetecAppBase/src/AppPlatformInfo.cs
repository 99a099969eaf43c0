using System;

namespace Quatetec.AppBase
{
    /// <summary>
    /// Abstract base class that derives platform flags from the reported <br />
    /// operating system. Use the concrete <see cref="AppPlatformInfo"/> from code to avoid <br />
    /// duplicate code and ensure a single source of truth for platform detection.
    /// </summary>
    public abstract class PlatformInfo
    {
        /// <summary>
        /// All flags below derive from this single value, so a subclass overrides only this.
        /// </summary>
        public abstract OperatingSystem OperatingSystem { get; }

        /// <summary>
        /// Gets a value indicating whether the app is running on Android.
        /// </summary>
        public bool IsAndroid => OperatingSystem == OperatingSystem.Android;

        /// <summary>
        /// Gets a value indicating whether the app is running on iOS.
        /// </summary>
        public bool IsIOS => OperatingSystem == OperatingSystem.iOS;

        /// <summary>
        /// Gets a value indicating whether the app is running on macOS.
        /// </summary>
        public bool IsMac => OperatingSystem == OperatingSystem.macOS;

        /// <summary>
        /// Gets a value indicating whether the app is running on Windows.
        /// </summary>
        public bool IsWindows => OperatingSystem == OperatingSystem.Windows || OperatingSystem == OperatingSystem.Win32;

        /// <summary>
        /// Gets a value indicating whether the app is running on 32 bit Windows.
        /// </summary>
        public bool IsWin32 => OperatingSystem == OperatingSystem.Win32;

        /// <summary>
        /// Gets a value indicating whether the app is running on a mobile platform (Android or iOS).<br />
        /// This property combines the results of <see cref="IsAndroid"/> and <see cref="IsIOS"/>.
        /// </summary>
        public bool IsMobile => IsAndroid || IsIOS;

        /// <summary>
        /// Win32 counts as desktop through IsWindows; Null and Other are neither desktop nor
        /// mobile.
        /// </summary>
        public bool IsDesktop => IsWindows || IsMac;
    }

    /// <summary>
    /// Concrete helper that exposes platform detection via <see cref="PlatformInfo"/>.<br />
    /// Method of choice when you need simple read-only platform information.
    /// </summary>
    internal sealed class AppPlatformInfo : PlatformInfo
    {
        /// <summary>
        /// Reads the static AppBase value on every access, so flags follow any change to it.
        /// </summary>
        public override OperatingSystem OperatingSystem => AppBase.OperatingSystem;
    }
}
