/*
 * Holds sword, shield and block totals and formats them for display through the currency
 * converter, showing a null result as empty text.
 */
using Utility.Localization;

namespace Utility
{
	public class TotalInfo
	{
		private const string MessageIdSwordDetail = "8468";
		private const int SwordDetailTextSize = 28;

		public int Sword = 0;
		public int Shield = 0;
		public int Block = 0;
		public bool HasHitTotal;

		public string SwordStr
		{
			get
			{
				if(!HasHitTotal)
				{
					return Format(Sword);
				}

				// With HasHitTotal, appends a smaller rich-text note from the localized message,
				// filled with Sword minus Block and with Block.
				return string.Format("{0} <size={1}>（{2}）</size>", Format(Sword), SwordDetailTextSize,
					LocalizationMGR.Inst.GetLocalizedStringFormat(MessageIdSwordDetail, Format(Sword - Block), Format(Block)));
			}
		}

		public string ShieldStr
		{
			get
			{
				return Format(Shield);
			}
		}

		private static string Format(int value)
		{
			return CurrencyConverter.Inst.FormatConversion(value, 0) ?? "";
		}
	}
}
