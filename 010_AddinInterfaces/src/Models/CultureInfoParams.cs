/*
 * Wraps a CultureInfo and exposes a fixed set of its read-only facts: names, number and text
 * formatting, date and time patterns, and language and locale ids. Each property reads straight
 * through to the wrapped culture on every access and keeps no copy of its own.
 */
using System.ComponentModel;
using System.Globalization;

namespace AddinInterfaces.Models
{
    public class CultureInfoParams
    {
        private CultureInfo _cultureInfo;

        /// <summary>
        /// Leaves no culture set; the properties read the culture, so an instance built this way
        /// needs one before any property is used.
        /// </summary>
        public CultureInfoParams() { }

        public CultureInfoParams(CultureInfo cultureInfo)
        {
            // Stores the given culture itself, so later reads reflect that same object.
            _cultureInfo = cultureInfo;
        }

        public string Name
        {
            get
            {
                return _cultureInfo.Name;
            }
        }
        public NumberFormatInfo NumberFormatInfo
        {
            get { return _cultureInfo.NumberFormat; }
        }

        public TextInfo TextInfo
        {
            get { return _cultureInfo.TextInfo; }
        }

        /// <summary>
        /// This and the three patterns after it come from the culture's DateTimeFormat, so they
        /// follow whatever that format object holds when they are read.
        /// </summary>
        public string ShortDatePattern
        {
            get { return _cultureInfo.DateTimeFormat.ShortDatePattern; }
        }

        public string ShortTimePattern
        {
            get { return _cultureInfo.DateTimeFormat.ShortTimePattern; }
        }

        public string LongDatePattern
        {
            get { return _cultureInfo.DateTimeFormat.LongDatePattern; }
        }

        public string LongTimePattern
        {
            get { return _cultureInfo.DateTimeFormat.LongTimePattern; }
        }

        public string DisplayName
        {
            get { return _cultureInfo.DisplayName; }
        }

        public string NativeName
        {
            get { return _cultureInfo.NativeName; }
        }

        public string TwoLetterISOLanguageName
        {
            get { return _cultureInfo.TwoLetterISOLanguageName; }
        }

        public string ThreeLetterWindowsLanguageName
        {
            get { return _cultureInfo.ThreeLetterWindowsLanguageName; }
        }

        public bool IsNeutralCulture
        {
            get { return _cultureInfo.IsNeutralCulture; }
        }


        public int KeyboardLayoutId
        {
            get { return _cultureInfo.KeyboardLayoutId; }
        }


        /// <summary>
        /// The Windows locale id, as reported by the wrapped culture.
        /// </summary>
        public int LCID
        {
            get { return _cultureInfo.LCID; }
        }
    }
}
