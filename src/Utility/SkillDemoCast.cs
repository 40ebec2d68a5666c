/*
 * Plays a casting animation on one Spine UI graphic, swapping in per-skin effect skeletons from
 * the skill performance table. Casting and CastingDefault load the CASTTIME_FX asset, and
 * CastingSkill loads the CHANNELING_FX asset, in each case for the character's first skin through
 * SpineCacheData. PlayCastingSequence then plays the start animation once and loops the end
 * animation. EndCasting plays a closing animation for the current skill and then hides the
 * graphic. _isCastSet gates HasAnimation, so no animation is looked up before a skeleton has been
 * assigned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Spine;
using Spine.Unity;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
	/// <summary>
	/// 技能演出：吟唱動畫控制
	/// </summary>
	public class SkillDemoCast : MonoBehaviour
	{
		readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

		private string _target = "";
		private const string PLAYER_1P = "1p";
		private const string PLAYER_2P = "2p";

		//= Spine_Casting
		private const string NODE_SPINE_CASTING = "Spine_Casting";

		private SkeletonGraphic spine_Casting;

		private CanvasGroup canvasGroup;

		private int _skillID = 0;
		private int _characterID = 0;
		/// <summary>
		/// LoadAndAssign sets this flag. It becomes true when an FX asset loads. With no key, it
		/// reflects whether the graphic already has a skeleton. A failed load leaves it unchanged.
		/// </summary>
		private bool _isCastSet;

		/// <summary>
		/// 初始化
		/// </summary>
		public void Initialize(int characterID = 0)
		{
			_characterID = characterID;
			canvasGroup = GetComponent<CanvasGroup>();

			GameObject castNode = Utilities.Select(RootTransformCache, transform, NODE_SPINE_CASTING);
			if (castNode != null)
			{
				spine_Casting = castNode.GetComponent<SkeletonGraphic>();
			}

			HideCanvas();
		}

		#region 公開 API

		/// <summary>吟唱技能（依名稱判斷 1p 或 2p）</summary>
		public void Casting(int skillID, int releaseID, string startAnimation, string endAnimation, bool isAudio)
		{
			// The target is 1p only when the name contains "1p". Any other name, including one
			// with neither tag, is treated as 2p.
			DetermineTargetAndSetData(startAnimation, skillID);
			SetSkillID(skillID);
			if (!HasAnimation(startAnimation))
			{
				FailAnimation(startAnimation);
				return;
			}

			PlayCastingSequence(startAnimation, endAnimation);
		}

		/// <summary>預設吟唱技能（依名稱判斷 1p 或 2p）</summary>
		public void CastingDefault(int skillID, int releaseID, string startAnimation, string endAnimation, bool isAudio)
		{
			Casting(skillID, releaseID, startAnimation, endAnimation, isAudio);
		}

		/// <summary>吟唱技能（依 target 參數判斷 1p 或 2p，並切換 SpineData）</summary>
		public void CastingSkill(int skillID, int releaseID, string startAnimation, string endAnimation, bool isAudio)
		{
			SetSkillID(skillID);

			// This checks for "2p" instead, so a name with neither tag counts as 1p here, the
			// reverse of Casting.
			string target = startAnimation.Contains(PLAYER_2P) ? PLAYER_2P : PLAYER_1P;
			SetChannelingData(target, skillID, (asset) =>
			{
				if (asset != null)
				{
					if (HasAnimation(startAnimation))
					{
						PlayCastingSequence(startAnimation, endAnimation);
					}
					else
					{
						FailAnimation(startAnimation);
					}
				}
				else
				{
					// When the channelling asset fails to load, the graphic is reset and hidden
					// instead of played.
					Reset();
				}
			});
		}

		/// <summary>結束技能演出（尾端吟唱）</summary>
		public void EndCasting(int skillID, string animation)
		{
			// Only the skill last passed to Casting or CastingSkill can be ended; calls for other
			// skills are ignored.
			if (skillID != GetSkillID())
				return;

			if (HasAnimation(animation))
			{
				ResetCasting();
				GetSpineCasting().AnimationState.SetAnimation(0, animation, false).Complete += (v) =>
				{
					HideCanvas();
				};
			}
			else
			{
				FailAnimation(animation);
			}
		}

		/// <summary>依據 releaseID 清除 UI</summary>
		public void DestroyByReleaseID(int releaseID, Action cb = null)
		{
			// Hides the graphic whatever releaseID is given, then runs the callback.
			HideCanvas();

			if (cb != null)
			{
				cb.Invoke();
			}
		}

		/// <summary>動畫播放速度</summary>
		public void SetAnimtaionTimeScale(float timeScale)
		{
			SetTimeScale(timeScale);
		}

		/// <summary>強制關閉 Canvas</summary>
		public void Reset()
		{
			ResetCasting();
			HideCanvas();
		}

		#endregion

		#region Config 相關方法

		public int GetSkillID()
		{
			return _skillID;
		}

		public void SetSkillID(int id)
		{
			_skillID = id;
		}

		#endregion

		#region Canvas 管理

		private void ShowCanvas()
		{
			if (canvasGroup != null)
			{
				canvasGroup.alpha = 1f;
			}
		}

		private void HideCanvas()
		{
			if (spine_Casting != null)
			{
				spine_Casting.enabled = false;
			}

			if (canvasGroup != null)
			{
				canvasGroup.alpha = 0f;
			}
		}

		private SkeletonGraphic GetSpineCasting()
		{
			if (spine_Casting != null)
			{
				spine_Casting.enabled = true;
			}

			return spine_Casting;
		}

		private void ResetCasting()
		{
			if (spine_Casting == null)
			{
				return;
			}

			if (spine_Casting.AnimationState != null)
			{
				spine_Casting.AnimationState.ClearTrack(0);
				spine_Casting.Initialize(true);
			}

			spine_Casting.enabled = false;
		}

		#endregion

		#region 內部方法

		private bool HasAnimation(string animationName)
		{
			if (!_isCastSet)
			{
				return false;
			}

			if (spine_Casting == null || spine_Casting.Skeleton == null || spine_Casting.Skeleton.Data == null)
			{
				return false;
			}

			return spine_Casting.Skeleton.Data.FindAnimation(animationName) != null;
		}

		private void FailAnimation(string animationName)
		{
			Debug.LogWarning($"[SkillDemoCast] 查無動畫: {animationName}");
			HideCanvas();
		}


		private void SetTimeScale(float timescale)
		{
			if (spine_Casting != null)
			{
				spine_Casting.timeScale = timescale;
			}
		}

		private void SetCasttingData(string target, int skillID)
		{
			_target = target;
			// The key is null when the character has no row or no skins, or when the performance
			// table has no entry. LoadAndAssign then keeps the current skeleton.
			string fxKey = ResolvePerformanceField(skillID, perf => perf?.CASTTIME_FX);
			LoadAndAssign(fxKey, null);
		}

		private void SetChannelingData(string target, int skillID, Action<SkeletonDataAsset> cb = null)
		{
			_target = target;
			string fxKey = ResolvePerformanceField(skillID, perf => perf?.CHANNELING_FX);
			LoadAndAssign(fxKey, cb);
		}

		/// <summary>將 FX key 對應的 SkeletonDataAsset 載入到 spine_Casting；資源不存在時保留既有 skeletonDataAsset</summary>
		private void LoadAndAssign(string fxKey, Action<SkeletonDataAsset> cb)
		{
			if (string.IsNullOrWhiteSpace(fxKey))
			{
				// Without a key, casting is allowed only if the graphic already carries a
				// skeleton.
				_isCastSet = spine_Casting != null && spine_Casting.skeletonDataAsset != null;
				if (spine_Casting != null)
				{
					spine_Casting.Initialize(true);
				}

				cb?.Invoke(spine_Casting != null ? spine_Casting.skeletonDataAsset : null);
				return;
			}

			SpineCacheData.Inst.LoadData(fxKey, (asset) =>
			{
				if (asset != null && spine_Casting != null)
				{
					spine_Casting.skeletonDataAsset = asset;
					spine_Casting.Initialize(true);
					_isCastSet = true;
				}

				cb?.Invoke(asset);
			}, true);
		}

		/// <summary>從 _characterID → CharacterClass.CHARACTERS_SKINS → SkillPerformanceClass 解析指定欄位</summary>
		private string ResolvePerformanceField(int skillID, Func<SkillPerformanceClass, string> fieldSelector)
		{
			CharacterClass chara = CharacterTable.Inst.FindDataByID(_characterID);
			if (chara == null)
			{
				return null;
			}

			if (chara.CHARACTERS_SKINS == null || chara.CHARACTERS_SKINS.Count == 0)
			{
				return null;
			}

			// Only the first listed skin is used to select the performance row.
			int skinID = chara.CHARACTERS_SKINS[0];
			SkillPerformanceClass perf = SkillPerformanceTable.Inst.FindDataBySkinAndSkillID(skinID, skillID);
			return fieldSelector?.Invoke(perf);
		}

		/// <summary>依 startAnimation 判斷 1p 或 2p 並設定對應的 CASTTIME_FX</summary>
		private string DetermineTargetAndSetData(string startAnimation, int skillID)
		{
			if (startAnimation.Contains(PLAYER_1P))
			{
				SetCasttingData(PLAYER_1P, skillID);
				return PLAYER_1P;
			}
			else
			{
				SetCasttingData(PLAYER_2P, skillID);
				return PLAYER_2P;
			}
		}

		private void PlayCastingSequence(string startAnimation, string endAnimation)
		{
			// The node is activated before ShowCanvas. ResetCasting then disables the graphic, and
			// the next GetSpineCasting enables it with a fresh skeleton.
			GetSpineCasting().gameObject.SetActive(true);

			ShowCanvas();
			ResetCasting();

			GetSpineCasting().AnimationState.SetAnimation(0, startAnimation, false).Complete += (v) =>
			{
				if (HasAnimation(endAnimation))
				{
					ResetCasting();
					// The end animation loops until EndCasting or Reset replaces it.
					GetSpineCasting().AnimationState.SetAnimation(0, endAnimation, true);
				}
				else
				{
					FailAnimation(endAnimation);
				}
			};
		}

		#endregion
	}
}
