/*
 * Writes registry keys for a context-menu handler and an icon-overlay handler, each with a CLSID
 * entry under both class roots and an InprocServer32 path to a DLL file. It then asks
 * ShellExtension.LogShellExtensionStatus whether they are valid. Deleting the overlay DLL must
 * make the keys invalid while the order stays valid. The registry lives in a temp folder set
 * through MONO_REGISTRY_PATH.
 */
using System;
using System.IO;
using DotNetUtils;
using Microsoft.Win32;
using Xunit;
using ZaldeNia;

namespace Tests.ZaldeNia
{
    /// <summary>
    /// Runs the check against Mono's file-backed registry, kept in a temp folder.
    /// </summary>
    public class ShellExtensionTests
    {
        private const string MenuClsid = "{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}";
        private const string OverlayClsid = "{7C37F91B-0787-4A7F-AB67-AB6F08772D7C}";
        /// <summary>
        /// A new GUID per run keeps the registry folder separate from any earlier run's keys.
        /// </summary>
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "p2-registry-" + Guid.NewGuid().ToString("N"));

        static ShellExtensionTests()
        {
            // Set in the static constructor so the path is in place before the first registry
            // access.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Dir);
            LogHelper.InitLogger("Tests", Dir);
        }

        [Fact]
        public void RegisteredExtensionPassesAndMissingDllFails()
        {
            var menuDll = Path.Combine(Dir, "menu.dll");
            var overlayDll = Path.Combine(Dir, "overlay.dll");
            Directory.CreateDirectory(Dir);
            // Only the files' existence matters here: deleting one below turns ValidKeys false.
            File.WriteAllText(menuDll, "");
            File.WriteAllText(overlayDll, "");
            Set(Registry.LocalMachine, @"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\TalveZoShlExt", MenuClsid);
            // Both class roots get the same four CLSID entries.
            foreach (var root in new[] { Registry.ClassesRoot, Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes") })
            {
                Set(root, $@"CLSID\{MenuClsid}", "TalveZoShlExt Class");
                Set(root, $@"CLSID\{OverlayClsid}", "TalveZoOverlay Class");
                Set(root, $@"CLSID\{MenuClsid}\InprocServer32", menuDll);
                Set(root, $@"CLSID\{OverlayClsid}\InprocServer32", overlayDll);
            }
            // The key name keeps its leading spaces exactly as written.
            Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\   TalveZoOverlayIcon", OverlayClsid);

            var ok = ShellExtension.LogShellExtensionStatus();
            Assert.True(ok.ValidKeys);
            Assert.True(ok.ValidOrder);

            File.Delete(overlayDll);
            var failed = ShellExtension.LogShellExtensionStatus();
            Assert.False(failed.ValidKeys);
            // ValidOrder stays true once the file is gone, so it does not depend on the DLLs.
            Assert.True(failed.ValidOrder);
        }

        private static void Set(RegistryKey root, string path, string value)
        {
            // Writing to the empty name sets the key's default value.
            using (var key = root.CreateSubKey(path))
                key.SetValue("", value);
        }
    }
}
