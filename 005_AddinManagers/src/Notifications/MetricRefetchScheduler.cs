using System;
using System.Collections.Generic;
using System.Linq;

namespace AddinManagers.Notifications
{
    /// <summary>
    /// One refetch request: the data ids and data version from an incoming notification, plus
    /// the explicit definition ids.
    ///
    /// Carries a currency predicate so a request that has been superseded can be recognised
    /// and dropped.
    /// </summary>
    public sealed class MetricRefetchRequest
    {
        private readonly Func<bool> _isCurrent;

        /// <summary>
        /// The id sets are stored as given; Select and IsEmpty expect them to be non-null.
        /// </summary>
        public MetricRefetchRequest(ISet<int> dataIds, long? dataVersion, ISet<int> definitionIds, bool catchUp, object identity,
            Func<bool> isCurrent = null)
        {
            DataIds = dataIds;
            DataVersion = dataVersion;
            DefinitionIds = definitionIds;
            CatchUp = catchUp;
            Identity = identity;
            _isCurrent = isCurrent;
        }

        /// <summary>
        /// A request with no predicate is always current.
        /// </summary>
        public bool IsCurrent => _isCurrent?.Invoke() ?? true;

        public ISet<int> DataIds { get; }
        public long? DataVersion { get; }
        public ISet<int> DefinitionIds { get; }

        /// <summary>
        /// Treat every loaded metric as a candidate and version-check each one against the
        /// catalog.
        /// </summary>
        public bool CatchUp { get; }

        /// <summary>
        /// Opaque identity of the sheet the request was built from, or null when it could not
        /// be attributed to one. Null means "search everything".
        /// </summary>
        public object Identity { get; }

        /// <summary>
        /// A catch-up request is never empty even with no ids, since it checks every loaded metric.
        /// </summary>
        public bool IsEmpty => DataIds.Count == 0 && DefinitionIds.Count == 0 && !CatchUp;
    }

    /// <summary>
    /// A loaded metric's identity at the moment it was last measured, carried from one
    /// refresh attempt into the next.
    /// </summary>
    public sealed class MetricVersionState
    {
        public MetricVersionState(int metricId, long? dataVersion, string updatedAt)
        {
            MetricId = metricId;
            DataVersion = dataVersion;
            UpdatedAt = updatedAt;
        }

        public int MetricId { get; }
        public long? DataVersion { get; }
        public string UpdatedAt { get; }
    }

    public static class MetricRefetchSelector
    {
        /// <summary>
        /// The loaded metrics to refetch for <paramref name="request"/>.
        ///
        /// A definition hit is always selected. A data hit is selected unless both versions are
        /// known and the loaded one is already at or past the request's. On catch-up, every
        /// loaded metric is also selected when the catalog lacks it, holds a newer data version
        /// for it, or reports a different update time.
        /// </summary>
        public static ISet<int> Select(
            MetricRefetchRequest request,
            IEnumerable<MetricVersionState> loaded,
            IReadOnlyDictionary<int, MetricVersionState> catalog)
        {
            // Buffered once because the loaded metrics are walked twice.
            var loadedList = loaded.ToList();
            var ids = new HashSet<int>();

            foreach (var state in loadedList)
            {
                // A definition change refetches no matter the versions, and skips the data check.
                if (request.DefinitionIds.Contains(state.MetricId))
                {
                    ids.Add(state.MetricId);
                    continue;
                }
                if (request.DataIds.Contains(state.MetricId))
                {
                    // A missing version on either side fails safe and refetches; only a known
                    // loaded version at or above the request's skips, e.g. loaded 7 vs request 7.
                    if (state.DataVersion != null && request.DataVersion != null &&
                        state.DataVersion >= request.DataVersion)
                    {
                        continue;
                    }
                    ids.Add(state.MetricId);
                }
            }

            // Catch-up without a catalog adds nothing beyond the id hits.
            if (request.CatchUp && catalog != null)
            {
                foreach (var state in loadedList)
                {
                    // A metric the catalog no longer lists is refetched to find out its current
                    // state.
                    if (!catalog.TryGetValue(state.MetricId, out var fresh))
                    {
                        ids.Add(state.MetricId);
                        continue;
                    }
                    bool serialBehind = fresh.DataVersion != null &&
                        (state.DataVersion == null || state.DataVersion < fresh.DataVersion);
                    // Update times are compared as exact strings; a null time in the catalog never
                    // triggers a refetch.
                    bool updatedAtChanged = fresh.UpdatedAt != null && fresh.UpdatedAt != state.UpdatedAt;
                    if (serialBehind || updatedAtChanged)
                    {
                        ids.Add(state.MetricId);
                    }
                }
            }

            return ids;
        }
    }
}
