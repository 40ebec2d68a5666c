/*
 * Plain data holder for one weapon's configured values, with public fields and no behavior; fields
 * left unassigned keep C# defaults, so HitRound and TimeUpAction are null until set.
 */
using System;
using System.Collections.Generic;
using Utility;
using UnityEngine;

namespace Weapon
{
	public class WeamponConfig
	{
		public int ReleaseID;

		public int ID;
		public Sprite Icon;
		public string Name;
		public int Level;
		public int SkillLevel;
		public float TimeDuration;
		public float CountdownFrom;
		public float CountdownTo;
		public int HitCount;
		public List<int> HitRound;
		public Action<CharacterWeapon> TimeUpAction;
		public bool CanCancel;
		public int Rank;
		public int Attack;
		public int InterruptionValue;
		public int InterruptionValueForChannelingSkills;
		public int AntiBreakValue;
	}
}
