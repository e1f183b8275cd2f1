// Stand-in for the feature-flag service (Unleash): there is no flag server here, so the flags are read from a toggles
// file (stubs/feature-toggles.txt) whose path the setting FEATURE_TOGGLES (an environment variable) gives: one flag
// that is on per line, "name org=1,2 user=7" limiting it to those organisation / user ids, '#' starting a comment.
// Without the setting (or the file) every flag reads off.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELRAREX.FeatureFlags
{
    public static class UnleashFeatureFlagsProvider
    {
        public const string ToggleFileSetting = "FEATURE_TOGGLES";

        private static readonly ConcurrentDictionary<string, bool> _cache = new ConcurrentDictionary<string, bool>();

        /// <summary>Evaluates the flag for its context from the toggles file: on when a line names it and its limits (if any) take in the context's ids.</summary>
        public static bool IsEnabled(string flagName, FeatureFlagsContext context)
        {
            var path = Environment.GetEnvironmentVariable(ToggleFileSetting);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0] != flagName)
                {
                    continue;
                }
                if (parts.Skip(1).All(limit => Allows(limit, context)))
                {
                    return true;
                }
            }
            return false;
        }

        // "org=1,2" or "user=7": the context's id is one of those listed.
        private static bool Allows(string limit, FeatureFlagsContext context)
        {
            var kv = limit.Split('=');
            var id = kv[0] == "org" ? context?.OrganizationId : kv[0] == "user" ? context?.UserId : null;
            return id != null && kv.Length == 2 && kv[1].Split(',').Contains(id.Value.ToString());
        }

        private static string Key(string flagName, FeatureFlagsContext context) =>
            $"{flagName}|{context?.OrganizationId}|{context?.UserId}|{context?.Environment}";

        /// <summary>Reads a flag only from the cache (filled by <see cref="PrefetchAsync"/>); false when it is not there.</summary>
        public static bool TryGetCachedEnabled(string flagName, FeatureFlagsContext context, out bool enabled)
        {
            return _cache.TryGetValue(Key(flagName, context), out enabled);
        }

        /// <summary>The add-in hands its app context at start; the toggles file's path is read at each evaluation, so nothing is kept.</summary>
        public static void Initialize(object appContext)
        {
        }

        /// <summary>Drops cached flag values (sign-in changed).</summary>
        public static void InvalidateInstance()
        {
            _cache.Clear();
        }

        /// <summary>Evaluates the named flags for the context into the cache.</summary>
        public static System.Threading.Tasks.Task PrefetchAsync(IEnumerable<string> flagNames, FeatureFlagsContext context, System.Threading.CancellationToken ct)
        {
            foreach (var flagName in flagNames)
            {
                ct.ThrowIfCancellationRequested();
                _cache[Key(flagName, context)] = IsEnabled(flagName, context);
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
