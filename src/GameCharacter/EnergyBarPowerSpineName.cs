/*
 * Animation name constants for the power bar: a light and a loop animation for each of four
 * levels, plus lv_down.
 */
using UnityEngine;

namespace GameCharacter {
	public class EnergyBarPowerSpineName {

		public const string Lv1Light = "lv1_light";
		
		public const string Lv1Loop = "lv1_loop";
		
		public const string Lv2Light = "lv2_light";
		
		public const string Lv2Loop = "lv2_loop";
		
		public const string Lv3Light = "lv3_light";
		
		public const string Lv3Loop = "lv3_loop";
		
		public const string Lv4Light = "lv4_light";
		
		public const string Lv4Loop = "lv4_loop";
		
		public const string LvDown = "lv_down";


	}
}
