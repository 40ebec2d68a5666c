/*
 * Loads the combat parameter table from the server's key-setting JSON into one
 * FightingSettingClass instance that exists from construction, so the getters work before or
 * without a load. SaveData parses the text, FindSettingObject and Unwrap locate the block in one
 * of three shapes, and TableJson.PopulateObject receives it along with that instance. Verify then
 * logs inconsistent values but does not reject them. The early returns for missing data or a
 * missing block record "_ Missing" in TableCheck, a successful fill records "_ True", and
 * IsFromServer reports whether the last load succeeded. Index getters return 0 and the rank getter
 * returns null instead of throwing on bad input.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
	/// <summary>
	/// 戰鬥參數表。
	///
	/// 讀取時從 KeySetting 取出 FightingSetting 區塊，序列化成字串後交給
	/// TableJson.PopulateObject。後端沒有提供這張表時 log 警告，整包沿用內建
	/// 預設值（見 FightingSettingClass）。
	/// </summary>
	public class FightingSettingTable : Singleton<FightingSettingTable>
	{
		public const string TableName = "FightingSetting";

		public FightingSettingClass Setting
		{
			get { return _setting; }
		}
		/// <summary>
		/// true＝這次的值來自後端；false＝後端沒提供，用內建預設值。
		/// </summary>
		public bool IsFromServer { get; private set; }

		/// <summary>
		/// IsFromServer is cleared first, so a failed or missing reload reads as not from the
		/// server even though _setting still holds whatever an earlier load put into it.
		/// </summary>
		public void SaveData(string data)
		{
			IsFromServer = false;
			if (string.IsNullOrEmpty(data))
			{
				Singleton<TableCheck>.Inst.CheckTableList.Add(TableName + " _ Missing");
				Debug.LogWarning("[FightingSetting] spec 未提供 KeySetting，整包戰鬥參數改用 client 預設值（後端待補）");
				return;
			}
			Newtonsoft.Json.Linq.JObject setting = FindSettingObject(data);
			if (setting == null)
			{
				Singleton<TableCheck>.Inst.CheckTableList.Add(TableName + " _ Missing");
				Debug.LogWarning("[FightingSetting] KeySetting 內沒有 FightingSetting 區塊，整包戰鬥參數改用 client 預設值（後端待補）");
				return;
			}
			// The located block is turned back into text for PopulateObject; a false result
			// returns with no TableCheck entry, IsFromServer still false and Verify skipped.
			if (!TableJson.PopulateObject(setting.ToString(), _setting, TableName))
			{
				return;
			}
			Singleton<TableCheck>.Inst.CheckTableList.Add(TableName + " _ True");
			IsFromServer = true;
			// Verify runs last so it checks the values just filled in.
			Verify();
		}

		/// <summary>
		/// 抽卡掉落的 rank 分佈：層數 n（1 起算）對應 SETTING_RANK_DROP_RATE[n-1]。
		/// 回傳 null 代表沒有該層的機率列（表不存在或層數超出範圍）。
		/// </summary>
		public int[] GetRankDropRate(int rank)
		{
			int[][] rates = _setting.SETTING_RANK_DROP_RATE;
			if (rates == null)
			{
				return null;
			}
			// With the default table, rank 1 maps to row 0 {100,0,0,0} and rank 4 to row 3
			// {26,27,27,20}, while rank 0 or 5 falls outside and returns null. The returned row is
			// the stored array itself, so writing into it changes the setting.
			int index = rank - 1;
			if (index < 0 || index >= rates.Length)
			{
				return null;
			}
			return rates[index];
		}

		/// <summary>
		/// The four index getters share GetAt, so a null array or an out-of-range index gives 0
		/// rather than an exception.
		/// </summary>
		public int GetLineValue(int index)
		{
			return GetAt(_setting.SETTING_LINE_CONFIG, index);
		}

		public int GetLineEnergy(int index)
		{
			return GetAt(_setting.SETTING_LINE_ENERGY_CONFIG, index);
		}

		public int GetAntiBreakValue(int index)
		{
			return GetAt(_setting.SETTING_ANTI_BREAK_CONFIG, index);
		}

		public int GetInterruptionValue(int index)
		{
			return GetAt(_setting.SETTING_INTERRUPTION_CONFIG, index);
		}

		/// <summary>
		/// 0 is also a real value: in the default anti-break and interruption arrays, indexes 0 and
		/// 1 hold 0, so callers cannot tell a missing entry from a configured zero. Example:
		/// GetLineValue(2) gives 155 by default, and GetLineValue(16) gives 0.
		/// </summary>
		private static int GetAt(int[] array, int index)
		{
			if (array == null || index < 0 || index >= array.Length)
			{
				return 0;
			}
			return array[index];
		}

		/// <summary>
		/// 從 KeySetting 取出本表的設定區塊。可能直接是 {"FightingSetting":...}，
		/// 也可能多一層 {"Setting":{...}}；這兩層都會剝開。區塊本身帶有
		/// SETTING_LINE_CONFIG 時直接視為設定；都找不到回傳 null。
		/// </summary>
		private JObject FindSettingObject(string data)
		{
			JToken root;
			try
			{
				// A parse failure is logged with at most the first 120 characters of the input and
				// returns null, which SaveData treats the same as a missing block.
				root = JToken.Parse(data);
			}
			catch (Exception ex)
			{
				Debug.LogError("[FightingSetting] JSON 格式錯誤：" + ex.Message + "／原始資料開頭：" + Head(data));
				return null;
			}

			// An object root is unwrapped directly, and an array root is scanned for the first
			// object row that unwraps. Any other root, such as a bare string or number, ends as
			// null.
			JObject rowObj = root as JObject;
			if (rowObj != null)
			{
				return Unwrap(rowObj);
			}
			JArray rows = root as JArray;
			if (rows != null)
			{
				foreach (JToken item in rows)
				{
					JObject row = item as JObject;
					if (row == null)
					{
						// Non-object array entries are skipped instead of ending the search.
						continue;
					}
					JObject found = Unwrap(row);
					if (found != null)
					{
						return found;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The shapes are tried in a fixed order: a top-level FightingSetting key wins over a
		/// Setting wrapper, which wins over treating the row itself as the block. A key whose value
		/// is not an object fails the as-cast and falls through to the next shape.
		/// </summary>
		private static JObject Unwrap(JObject row)
		{
			// 格式：{"FightingSetting":{...}}
			JObject named = row[TableName] as JObject;
			if (named != null)
			{
				return named;
			}
			// 格式：{"Setting":{"FightingSetting":{...}}}
			JObject legacy = row["Setting"] as JObject;
			if (legacy != null)
			{
				JObject nested = legacy[TableName] as JObject;
				if (nested != null)
				{
					return nested;
				}
			}
			// 區塊本身就是設定
			if (row["SETTING_LINE_CONFIG"] != null)
			{
				// Only the presence of SETTING_LINE_CONFIG is tested, so a bare row with that key
				// is accepted even if every other field is absent.
				return row;
			}
			return null;
		}

		/// <summary>
		/// 填表後立即驗證內容。
		/// </summary>
		private void Verify()
		{
			// Verify only logs: it never reverts or clamps a value, so bad server data stays in
			// effect.
			VerifyAscending("SETTING_LINE_CONFIG", _setting.SETTING_LINE_CONFIG);
			VerifyAscending("SETTING_LINE_ENERGY_CONFIG", _setting.SETTING_LINE_ENERGY_CONFIG);

			// A null array counts as length 0 here, so two null arrays pass this comparison even
			// though VerifyAscending has already logged each as empty.
			int lineCount = _setting.SETTING_LINE_CONFIG?.Length ?? 0;
			int energyCount = _setting.SETTING_LINE_ENERGY_CONFIG?.Length ?? 0;
			if (lineCount != energyCount)
			{
				Debug.LogError($"[{TableName}] SETTING_LINE_CONFIG({lineCount}) 與 SETTING_LINE_ENERGY_CONFIG({energyCount}) 長度不符，線位與能量對不上");
			}

			if (_setting.MAX_VISIBLE_EFFECTS <= 0)
			{
				Debug.LogError($"[{TableName}] MAX_VISIBLE_EFFECTS = {_setting.MAX_VISIBLE_EFFECTS}，特效上限為 0 會整場看不到特效");
			}

			// 抽卡 rank 分佈：每列機率為百分比，加總必須為 100。
			int[][] rankRates = _setting.SETTING_RANK_DROP_RATE;
			if (rankRates == null || rankRates.Length == 0)
			{
				Debug.LogError($"[{TableName}] SETTING_RANK_DROP_RATE 為空，抽卡 rank 分佈取不到值");
			}
			else
			{
				for (int layer = 0; layer < rankRates.Length; layer++)
				{
					// Null rows are skipped without a log. Messages number rows from 1, and the
					// default row {34,33,33,0} sums to 100 and passes.
					if (rankRates[layer] == null)
					{
						continue;
					}
					int sum = 0;
					foreach (int rate in rankRates[layer])
					{
						sum += rate;
					}
					if (sum != 100)
					{
						Debug.LogError($"[{TableName}] SETTING_RANK_DROP_RATE 第 {layer + 1} 列機率合計 {sum}，應為 100");
					}
				}
			}

			// 掉落演出時間：DROP_TIME 與 SELECT_DONE_DROP_TIME 各需兩個值。
			WattingDropDurationClass duration = _setting.WATTING_DROP_DURATION;
			if (duration == null)
			{
				Debug.LogError($"[{TableName}] WATTING_DROP_DURATION 為 null，掉落演出時間取不到值");
			}
			else
			{
				// Each array must hold exactly two entries; a null array counts as length 0 and is
				// logged.
				VerifyLength("WATTING_DROP_DURATION.DROP_TIME", duration.DROP_TIME, 2);
				VerifyLength("WATTING_DROP_DURATION.SELECT_DONE_DROP_TIME", duration.SELECT_DONE_DROP_TIME, 2);
			}
		}

		private static void VerifyAscending(string key, int[] array)
		{
			if (array == null || array.Length == 0)
			{
				Debug.LogError($"[{TableName}] {key} 為空，對應戰鬥門檻取不到值");
				return;
			}
			// Equal neighbours pass, so the check is non-decreasing, and only the first drop is
			// reported. Example: {50,100,90} logs cell 3 (90) below cell 2 (100) and stops.
			for (int i = 1; i < array.Length; i++)
			{
				if (array[i] < array[i - 1])
				{
					Debug.LogError($"[{TableName}] {key} 未遞增：第 {i + 1} 格 {array[i]} 小於前一格 {array[i - 1]}");
					return;
				}
			}
		}

		private static void VerifyLength(string key, int[] array, int expect)
		{
			int count = array?.Length ?? 0;
			if (count != expect)
			{
				Debug.LogError($"[{TableName}] {key} 長度 {count}，應為 {expect}");
			}
		}

		private static string Head(string data)
		{
			// Cuts input to 120 characters so a large bad payload does not flood the log.
			return data.Length > 120 ? data.Substring(0, 120) : data;
		}

		/// <summary>
		/// The reference is never replaced: Setting always returns this object, and it is the
		/// instance passed to PopulateObject.
		/// </summary>
		private readonly FightingSettingClass _setting = new FightingSettingClass();
	}

	[Serializable]
	public class FightingSettingClass
	{
		/// <summary>
		/// Built-in defaults pass every Verify check: the line and energy arrays hold 16
		/// non-decreasing entries each, every rank row sums to 100, and MAX_VISIBLE_EFFECTS is
		/// above 0.
		/// </summary>
		public int MAX_VISIBLE_EFFECTS = 6;
		public int[] SETTING_ANTI_BREAK_CONFIG = new int[] { 0, 0, 30, 60, 100, 130, 160, 200, 230, 260, 300, 330, 360, 400, 450, 500 };
		public int[] SETTING_INTERRUPTION_CONFIG = new int[] { 0, 0, 30, 60, 100, 130, 160, 200, 230, 260, 300, 330, 360, 400, 450, 500 };
		public int[] SETTING_LINE_CONFIG = new int[] { 50, 100, 155, 215, 280, 350, 425, 505, 590, 680, 765, 845, 920, 990, 1055, 1115 };
		public int[] SETTING_LINE_ENERGY_CONFIG = new int[] { 50, 100, 150, 200, 250, 300, 350, 400, 450, 500, 550, 600, 650, 700, 750, 800 };
		public int[][] SETTING_RANK_DROP_RATE = new int[][]
		{
			new int[] { 100, 0, 0, 0 },
			new int[] { 50, 50, 0, 0 },
			new int[] { 34, 33, 33, 0 },
			new int[] { 26, 27, 27, 20 },
		};
		public WattingDropDurationClass WATTING_DROP_DURATION = new WattingDropDurationClass();
	}

	[Serializable]
	public class WattingDropDurationClass
	{
		/// <summary>
		/// DROP_TIME and SELECT_DONE_DROP_TIME each default to two values, the length Verify
		/// requires.
		/// </summary>
		public int BLACK_HOLE_ANIMATION_TIME = 250;
		public int DIE_TIP_TIME = 1000;
		public int[] DROP_TIME = new int[] { 1000, 300 };
		public int POP_UP = 500;
		public int[] SELECT_DONE_DROP_TIME = new int[] { 300, 200 };
		public int TIP_TIME = 500;
	}
}
