/*
 * Checks the Windows registry for a context-menu handler and an icon overlay handler, logging each
 * finding and returning a summary. LogShellExtensionStatus calls DoRegistryCheck to compare
 * registered names with expected text, and CheckRegistryAndExtensionExistance to confirm that each
 * InprocServer32 path names an existing file. It then looks up where the overlay's entry sits
 * among the overlay identifier subkeys. The two outcomes are kept separate in RegistryShellResult.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeNia
{
    /// <summary>
    /// Holds two independent outcomes, so a caller can tell a bad registration apart from a badly
    /// placed overlay entry.
    /// </summary>
    public struct RegistryShellResult
    {
        public bool ValidKeys { get; set; }
        /// <summary>
        /// True only when the overlay identifier was found at a position from 0 to 9; it stays
        /// false if the key list could not be read.
        /// </summary>
        public bool ValidOrder { get; set; }
    }

    public static class ShellExtension
    {

        /// <summary>
        /// Reads the value named by the empty string and passes only when it is non-blank and
        /// CmpNoCase accepts it against expectedValue; a blank value fails.
        /// </summary>
        private static bool DoRegistryCheck(Microsoft.Win32.RegistryHive registryHive, string regPath, string expectedValue)
        {
            string regVal = DotNetUtils.RegistryUtils.Read3264ValueAsString(registryHive, regPath, "");

            if (string.IsNullOrWhiteSpace(regVal) || !DotNetUtils.StringUtils.CmpNoCase(expectedValue, regVal))
            {
                DotNetUtils.LogHelper.Error($"{registryHive}\\{regPath} registry has invalid value {regVal} -> should have {expectedValue}");
                return false;
            }
            else
            {
                DotNetUtils.LogHelper.Info($"{registryHive}\\{regPath} OK.");
                return true;
            }
        }

        /// <summary>
        /// A blank value fails without touching the file system; otherwise the value is taken as a
        /// file path and passes only if the file exists.
        /// </summary>
        private static bool CheckRegistryAndExtensionExistance(Microsoft.Win32.RegistryHive registryHive, string regPath)
        {
            string regVal2 = DotNetUtils.RegistryUtils.Read3264ValueAsString(registryHive, regPath, "");
            bool regValOk = false;
            if (!string.IsNullOrWhiteSpace(regVal2))
            {
                regValOk = System.IO.File.Exists(regVal2);
            }
            if (regValOk)
            {
                DotNetUtils.LogHelper.Info($"Extension file name {regVal2} exists.");
            }
            else
            {
                DotNetUtils.LogHelper.Error($"Error finding extension. Not registered or not exists. file={regVal2} at {registryHive}\\{regPath}");
            }
            return regValOk;
        }

        public static RegistryShellResult LogShellExtensionStatus()
        {
            DotNetUtils.LogHelper.Info("LogShellExtensionStatus");
            // Each check runs even after an earlier one fails, so every problem is logged in one
            // pass; ok only records whether any failed.
            bool ok = true;

            if (!DoRegistryCheck(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\TalveZoShlExt", @"{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}"))
            {
                ok = false;
            }

            if (!DoRegistryCheck(Microsoft.Win32.RegistryHive.ClassesRoot, @"CLSID\{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}", @"TalveZoShlExt Class"))
            {
                ok = false;
            }

            if (!DoRegistryCheck(Microsoft.Win32.RegistryHive.ClassesRoot, @"CLSID\{7C37F91B-0787-4A7F-AB67-AB6F08772D7C}", @"TalveZoOverlay Class"))
            {
                ok = false;
            }

            // CLSID\{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}\InprocServer32
            if (!CheckRegistryAndExtensionExistance(Microsoft.Win32.RegistryHive.ClassesRoot, $@"CLSID\{{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}}\InprocServer32"))
            {
                ok = false;
            }

            // Each handler's InprocServer32 is checked under both ClassesRoot and
            // LocalMachine\SOFTWARE\Classes, and either one failing clears ok.
            if (!CheckRegistryAndExtensionExistance(Microsoft.Win32.RegistryHive.LocalMachine, $@"SOFTWARE\Classes\CLSID\{{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}}\InprocServer32"))
            {
                ok = false;
            }

            if (!CheckRegistryAndExtensionExistance(Microsoft.Win32.RegistryHive.ClassesRoot, $@"CLSID\{{7C37F91B-0787-4A7F-AB67-AB6F08772D7C}}\InprocServer32"))
            {
                ok = false;
            }

            if (!CheckRegistryAndExtensionExistance(Microsoft.Win32.RegistryHive.LocalMachine, $@"SOFTWARE\Classes\CLSID\{{7C37F91B-0787-4A7F-AB67-AB6F08772D7C}}\InprocServer32"))
            {
                ok = false;
            }


            string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";
            List<string> keyNames = DotNetUtils.RegistryUtils.Enum3264Keys(RegistryHive.LocalMachine, regPath);

            // SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers
            bool iconOverlayIndexOk = false;
            // A null list is treated as a read failure and clears ok; iconOverlayIndexOk then
            // stays false.
            if (keyNames == null)
            {
                ok = false;
                DotNetUtils.LogHelper.Error($"Error opening {RegistryHive.LocalMachine}\\{regPath}");
            }
            else
            {
                // FindIndex gives the first subkey whose name contains the text, ignoring case, or
                // -1 if none does.
                int idxIconOverlay = keyNames.FindIndex((b) =>
                {
                    return b.IndexOf("TalveZoOverlayIcon", StringComparison.InvariantCultureIgnoreCase) > -1;
                });
                // Example: a match at index 3 gives true, while index 12 or -1 gives false. This
                // result never affects ok.
                iconOverlayIndexOk = idxIconOverlay > -1 && idxIconOverlay < 10;
                DotNetUtils.LogHelper.Info($"Shelloverlay idx={idxIconOverlay}: {string.Join("|", keyNames)}");
            }

            if (!ok)
            {
                DotNetUtils.LogHelper.Error("Some shell extension tests has failed.");
            }
            else
            {
                DotNetUtils.LogHelper.Info("Shell extension tests OK.");
            }
            // ValidKeys carries ok and ValidOrder carries the position check, so each can fail
            // independently of the other.
            return new RegistryShellResult()
            {
                ValidKeys = ok,
                ValidOrder = iconOverlayIndexOk
            };
        }


    }
}
