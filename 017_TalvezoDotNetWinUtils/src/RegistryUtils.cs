/*
 * Reads, enumerates, deletes and writes Windows registry keys and values through
 * RegistryKey.OpenBaseKey. Reads and enumeration try the 64-bit registry view first and fall back
 * to the 32-bit view only when the first gives null, so data stored by either 32- or 64-bit
 * software is found. Delete clears both views, while the writers use RegistryView.Default. Every
 * opened key is disposed through using blocks.
 */
using System;
using System.Collections.Generic;
using System.Security;
using DotNetUtils;
using Microsoft.Win32;

namespace Talvezo.DotNet.WinUtils
{
    /// <summary>
    /// registry hive extended
    /// </summary>
    public static class RegistryUtils
    {
        /// <summary>
        /// Lets a caller try CurrentUser first with LocalMachine as the fallback.
        /// </summary>
        public enum RegistryHiveExtended
        {
            CurrentUser,
            LocalMachine,
            CurrentUserOrLocalMachine
        }

        public static string? Read3264ValueAsString(RegistryHiveExtended hiveExtended, string subKeyPath, string valueName)
        {
            string? value = null;
            
            // An enum value outside the three cases leaves value null.
            switch (hiveExtended)
            {
                case RegistryHiveExtended.CurrentUser:
                    value = Read3264ValueAsString(RegistryHive.CurrentUser, subKeyPath, valueName);
                    break;
                case RegistryHiveExtended.LocalMachine:
                    value = Read3264ValueAsString(RegistryHive.LocalMachine, subKeyPath, valueName);
                    break;
                case RegistryHiveExtended.CurrentUserOrLocalMachine:
                    value = Read3264ValueAsString(RegistryHive.CurrentUser, subKeyPath, valueName);
                    //try both CurrentUser and LocalMachine - if value is not empty from CurrentUser, it will return
                    if (value.IsNullOrWhiteSpace()) value = Read3264ValueAsString(RegistryHive.LocalMachine, subKeyPath, valueName);
                    break;
            }

            return value;
        }

        public static string? Read3264ValueAsString(RegistryHive hive, string subKeyPath, string valueName)
        {
            var value = Read3264Value(hive, subKeyPath, valueName);
            return value != null ? value.ToString() : null;
        }
        public static object? Read3264Value(RegistryHive hive, string subKeyPath, string valueName)
        {
            object? value = Read3264Value(hive, subKeyPath, valueName, RegistryView.Registry64);
            // The 32-bit view is read only when the 64-bit key or value is missing, so a value
            // present in both views comes from the 64-bit one.
            if (value == null) value = Read3264Value(hive, subKeyPath, valueName, RegistryView.Registry32);
            return value;

        }
        public static List<string>? Enum3264Keys(RegistryHive hive, string subKeyPath)
        {
            var keys = Enum3264Keys(hive, subKeyPath, RegistryView.Registry64);
            // The fallback happens only on null, that is, a missing key. A key that exists in the
            // 64-bit view with no subkeys returns an empty list without checking the 32-bit view.
            if (keys == null) keys = Enum3264Keys(hive, subKeyPath, RegistryView.Registry32);
            return keys;

        }
        private static void DeleteKey(RegistryHive hive, string subKeyPath, RegistryView view)
        {
            using (var hklm64 = RegistryKey.OpenBaseKey(hive, view))
            {
                // With false as the second argument a missing subkey is not an error, so deleting
                // from a view that lacks the key does nothing.
                hklm64.DeleteSubKeyTree(subKeyPath, false);
            }
        }
        public static void Delete3264Key(RegistryHive hive, string subKeyPath)
        {
            DeleteKey(hive, subKeyPath, RegistryView.Registry64);
            DeleteKey(hive, subKeyPath, RegistryView.Registry32);
        }

        /// <summary>
        /// CreateSubKey opens the key, or creates it along with any missing parents, and val is
        /// stored as a DWORD. Returns false only when CreateSubKey gives null.
        /// </summary>
        public static bool WriteRegistryValue(RegistryHive hive, string subKeyPath, string valueName, UInt64 val)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey? provKey = baseKey.CreateSubKey(subKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (provKey != null)
                {
                    provKey.SetValue(valueName, val, RegistryValueKind.DWord);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same as the numeric overload, but stores a REG_SZ string.
        /// </summary>
        public static bool WriteRegistryValue(RegistryHive hive, string subKeyPath, string valueName, string val)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey? provKey = baseKey.CreateSubKey(subKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (provKey != null)
                {
                    provKey.SetValue(valueName, val, RegistryValueKind.String);
                    return true;
                }
            }
            return false;
        }


        private static List<string>? Enum3264Keys(RegistryHive hive, string subKeyPath, RegistryView registryView)
        {
            using (var key = RegistryKey.OpenBaseKey(hive, registryView))
            using (var subKeyEx = key.OpenSubKey(subKeyPath))
            {
                // Returning null signals a missing key, which callers can tell apart from an empty
                // list for a key with no subkeys.
                if (subKeyEx != null)
                {
                    var keys = new List<string>();
                    keys.AddRange(subKeyEx.GetSubKeyNames());

                    return keys;
                }

            }
            return null;

        }
        private static object? Read3264Value(RegistryHive hive, string subKeyPath, string valueName, RegistryView registryView)
        {
            object? value = null;

            using (var key = RegistryKey.OpenBaseKey(hive, registryView))
            using (var subKeyEx = key.OpenSubKey(subKeyPath))
            {
                if (subKeyEx != null)
                {
                    // GetValue returns null for an absent value name, which the public
                    // Read3264Value treats like a missing key.
                    value = subKeyEx.GetValue(valueName);
                }
            }

            return value;
        }
    }

}
