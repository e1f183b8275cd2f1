/*
 * Reads, writes and deletes named custom document properties through a late-bound properties
 * collection. Writing updates existing names in place and adds the rest as string properties;
 * deletion walks the collection by index; reading returns the first matching value as text, or
 * null.
 */
using DotNetUtils;
using Microsoft.Office.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AddinAPI
{

    public static class DocumentExtensions
    {
        public static bool WriteDocumentProperty(dynamic customProps, Dictionary<string, string> propValues)
        {
            // The copy lets matched names be removed without changing the caller's dictionary, so
            // whatever remains after the loop is a name not yet present.
            Dictionary<string, string> props = new Dictionary<string, string>(propValues);
            foreach (dynamic p in customProps)
            {
                if (props.ContainsKey(p.Name))
                {
                    p.Value = props[p.Name];
                    props.Remove(p.Name);
                }
            }
            foreach (string key in props.Keys)
            {
                customProps.Add(key, false, MsoDocProperties.msoPropertyTypeString, props[key]);
            }

            return true;
        }

        public static bool DeleteDocumentProperties(dynamic customProps, List<string> propertiesNames)
        {
            dynamic workbookCustomProps = customProps;

            try
            {
                // Runs from Count down to 1 because deleting shifts later items down; going
                // backwards keeps each unvisited index pointing at the same item.
                for (int i = workbookCustomProps.Count; i >= 1; i--)
                {
                    dynamic c = workbookCustomProps[i];
                    if (propertiesNames.Contains(c.Name))
                    {
                        LogHelper.Info($"Deleting custom property {c.Name}");
                        c.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, so deletions made before a failure stay in
                // place.
                ExceptionUtils.LogExceptionError(e, "DeleteDocumentProperties " + string.Join(",", propertiesNames));
            }


            return false;
        }

        public static string ReadDocumentProperty(dynamic customProps, string propertyName)
        {
            dynamic workbookCustomProps = customProps;

            foreach (dynamic c in workbookCustomProps)
            {
                if (c.Name == propertyName)
                {
                    // The first property with that name wins.
                    return c.Value.ToString();
                }
            }

            return null;
        }
    }
}
