/*
 * Logs every public property of an object as a "Name:value" line through LogHelper.Info, which
 * needs LogHelper.InitLogger to have run. A null object logs nothing.
 */
using System.Collections.Generic;
using System.Reflection;

namespace DotNetUtils {
		public static class ObjectExtensions {
				public static void Dump(this object obj) {
						if (obj == null) {
								return;
						}

						var props = GetProperties(obj);
						foreach (var kvp in props) {
								LogHelper.Info(kvp.Key + ":" + kvp.Value);
						}
				}

				private static Dictionary<string, string> GetProperties(object obj) {
						var props = new Dictionary<string, string>();

						if (obj == null) {
								return props;
						}

						var objectProperties = obj.GetType().GetProperties();

						foreach (var propertyInfo in objectProperties) {
								// Exceptions from a getter propagate. Null values are stored as
								// empty strings, and a repeated property name makes Add throw.
								var value = propertyInfo.GetValue(obj, null);
								var valueAsString = value == null ? "" : value.ToString();
								props.Add(propertyInfo.Name, valueAsString);
						}

						return props;
				}

				// Runs the action on the object and hands the object back, so settings can be chained
				// after an initializer.
				public static T Assign<T>(this T obj, System.Action<T> action) {
						action(obj);
						return obj;
				}
		}
}
