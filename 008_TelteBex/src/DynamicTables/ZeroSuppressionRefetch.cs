/*
 * Triggers a dependency-aware data fetch only when zero suppression changed which function values
 * are missing. A fingerprint of the missing data is taken before suppression and compared with one
 * taken afterwards. RunAsync reports whether it fetched.
 */
namespace TelteBex.DynamicTables
{
    using System;
    using System.Threading.Tasks;
    using AddinInterfaces;
    using AddinInterfaces.Interfaces.Data;
    using AddinInterfaces.Models;
    using AddinInterfaces.Models.Widgets;
    using DotNetUtils;

    /// <summary>
    /// Forces a fetch of DR function values that zero suppression left unfetched.
    /// </summary>
    internal static class ZeroSuppressionRefetch
    {
        /// <summary>
        /// A null collection or any exception while computing the fingerprint yields null, which
        /// later makes RunAsync skip fetching.
        /// </summary>
        public static ulong? CaptureMissingDemand(Widgets functions)
        {
            if (functions == null)
            {
                return null;
            }

            try
            {
                return functions.MissingDataFingerprint();
            }
            catch (Exception ex)
            {
                ex.LogExceptionWarn($"{nameof(ZeroSuppressionRefetch)}.{nameof(CaptureMissingDemand)}");
                return null;
            }
        }

        /// <summary>
        /// Forces a fetch only when the suppression left DR function values unfetched.
        /// Returns true when it fetched (caller should re-export the view immediately).
        /// </summary>
        public static async Task<bool> RunAsync(AddinInterfaces.Interfaces.ICallContext context, Widgets functions, IServerDataProvider functionsData, ulong? demandBeforeSuppression)
        {
            // No fetch happens without data, without a baseline fingerprint, or when nothing is
            // missing or the missing data is in an error state.
            if (functions == null ||
                functionsData == null ||
                !demandBeforeSuppression.HasValue ||
                !functions.HasMissingDataAndNotError)
            {
                return false;
            }

            // Cancellation is checked only here, once, before fingerprinting and fetching.
            var cts = context?.Cts;
            if (cts != null && cts.IsCancellationRequested)
            {
                return false;
            }

            ulong? demandAfter = CaptureMissingDemand(functions);
            // An unchanged fingerprint means suppression added no new missing values, so nothing
            // is fetched.
            if (!demandAfter.HasValue || demandAfter == demandBeforeSuppression)
            {
                return false;
            }

            DotNetUtils.LogHelper.Info($"Zero suppression left DR function values unfetched -> fetching (functions={functions.Count})");

            // Exceptions from the fetch are not caught here and reach the caller. The continuation
            // does not resume on the caller's context.
            await functionsData.GetDataWithDependencies(context, functions).ConfigureAwait(false);
            return true;
        }
    }
}
