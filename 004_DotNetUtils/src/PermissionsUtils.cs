/*
 * Lists the access rules on a file or directory, with each rule's SID resolved through the Win32
 * LookupAccountSid call to an account name, domain and SID type. GetFileOrDirectoryPermissions
 * reads the ACL, resolves each rule through GetUsernameFromSID, optionally keeps only the SID
 * types in a filter such as CommonSids, and fills the caller's ObjectPermissions. Rules whose SID
 * cannot be resolved are logged through LogHelper and skipped, so LogHelper must be initialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace DotNetUtils {
		public class Native {
				/// <summary>
				/// Values start at 1 to match the Win32 SID_NAME_USE numbering returned in peUse.
				/// </summary>
				public enum SID_NAME_USE {
						SidTypeUser = 1,
						SidTypeGroup,
						SidTypeDomain,
						SidTypeAlias,
						SidTypeWellKnownGroup,
						SidTypeDeletedAccount,
						SidTypeInvalid,
						SidTypeUnknown,
						SidTypeComputer
				}

				// Use latest API - it handles directories and files
				// filesystem rights : https://stackoverflow.com/questions/3282096/how-to-check-file-permissions-in-c
				// https://docs.microsoft.com/en-us/windows/win32/fileio/file-security-and-access-rights

				public const int NO_ERROR = 0;
				public const int ERROR_INSUFFICIENT_BUFFER = 122;

				/// <summary>
				/// SetLastError = true makes the failure code readable through
				/// Marshal.GetLastWin32Error.
				/// </summary>
				[DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
				public static extern bool LookupAccountSid(
						string lpSystemName,
						[MarshalAs(UnmanagedType.LPArray)]
						byte[] Sid,
						StringBuilder lpName,
						ref uint cchName,
						StringBuilder ReferencedDomainName,
						ref uint cchReferencedDomainName,
						out SID_NAME_USE peUse);
		}

		public class ObjectPermission {
				public AccountInfo       AccountInfo   { get; set; }
				public FileSystemRights  Perms         { get; set; }
				public AccessControlType ControlType   { get; set; }
				/// <summary>
				/// The SID as it appears in the rule; AccountInfo holds its resolved name.
				/// </summary>
				public IdentityReference Sid           { get; set; }
		}

		public class ObjectPermissions {
				public string             FullPath { get; set; }
				/// <summary>
				/// Replaced with a new list by each GetFileOrDirectoryPermissions call that gets an
				/// ACL.
				/// </summary>
				public List<ObjectPermission> Perms;
		}

		public class AccountInfo {
				public string Name { get; set; }
				public string Domain { get; set; }
				public Native.SID_NAME_USE SidType { get; set; }
		}

		public static class Permissions
		{
				// typical output
				//NT AUTHORITY\SYSTEM:(OI)(CI)(F)
				//BUILTIN\Administrators:(OI)(CI)(F)
				//Everyone:(OI)(CI)(RX)
				//BUILTIN\Users:(OI)(CI)(RX)
				//BUILTIN\Users:(CI)(AD)
				//BUILTIN\Users:(CI)(WD)
				//CREATOR OWNER:(OI)(CI)(IO)(F)
				//APPLICATION PACKAGE AUTHORITY\ALL APPLICATION PACKAGES:(RX)
				//APPLICATION PACKAGE AUTHORITY\ALL APPLICATION PACKAGES:(OI)(CI)(IO)(GR,GE)
				//NT AUTHORITY\Authenticated Users:(OI)(CI)(RX, W)
				public static bool GetFileOrDirectoryPermissions(string path, List<Native.SID_NAME_USE> filterIn, ObjectPermissions permission) {
						// When no ACL comes back, returns false without touching permission.
						var accessControlList = Directory.GetAccessControl(path);
						if (accessControlList == null) {
								return false;
						}

						// Includes both explicit and inherited rules, with identities given as
						// SIDs so they can be resolved below.
						var accessRules = accessControlList.GetAccessRules(true, true,
								typeof(System.Security.Principal.SecurityIdentifier));

						permission.FullPath = path;
						permission.Perms = new List<ObjectPermission>();

						foreach (FileSystemAccessRule rule in accessRules) {
								var id = GetUsernameFromSID(rule.IdentityReference.Value);
								if (id == null) {
										LogHelper.Error("Error converting SID to user info " + rule.IdentityReference.Value);
										continue;
								}

								// A null filter keeps every resolved rule. The method returns true
								// even when the filter removes all of them.
								if (filterIn!= null && !filterIn.Contains(id.SidType)) {
										continue;
								}

								permission.Perms.Add(new ObjectPermission {Sid = rule.IdentityReference, ControlType = rule.AccessControlType, Perms = rule.FileSystemRights, AccountInfo = id});
						}

						return true;
				}

				// from http://www.pinvoke.net/default.aspx/advapi32.LookupAccountSid
				private static AccountInfo GetUsernameFromSID(string strSid) {
						var name = new StringBuilder();
						// Starts from the builders' default capacity. A longer name makes the
						// first call fail with ERROR_INSUFFICIENT_BUFFER, and the needed sizes are
						// written into cchName and cchReferencedDomainName.
						var cchName = (uint)name.Capacity;
						var referencedDomainName = new StringBuilder();
						var cchReferencedDomainName = (uint)referencedDomainName.Capacity;
						SecurityIdentifier sid = new SecurityIdentifier(strSid);
						byte[] sidBytes = new byte[sid.BinaryLength];
						sid.GetBinaryForm(sidBytes, 0);

						int err = Native.NO_ERROR;
						if (!Native.LookupAccountSid(null, sidBytes, name, ref cchName, referencedDomainName, ref cchReferencedDomainName, out var sidUse)) {
								err = Marshal.GetLastWin32Error();
								if (err == Native.ERROR_INSUFFICIENT_BUFFER) {
										// Grows both buffers to the reported sizes and retries
										// once.
										name.EnsureCapacity((int)cchName);
										referencedDomainName.EnsureCapacity((int)cchReferencedDomainName);
										err = Native.NO_ERROR;

										if (!Native.LookupAccountSid(null, sidBytes, name, ref cchName, referencedDomainName, ref cchReferencedDomainName, out sidUse)) {
												err = Marshal.GetLastWin32Error();
										}
								}
						}

						// Any other error, or a failed retry, gives null, which the caller logs
						// and skips.
						return err==0 ? new AccountInfo { Name = name.ToString(), Domain = referencedDomainName.ToString(), SidType = sidUse } : null;
				}

				/// <summary>
				/// A filter of five SID types (user, group, domain, alias and well-known group)
				/// that leaves out deleted, invalid, unknown and computer accounts.
				/// </summary>
				public static List<Native.SID_NAME_USE> CommonSids = new List<Native.SID_NAME_USE>(){ Native.SID_NAME_USE.SidTypeUser, Native.SID_NAME_USE.SidTypeGroup, Native.SID_NAME_USE.SidTypeDomain, Native.SID_NAME_USE.SidTypeAlias, Native.SID_NAME_USE.SidTypeWellKnownGroup };
		}
}
