/*
 * Finds types in an assembly through reflection and creates instances of them.
 * GetTypesWithAttribute lazily yields the types that carry a given attribute, and inherited
 * attributes count too. Each GetProviders overload scans every type in the assembly. It keeps the
 * non-abstract types that can be assigned to T and builds each one with Activator.CreateInstance.
 * The two attribute overloads also drop types that lack TAttr. The string[] overload goes further
 * and keeps only the types whose attribute Name is in the list. GetAssemblyByName searches only
 * the assemblies already loaded into the current app domain.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using DotNetUtils;

namespace Talvezo.DotNet.WinUtils
{
    public static class DynamicLoader
    {
        /// <summary>
        /// Because this is an iterator, assembly.GetTypes runs only when the result is first
        /// enumerated, and so do any exceptions it throws.
        /// </summary>
        public static IEnumerable<Type> GetTypesWithAttribute<AttType>(Assembly assembly, bool includeAbstract = false)
        {
            foreach (Type type in assembly.GetTypes())
            {
                // Interfaces are abstract too, so they are skipped unless includeAbstract is true.
                if (type.IsAbstract && !includeAbstract)
                {
                    continue;
                }

                if (type.GetCustomAttributes(typeof(AttType), true).Length > 0)
                {
                    yield return type;
                }
            }
        }

        public static IList<T> GetProviders<T>(Assembly assembly) where T : class
        {
            var providers = new List<T>();
            // IsAssignableFrom also matches T itself when T is a concrete class, as well as any
            // subclass or implementer.
            var matchedTypes = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t))
                .ToList();
            foreach (var providerType in matchedTypes)
                providers.Add((T)Activator.CreateInstance(providerType));

            return providers;
        }

        public static IList<T> GetProviders<T, TAttr>(Assembly assembly) where T : class where TAttr : Attribute
        {
            var providers = new List<T>();
            var matchedTypes = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t))
                .ToList();
            TAttr att;
            foreach (var type in matchedTypes)
            {
                // This lookup also finds the attribute when it is declared on a base class.
                att = (TAttr)Attribute.GetCustomAttribute(type, typeof(TAttr));
                if (att == null)
                {
                    continue;
                }

                providers.Add((T)Activator.CreateInstance(type));
            }

            return providers;
        }

        /// <summary>
        /// GetProviders - this function use name of attribute want to load,
        /// by this, you dont depend on reference to assembly
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TAttr"></typeparam>
        /// <param name="assembly"></param>
        /// <param name="providers"></param>
        /// <returns></returns>
        public static IList<T> GetProviders<T, TAttr>(Assembly assembly, string[] providers)
            where T : class
            where TAttr : AttributeBase
        {
            var results = new List<T>();
            var matchedTypes = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t))
                .ToList();
            TAttr att;
            foreach (var type in matchedTypes)
            {
                att = (TAttr)Attribute.GetCustomAttribute(type, typeof(TAttr));
                if (att == null)
                    continue;

                // Every entry that matches adds its own instance. For example, providers
                // {"Excel","excel"} with attribute Name "EXCEL" yields two objects of the same
                // type.
                foreach (var provider in providers)
                {
                    if (string.Compare(att.Name, provider, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        results.Add((T)Activator.CreateInstance(type));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// SingleOrDefault returns null when no loaded assembly has this exact, case-sensitive
        /// simple name, and throws when two or more do.
        /// </summary>
        public static Assembly GetAssemblyByName(string name)
        {
            // LoadWithPartialName is obsolete - use app domain instead.
            return AppDomain.CurrentDomain.GetAssemblies().
                   SingleOrDefault(assembly => assembly.GetName().Name == name);
        }
    }
}
