/*
 * Windows-only helpers that read the machine id from the registry, capture a screen to an image
 * file, and work out the display scaling. MachineGuid and GetWindowsScaling keep their first
 * result in static fields, so later changes to the registry value or the display settings are not
 * seen in this process. GetWindowsScalingFactor calls GetWindowsScaling first so that the ratio
 * field is filled before it is read.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Forms;

namespace DotNetUtils
{
    public static class SystemUtils
    {
        private static string _machineGuid;

        public static string MachineGuid()
        {
            // Only a non-null value stays cached; if the registry read returns null, the next call
            // reads it again.
            if (_machineGuid == null)
            {
                _machineGuid =
                    RegistryUtils.Read3264ValueAsString(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography",
                        "MachineGuid");
            }

            return _machineGuid;
        }


        public static string WinDir()
        {
            return System.Environment.GetEnvironmentVariable("windir");
        }

        public static bool TakeScreenshot(string outputFile, ImageFormat imageFormat)
        {
            // These are the bounds of the screen that contains point (0,0), so only that screen is
            // captured.
            var bounds = System.Windows.Forms.Screen.GetBounds(System.Drawing.Point.Empty);
            try
            {
                using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.CopyFromScreen(System.Drawing.Point.Empty, System.Drawing.Point.Empty, bounds.Size);
                    }

                    bitmap.Save(outputFile, imageFormat);
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, such as an unwritable path, is logged as a warning and reported
                // through the false return instead of being thrown.
                ex.LogExceptionWarn("Failed to save screenshot to " + outputFile);
            }

            return false;
        }

        static ScreenDPI? _screenDPI;
        static float? _screenDPIRatio;

        public static decimal GetWindowsScalingFactor()
        {
            GetWindowsScaling();
            return _screenDPIRatio.ToDecimalOrDefault(1);
        }

        public static ScreenDPI GetWindowsScaling()
        {
            if (_screenDPI == null)
            {
                int screenWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
                // Compares the physical pixel width from Windows Forms with the WPF width in
                // device-independent units. PrimaryScreenWidth is a double, so the division is not
                // integer division: at 150% scaling, 2880 pixels against 1920 units gives 150.
                var scale = (int)System.Math.Round(100 * screenWidth / SystemParameters.PrimaryScreenWidth);
                if (scale <= 100)
                {
                    _screenDPI = ScreenDPI.screen100;
                    _screenDPIRatio = 1;
                }
                else if (scale == 125)
                {
                    _screenDPI = ScreenDPI.screen125;
                    _screenDPIRatio = 1.25f;
                }
                else if (scale == 150)
                {
                    _screenDPI = ScreenDPI.screen150;
                    _screenDPIRatio = 1.5f;
                }
                else if (scale == 175)
                {
                    _screenDPI = ScreenDPI.screen175;
                    _screenDPIRatio = 1.75f;
                }
                else
                {
                    // Any scale above 100 other than 125, 150 or 175 falls here, such as 200. The
                    // enum value is screen240 for all of them, but the ratio keeps the measured
                    // scale, so 200 gives 2.0.
                    _screenDPI = ScreenDPI.screen240;
                    _screenDPIRatio = scale / 100f;
                }
            }

            return _screenDPI.Value;
        }
    }
}
