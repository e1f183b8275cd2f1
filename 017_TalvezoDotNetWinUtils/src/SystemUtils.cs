/*
 * Exposes machine facts that are computed once and cached in static fields: the MachineGuid value
 * from the registry and the primary screen's display scaling. GetWindowsScalingFactor depends on
 * GetWindowsScaling having filled _screenDPIRatio.
 */
using System;
using System.Windows.Forms;
using DotNetUtils;
using Microsoft.Win32;

namespace Talvezo.DotNet.WinUtils
{
    public static class SystemUtils
    {
        private static string? _machineGuid;
        private static ScreenDPI? _screenDPI;
        private static float? _screenDPIRatio;
        public static string? MachineGuid
        {
            get
            {
                // Only a non-null result is cached, so a missing value is looked up again on each
                // read.
                if (_machineGuid == null)
                    _machineGuid = RegistryUtils.Read3264ValueAsString(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
                return _machineGuid;
            }
        }

        public static string? WinDir => Environment.GetEnvironmentVariable(@"windir");

        public static decimal GetWindowsScalingFactor()
        {
            // Called only to fill _screenDPIRatio; the ratio then goes to ToDecimalOrDefault with
            // 1 as the default.
            GetWindowsScaling();

            return _screenDPIRatio.ToDecimalOrDefault(1);
        }
        public static ScreenDPI GetWindowsScaling()
        {
            if (_screenDPI == null)
            {
                // WinForms pixel width over WPF device-independent width as a percentage, e.g.
                // 1920 / 1536 -> 125. The value is rounded to the nearest whole percentage.
                var scaling = (int)Math.Round((100.0 * Screen.PrimaryScreen.Bounds.Width) / System.Windows.SystemParameters.PrimaryScreenWidth);

                //https://support.microsoft.com/en-us/help/200100/when-toolbar-icons-do-not-look-correct-with-large-fonts-for-visual-bas
                if (scaling <= 100)
                {
                    _screenDPI = ScreenDPI.screen100;
                    _screenDPIRatio = 1f;
                }
                else if (scaling == 125)
                {
                    _screenDPI = ScreenDPI.screen125;
                    _screenDPIRatio = 1.25f;

                }
                else if (scaling == 150)
                {
                    _screenDPI = ScreenDPI.screen150;
                    _screenDPIRatio = 1.5f;

                }
                else if (scaling == 175) //175%
                {
                    _screenDPI = ScreenDPI.screen175;
                    _screenDPIRatio = 1.75f;
                }
                else
                {
                    // Any percentage above 100 other than 125, 150 or 175 lands here with its own
                    // ratio: 110 gives screen240 with 1.1, and 200 gives screen240 with 2.0.
                    _screenDPI = ScreenDPI.screen240;
                    _screenDPIRatio = scaling / 100f;

                }
            }

            return _screenDPI.Value;
        }
    }
}
