/*
 * Converts a time value into a legacy scale: the first window maps linearly onto 0 to 1, and later
 * times keep a constant offset.
 */
namespace TALDEVAN.SkillUpgradeV24
{
	public static class UpgradeTiming
	{
		public const float ChargeDuration = 0.6f;

		/// <summary>
		/// Negative t is returned unchanged. For example, 0.325 gives 0.5, 0.65 gives 1 and 1.0
		/// gives 1.35, so the curve meets itself at 0.65.
		/// </summary>
		public static float ToLegacy(float t) { return t < 0f ? t : (t <= 0.65f ? t / 0.65f : t + 0.35f); }

		/// <summary>
		/// The same mapping with a 0.6 s window: 0.3 gives 0.5 and 1.0 gives 1.4.
		/// </summary>
		public static float ToChargeLegacy(float t) { return t < 0f ? t : (t <= ChargeDuration ? t / ChargeDuration : t + (1f - ChargeDuration)); }
	}
}
