using System.Linq;

namespace Quatetec.AppBase
{
    /// <summary>
    /// One independent answer source for "does this user have feature X?".
    /// Concrete impls: <c>AppLicensorQuatetec</c> (HTTP backend),
    /// <c>AppLicensorAllowAll</c> (permissive fallback).
    /// <seealso cref="AppLicense"/> aggregates multiple
    /// <see cref="IFeatureLicensor"/> instances into a single configuration
    /// chain.
    /// </summary>
    public interface IFeatureLicensor
    {
        /// <summary>Display name for diagnostics.</summary>
        string Name { get; }

        /// <summary>
        /// True once the licensor has enough information to answer
        /// <see cref="IsFeatureGranted"/>.
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Authoritative licensors anchor the license decision: when ANY
        /// registered licensor is both ready AND authoritative, only
        /// authoritative licensors answer at all (aggregate refuses to
        /// let advisory licensors grant).
        /// </summary>
        bool IsAuthoritative { get; }

        /// <summary>
        /// User-defined feature identifier — pass-through from the call site.
        /// Application layer reserves no names.
        /// <paramref name="currentCount"/> is -1 when not applicable. Impls
        /// decide their own allowlist / max / always-grant semantics.
        /// </summary>
        bool IsFeatureGranted(string featureName, int currentCount);
    }
}
