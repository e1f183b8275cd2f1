/*
 * Hashes a string's UTF-8 bytes with MD5 and returns 32 lowercase hex characters with no
 * separators. A null string throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DotNetUtils {
		public static class MD5Utils {
				public static string CalculateMD5(this string str) {
						using (MD5 md5 = MD5.Create()) {
								return BitConverter.ToString(
										md5.ComputeHash(Encoding.UTF8.GetBytes(str)))
										.Replace("-", string.Empty)
										.ToLowerInvariant();
						}
				}
		}
}
