/*
 * Maps a Json.NET token kind to the CLR type used to hold its value, with string as the fallback.
 */
using System;
using log4net;
using Newtonsoft.Json.Linq;

namespace DotNetUtils {
		public static class JSonExtensions {
				public static Type ToType(this JTokenType type) {
						switch (type) {
								case JTokenType.Boolean: return typeof(bool);
								case JTokenType.Date: return typeof(DateTime);
								case JTokenType.Float: return typeof(float);
								case JTokenType.String: return typeof(string);
								case JTokenType.TimeSpan: return typeof(long);
								case JTokenType.Integer: return typeof(long);
								// Any other kind, such as Null, Object or Array, maps to string.
								default: return typeof(string);
						}
				}
		}
}
