using System;
using System.Collections.Generic;

namespace Quatetec.AppBase
{
    /// <summary>
    /// App-side façade for the feature-licensor pipeline. Holds multiple
    /// <see cref="IFeatureLicensor"/> instances (configuration chain) and
    /// answers feature-grant questions against the aggregate.
    /// </summary>
    /// <remarks>
    /// When any registered licensor is both ready and authoritative, only
    /// ready authoritative licensors are consulted; otherwise every
    /// licensor in the chain may grant the feature.
    /// </remarks>
    public sealed class AppLicense
    {
        /// <summary>
        /// Registration order is the order consulted; the first granting licensor ends the search.
        /// </summary>
        private readonly List<IFeatureLicensor> _licensors = new List<IFeatureLicensor>();

        /// <summary>Append a configured licensor to the chain.</summary>
        public void RegisterLicensor(IFeatureLicensor licensor)
        {
            // Null is rejected so the loops in GrantFeature never check for it.
            if (licensor == null) throw new ArgumentNullException(nameof(licensor));
            _licensors.Add(licensor);
        }

        /// <summary>
        /// True if at least one licensor permits the feature.
        /// </summary>
        public bool GrantFeature(string featureName, int currentCount = -1)
        {
            // First pass only finds whether any authoritative licensor is ready, before any grant
            // is asked.
            var hasAuthoritative = false;
            foreach (var licensor in _licensors)
            {
                if (licensor.IsReady && licensor.IsAuthoritative)
                {
                    hasAuthoritative = true;
                    break;
                }
            }

            // Once a ready authoritative licensor exists, advisory ones such as AllowAll can no
            // longer grant.
            if (hasAuthoritative)
            {
                foreach (var licensor in _licensors)
                {
                    if (licensor.IsReady && licensor.IsAuthoritative && licensor.IsFeatureGranted(featureName, currentCount)) 
                        return true;
                }
                // With authoritative licensors present, all refusing means denied regardless of
                // the others.
                return false;
            }
            else
            {
                // Without authority, even licensors that are not ready are asked; an empty chain
                // denies every feature.
                foreach (var licensor in _licensors)
                {
                    if (licensor.IsFeatureGranted(featureName, currentCount)) 
                        return true;
                }
                return false;
            }
        }
        
        /// <summary>
        /// Walks the chain and returns the first registered licensor that's
        /// assignable to <typeparamref name="T"/>. Lets UI code reach a
        /// licensor's specialist API without storing a separate typed
        /// field — the chain stays the single source of truth.
        /// Returns null when no registered licensor matches.
        /// </summary>
        public T GetLicensor<T>() where T : class, IFeatureLicensor
        {
            // Returns the first match in registration order; later licensors of the same type are
            // unreachable here.
            foreach (var l in _licensors)
                if (l is T typed) return typed;
            return null;
        }
        
        /// <summary>
        /// Read-only view of the configured licensor chain. Useful for UIs
        /// that need to display which licensor answered.
        /// </summary>
        public IReadOnlyList<IFeatureLicensor> Licensors => _licensors;
    }
}
