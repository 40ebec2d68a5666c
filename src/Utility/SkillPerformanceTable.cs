/*
 * Builds skill-performance rows from table JSON into a list and into a dictionary keyed by skin
 * and skill ID, for lookups by that pair. Unlike the other tables, an empty payload does not clear
 * earlier data. Before any successful load, the lookups return null or an empty list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
	public class SkillPerformanceTable : Singleton<SkillPerformanceTable>
	{
		/// <summary>
		/// Stays null until the first non-empty load.
		/// </summary>
		private Dictionary<string, SkillPerformanceClass> _performanceDict; // Key = "SkinID_SkillID" (e.g., "101_101")
		private List<SkillPerformanceClass> _allPerformances;

		public void SaveData(string data)
		{
			if (string.IsNullOrEmpty(data))
			{
				// Returns without resetting, so rows from an earlier load stay in use.
				Singleton<TableCheck>.Inst.CheckTableList.Add("SkillPerformance _ False");
				return;
			}
			// Recorded as True before parsing, even if no row ends up valid.
			Singleton<TableCheck>.Inst.CheckTableList.Add("SkillPerformance _ True");

			var parse = TableJson.DeserializeList<SkillPerformanceParse>(data, "SkillPerformance");

			var count = parse.Count;
			_allPerformances = new List<SkillPerformanceClass>(count);
			_performanceDict = new Dictionary<string, SkillPerformanceClass>(count);

			foreach (var p in parse)
			{
				var s = p?.Setting;
				if (s == null) continue;

				// Duplicate skin and skill pairs are all kept in the list, but only the last one
				// is kept in the dictionary.
				_allPerformances.Add(s);

				var key = GetPerformanceKey(s.SKIN_ID, s.SKILL_ID);
				_performanceDict[key] = s;
			}
		}

		private string GetPerformanceKey(int skinID, int skillID)
		{
			// For example, skin 101 and skill 7 give "101_7".
			return $"{skinID}_{skillID}";
		}

		public SkillPerformanceClass FindDataBySkinAndSkillID(int skinID, int skillID)
		{
			var key = GetPerformanceKey(skinID, skillID);
			// The null check covers calls made before the first load.
			if (_performanceDict != null && _performanceDict.TryGetValue(key, out var performance))
			{
				return performance;
			}
			return null;
		}

		public List<SkillPerformanceClass> GetAllPerformances()
		{
			// Before any load, a new empty list is returned; after a load, the internal list
			// itself is returned.
			return _allPerformances ?? new List<SkillPerformanceClass>();
		}
	}


	[Serializable]
	public class SkillPerformanceParse
	{
		public int ID;
		public SkillPerformanceClass Setting;
	}


	[Serializable]
	public class SkillPerformanceClass
	{
		public int SKIN_ID;
		public int SKILL_ID;
		public string SKILL_ICON;
		public string CASTTIME_FX;
		public string CHANNELING_FX;
		public string SHOOT_ACT;
		public string SHOOT_FX;
		public string HIT_FX;
		public string ENABLE_CHARACTER_FX;
		public string HIT_SHIELD_FX;
		public string SOUND_HIT_SHIELD;
		public string SOUND_BREAK_SHIELD;
		public string SOUND_CASTTIME_ACT;
		public string SOUND_SHOOT;
		public string SOUND_SHIELD;
		public string SOUND_HIT_NORMAL;
		public string SOUND_HIT_STRIKE;
		public string SOUND_VOICE;
	}
}
