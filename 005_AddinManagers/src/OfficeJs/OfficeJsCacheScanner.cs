using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DotNetUtils;
using Newtonsoft.Json.Linq;

namespace AddinManagers.OfficeJs
{
    // One matching cache directory and its isTrusted flag (null when the flag is absent).
    public sealed class OfficeJsCacheEntry
    {
        public OfficeJsCacheEntry(string path, bool? isTrusted)
        {
            Path = path;
            IsTrusted = isTrusted;
        }
        public string Path { get; }
        public bool? IsTrusted { get; }
    }

    /// <summary>
    /// Read-only detector for the old web-based Talvezo Office JS add-in in Office's Wef cache.
    ///
    /// Nothing in here writes, deletes, or kills.
    /// </summary>
    public static class OfficeJsCacheScanner
    {
        // The Office JS add-in's id.
        public const string OfficeJsAddinId = "wa200004835";

        // Ids that identify a matching cache directory by its name.
        private static readonly string[] KnownAppSourceIds = { OfficeJsAddinId, "wa200005003" };

        // Upper bound on directories visited before the scan gives up as incomplete.
        internal static int MaxDirectoriesScanned = 20000;

        private const string PropertiesFileName = "properties.json";
        private const string IsTrustedProperty = "isTrusted";
        private const string TitleProperty = "title";
        private const string NamespaceProperty = "namespace";
        private const string InvariantNamespaceProperty = "invariantNamespace";

        private const string TalvezoTitlePrefix = "Talvezo";
        private const string TalvezoFunctionsNamespace = "DR";

        // Overridable so tests can substitute the walk; production always walks with
        // AllDirectories.
        internal static readonly Func<string, IEnumerable<string>> DefaultDirectoryWalker =
            root => Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories);

        /// <summary>
        /// Static and shared by all callers, so a test that replaces it affects every scan until it
        /// is restored.
        /// </summary>
        internal static Func<string, IEnumerable<string>> DirectoryWalker = DefaultDirectoryWalker;

        private sealed class CacheProperties
        {
            public string Title { get; set; }
            public string Namespace { get; set; }
            public bool? IsTrusted { get; set; }
        }

        public static IReadOnlyList<OfficeJsCacheEntry> Scan(string wefRoot)
        {
            // A blank root returns no entries without touching the disk, which the gate treats as
            // an invite.
            if (string.IsNullOrWhiteSpace(wefRoot))
            {
                return Array.Empty<OfficeJsCacheEntry>();
            }

            var matches = new List<OfficeJsCacheEntry>();
            int directoriesVisited = 0;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                foreach (var dir in DirectoryWalker(wefRoot))
                {
                    // Counted before the check, so the exception comes on the directory after the
                    // cap, e.g. the 20001st at 20000.
                    if (++directoriesVisited > MaxDirectoriesScanned)
                    {
                        // Logged and rethrown by the catch below.
                        throw new OfficeJsCacheScanIncompleteException(string.Format(
                            "Scan stopped at the {0} directory cap; detection is incomplete.",
                            MaxDirectoriesScanned));
                    }

                    var properties = ReadProperties(dir);
                    // Metadata is read first so a match can be made on title or namespace when the
                    // name has no known id.
                    if (IsTalvezoEntry(dir, properties))
                    {
                        matches.Add(new OfficeJsCacheEntry(dir, properties?.IsTrusted));
                    }
                }
            }
            catch (DirectoryNotFoundException) when (directoriesVisited == 0 && !Directory.Exists(wefRoot))
            {
                LogHelper.Info(nameof(OfficeJsCacheScanner) + " - no cache directory present.");
                return Array.Empty<OfficeJsCacheEntry>();   // genuinely fresh machine
            }
            catch (Exception ex)
            {
                // Log with the progress reached so far, then rethrow.
                ExceptionUtils.LogExceptionWarn(ex, string.Format(
                    "{0} - enumeration stopped after {1} directories with {2} match(es); detection is incomplete",
                    nameof(OfficeJsCacheScanner), directoriesVisited, matches.Count), shouldRethrow: true);
                // The throw inside the catch is reached only if the logging helper does not
                // rethrow, so the exception still propagates.
                throw;
            }

            stopwatch.Stop();
            LogHelper.Info(string.Format(
                "{0} - visited {1} directories in {2}ms, matched {3}.",
                nameof(OfficeJsCacheScanner), directoriesVisited, stopwatch.ElapsedMilliseconds, matches.Count));
            return matches;
        }

        // True when any entry is not known to be untrusted: isTrusted is true or absent.
        public static bool HasActiveInstall(IEnumerable<OfficeJsCacheEntry> entries)
        {
            // An empty or null set is not active; an entry with no isTrusted flag counts as
            // active.
            return entries != null && entries.Any(e => e.IsTrusted != false);
        }

        // The namespace is compared whole, never by substring.
        private static bool IsTalvezoEntry(string dir, CacheProperties properties)
        {
            string name = Path.GetFileName(dir) ?? string.Empty;
            // The id may appear anywhere in the directory name, ignoring case, and needs no
            // properties file.
            if (KnownAppSourceIds.Any(id => name.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            if (properties == null)
            {
                return false;
            }
            // A title prefix match ignores case, so a title starting with "talvezo" also matches.
            if (!string.IsNullOrEmpty(properties.Title) &&
                properties.Title.StartsWith(TalvezoTitlePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Whole-string comparison so a namespace that only contains the functions namespace
            // does not match.
            return string.Equals(properties.Namespace, TalvezoFunctionsNamespace, StringComparison.OrdinalIgnoreCase);
        }

        private static bool? ReadBooleanOrNull(JObject json, string propertyName)
        {
            var token = json[propertyName];
            // Only a JSON boolean counts; a string "True" is not accepted.
            return token != null && token.Type == JTokenType.Boolean ? token.Value<bool>() : (bool?)null;
        }

        private static CacheProperties ReadProperties(string addinDir)
        {
            string propertiesPath = Path.Combine(addinDir, PropertiesFileName);
            if (!File.Exists(propertiesPath))
            {
                return null;
            }

            try
            {
                var json = JObject.Parse(File.ReadAllText(propertiesPath));
                return new CacheProperties
                {
                    Title = json.Value<string>(TitleProperty),
                    Namespace = json.Value<string>(NamespaceProperty) ?? json.Value<string>(InvariantNamespaceProperty),
                    IsTrusted = ReadBooleanOrNull(json, IsTrustedProperty),
                };
            }
            catch (Exception)
            {
                // Unreadable metadata: classify on the directory name alone.
                return null;
            }
        }

    }
}
