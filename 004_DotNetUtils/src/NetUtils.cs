using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DotNetUtils {
		public static class NetUtils {
				private const Int32 UNIVERSAL_NAME_INFO_LEVEL = 0x00000001;
				private const Int32 ERROR_MORE_DATA = 234; // dwError
				private const Int32 NOERROR = 0;           // dwError

				[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
				[return: MarshalAs(UnmanagedType.U4)]
				static extern Int32 WNetGetUniversalName(
						string lpLocalPath,
						[MarshalAs(UnmanagedType.U4)] Int32 dwInfoLevel,
						IntPtr lpBuffer,
						[MarshalAs(UnmanagedType.U4)] ref Int32 lpBufferSize
				);

				public static bool IsNetworkFolder(DriveInfo[] drvs, string path) {
						// Path.GetPathRoot gives "C:\" for a local path, and DriveInfo.Name has
						// the same form, so the two match with case ignored.
						var watchDrive = Path.GetPathRoot(path);

						bool isNetworkDrive = false;
						var drive = drvs.FirstOrDefault(b => watchDrive.CmpNoCase(b.Name));
						if (drive != null) {
								isNetworkDrive = drive.DriveType == DriveType.Network;
								LogHelper.Info($"Network drive type {drive.DriveType} for {path}");
						} else {
								LogHelper.Error("Can't detect drive type " + path);
						}

						return isNetworkDrive;
				}

				public static bool IsPathInNetworkFormat(string path) {
						return path.StartsWith(@"\\");
				}

				public static string GetUniversalName(string localPath) {
						var uniName = string.Empty;
						IntPtr buffer = IntPtr.Zero;

						try {
								Int32 bufferSize = 0;
								// The first call is only a size probe with a non-null pointer and
								// zero length; it is expected to fail with ERROR_MORE_DATA and
								// report the needed size.
								Int32 apiRet = WNetGetUniversalName(localPath, UNIVERSAL_NAME_INFO_LEVEL, (IntPtr)IntPtr.Size, ref bufferSize);
								if (apiRet != ERROR_MORE_DATA) {
										throw new Win32Exception(apiRet);
								}

								buffer = Marshal.AllocCoTaskMem(bufferSize);

								apiRet = WNetGetUniversalName(localPath, UNIVERSAL_NAME_INFO_LEVEL, buffer, ref bufferSize);
								if (apiRet != NOERROR) {
										throw new Win32Exception(apiRet);
								}

								// The buffer starts with a UNIVERSAL_NAME_INFO pointer of
								// IntPtr.Size bytes, and the string follows it. bufferSize is a
								// byte count, so the rest of the buffer is read as characters.
								uniName = Marshal.PtrToStringAuto(new IntPtr(buffer.ToInt64() + IntPtr.Size), (bufferSize - IntPtr.Size) / sizeof(char));

								// Cuts the string at the first null, dropping whatever follows it
								// in the buffer.
								uniName = uniName.Substring(0, uniName.IndexOf('\0'));
						} finally {
								// Runs even when the first call throws and buffer is still zero.
								Marshal.FreeCoTaskMem(buffer);
						}

						return uniName;
				}

				// returns for file... (file.txt) something like http://server:11000/sandbox/directory/file.txt"
				// for directory /directory => server:11000/sandbox/directory
				// utility function cause server:11000/sandbox is stripped
				public static string BuildUrl(string server, string directory) {
						// Without a trailing slash on server, the last segment of server is
						// replaced by directory.
						return new Uri(new Uri(server), directory).AbsoluteUri;
				}
		

				/// <summary>
				/// Joins a base address and a path with exactly one slash between them.
				/// </summary>
				public static string CombineUrl(string baseUrl, string path) {
						if (string.IsNullOrEmpty(baseUrl)) return path;
						if (string.IsNullOrEmpty(path)) return baseUrl;
						return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
				}
}
}
