using System.Globalization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>Number texts of prices and amounts: grouped digits, a unit of ten thousand, or an abbreviation (K/M/B).</summary>
    public class CurrencyConverter : Singleton<CurrencyConverter>
    {
        /// <summary>Grouped digits with the given number of decimals, e.g. 1234.5 with 2 → "1,234.50".</summary>
        public string FormatConversion(double value, int decimals = 0)
        {
            return value.ToString("N" + decimals, CultureInfo.InvariantCulture);
        }

        /// <summary>In ten thousands (萬) from 10,000 up, e.g. 25000 → "2.5萬"; smaller values as grouped digits.</summary>
        public string FormatConversion(double value, CurrencyUnit unit)
        {
            if (unit == CurrencyUnit.ManWan && System.Math.Abs(value) >= 10000)
                return (value / 10000).ToString("0.##", CultureInfo.InvariantCulture) + "萬";
            return FormatConversion(value);
        }

        /// <summary>Short form from a thousand up, e.g. 1500 → "1.5K", 2000000 → "2M".</summary>
        public string FormatAbbreviation(double value)
        {
            double abs = System.Math.Abs(value);
            if (abs >= 1e9) return (value / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + "B";
            if (abs >= 1e6) return (value / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            if (abs >= 1e3) return (value / 1e3).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            return value.ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
