/*
 * Collects the agent command ids once and caches them. On the first read of Default, every
 * non-dynamic assembly in the current app domain is scanned for attributes named
 * MenuHandlerAttribute. Their string[] Names values that start with "agent." are kept, sorted and
 * without duplicates. Assemblies loaded after that first read are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AddinInterfaces.AgentChannels
{
    /// <summary>
    /// What this connector offers an agent: the schema and add-in versions and the agent
    /// command ids. The ids are those of the loaded menu handlers whose names start with
    /// "agent." (the attribute's Names, as the menu manager reads them).
    /// </summary>
    public class CapabilityDescriptor
    {
        public const string AgentCommandPrefix = "agent.";

        /// <summary>
        /// Lazy runs Build only once, on the first read of Default, and every later read returns
        /// that same instance.
        /// </summary>
        private static readonly Lazy<CapabilityDescriptor> _default = new Lazy<CapabilityDescriptor>(Build);

        public static CapabilityDescriptor Default => _default.Value;

        public string SchemaVersion { get; set; } = "1.0";
        public string AddinVersion { get; set; }
        public List<string> Commands { get; set; } = new List<string>();

        private static CapabilityDescriptor Build()
        {
            var descriptor = new CapabilityDescriptor
            {
                AddinVersion = typeof(CapabilityDescriptor).Assembly.GetName().Version?.ToString()
            };
            // The ordinal SortedSet drops a name that several handlers declare and orders the ids
            // by ordinal comparison, so "agent.batch" comes before "agent.get_skill".
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                // If some types fail to load, the ones that did load are still scanned (their null
                // slots are dropped); any other failure skips the whole assembly.
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var type in types)
                {
                    foreach (var attr in type.GetCustomAttributes(false))
                    {
                        // Matches on the simple type name, not on type identity, so any attribute
                        // class with this name counts.
                        if (attr.GetType().Name != "MenuHandlerAttribute")
                            continue;
                        // A missing Names property, or one that is not a string[], gives null,
                        // which is read as no names.
                        var handlerNames = attr.GetType().GetProperty("Names")?.GetValue(attr) as string[];
                        foreach (var n in handlerNames ?? new string[0])
                            if (n != null && n.StartsWith(AgentCommandPrefix, StringComparison.Ordinal))
                                names.Add(n);
                    }
                }
            }
            descriptor.Commands = names.ToList();
            return descriptor;
        }
    }
}
