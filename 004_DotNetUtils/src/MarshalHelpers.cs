/*
 * Fully releases a COM object's runtime wrapper and swallows any exception, such as one for a
 * non-COM object.
 */
using System.Runtime.InteropServices;

namespace DotNetUtils {
		public static class MarshalHelpers {
				public static void ReleaseComObject(object o) {
						try {
								Marshal.FinalReleaseComObject(o);
						} catch {
						}
				}
		}
}
