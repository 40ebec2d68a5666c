/*
 * Drives a skill demonstration on two Spine UI graphics: a casting graphic for wind-up animations,
 * and a skill graphic for attacks, channelled loops, shields and the idle wait loop. Initialize
 * finds both child nodes, resolves the character's first skin, loads that skin's character
 * skeleton and then starts the wait loop. Callers choose a mode with CastingAction, SkillAction or
 * Shield. Each builds animation names from the target prefix and a shoot-act tag, chains start,
 * loop and finish through Spine Complete callbacks, and returns to the wait loop when done.
 * EndShield is scheduled through Invoke by its method name, so SkillAction and Shield cancel any
 * pending call first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Spine;
using Cysharp.Threading.Tasks;
using Spine.Unity;
using Utility;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
	/// <summary>
	/// 技能演出：動作播放控制
	/// </summary>
	public class SkillDemoAction : MonoBehaviour
	{
		/// <summary>
		/// Lookup cache passed to Utilities.Select when Initialize finds the child nodes by name.
		/// </summary>
		readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

		//= Spine_Casting
		private const string NODE_SPINE_CASTING = "Spine_Casting";
		//= Spine_Skill
		private const string NODE_SPINE_SKILL = "Spine_Skill";
		private const string CHARACTER_SPINE_SUFFIX = "_character";
		/// <summary>技能結束時要播放的關閉動畫名稱</summary>
		string closeAnimationName = "";

		/// <summary>
		/// This skill replays its one-shot attack at each time offset in CHANNELING_SKILL instead
		/// of playing it once; see LoopActionAtk.
		/// </summary>
		private const int SPECIAL_LOOP_SKILL_ID = 400703;
		/// <summary>技能表 ShootAct（如 act01 / act_end）；須在每次技能前由呼叫端帶入</summary>
		private string _shootActTag = "";

		private SkeletonGraphic spine_Casting;
		private SkeletonGraphic spine_Skill;

		private CanvasGroup canvasGroup;
		private CanvasGroup castCanvasGroup;
		private CanvasGroup skillCanvasGroup;

		private int _skillID = 0;
		private int _releaseID = 0;
		private int _characterID = 0;
		/// <summary>
		/// A value of 0 means no skin override, so the prefab's own skeleton asset stays in use.
		/// </summary>
		private int _skinID = 0;

		private string target;

		/// <summary>
		/// CastingAction, SkillAction and Shield each set exactly one of the first three flags.
		/// EndShield checks isShieldCasting before returning to the wait loop. Only LoopActionAtk
		/// sets isLoop, and Reset clears it.
		/// </summary>
		private bool isCasting;
		private bool isSkillCasting;
		private bool isShieldCasting;
		private bool isLoop;

		/// <summary>
		/// True while ShowCanvas has made a casting or attack animation visible. PlayWaitLoop and
		/// HideCanvas clear it, so GetAction reports false during the idle wait loop.
		/// </summary>
		private bool _isAction = false;

		/// <summary>
		/// 初始化（characterID 決定角色 Spine 資源，initialTarget 為初始動畫目標）
		/// </summary>
		public void Initialize(int characterID = 0, string initialTarget = null)
		{
			_characterID = characterID;

			if (!string.IsNullOrEmpty(initialTarget))
			{
				target = initialTarget;
			}

			canvasGroup = GetComponent<CanvasGroup>();

			// 搜尋 Spine_Casting / Spine_Skill 節點
			GameObject castNode = Utilities.Select(RootTransformCache, transform, NODE_SPINE_CASTING);
			if (castNode != null)
			{
				spine_Casting = castNode.GetComponent<SkeletonGraphic>();
				castCanvasGroup = castNode.GetComponent<CanvasGroup>();
			}

			GameObject skillNode = Utilities.Select(RootTransformCache, transform, NODE_SPINE_SKILL);
			if (skillNode != null)
			{
				spine_Skill = skillNode.GetComponent<SkeletonGraphic>();
				skillCanvasGroup = skillNode.GetComponent<CanvasGroup>();
			}

			// Skin ID → Character Spine 覆蓋
			ResolveSkinID();
			LoadCharacterSpineTo(spine_Casting, null);
			// The skill graphic's callback starts the wait loop only after the skin skeleton is
			// assigned, because the wait animation is looked up in the loaded data.
			LoadCharacterSpineTo(spine_Skill, (_) =>
			{
				if (!string.IsNullOrEmpty(target))
					PlayWaitLoop(target);
			});
		}

		#region 公開 API

		/// <summary>播放待機 Loop（取 target_wait01）</summary>
		public void PlayWaitLoop(string targetParam)
		{
			target = targetParam;
			// Cleared before the early returns, so even a wait request that fails marks the demo
			// as idle.
			_isAction = false;
			if (string.IsNullOrEmpty(target))
			{
				return;
			}

			if (spine_Skill == null || spine_Skill.skeletonDataAsset == null)
			{
				return;
			}

			// Example: target "1p" plays "1p_wait01" on track 0, looping until another animation
			// replaces it.
			string waitAnim = $"{target}_wait01";
			if (!HasSkillAnimation(waitAnim))
			{
				Debug.LogWarning($"[SkillDemoAction] 查無 wait 動畫: {waitAnim}");
				return;
			}

			// 公開 API 由外部呼叫，無特定動畫完成事件；播放 Loop 後保持執行直到下個指令替換
			if (canvasGroup != null)
			{
				canvasGroup.alpha = 1f;
			}

			if (skillCanvasGroup != null)
			{
				skillCanvasGroup.alpha = 1f;
			}

			spine_Skill.gameObject.SetActive(true);
			spine_Skill.enabled = true;
			spine_Skill.AnimationState.SetAnimation(0, waitAnim, true);
		}

		/// <summary>從角色表解析當前選定角色的 Skin ID</summary>
		private void ResolveSkinID()
		{
			// Cleared first so that a character with no row or no skins falls back to 0. Otherwise
			// the first listed skin is used.
			_skinID = 0;
			if (_characterID == 0)
			{
				return;
			}

			CharacterClass chara = CharacterTable.Inst.FindDataByID(_characterID);
			if (chara == null)
			{
				return;
			}

			if (chara.CHARACTERS_SKINS == null || chara.CHARACTERS_SKINS.Count == 0)
			{
				return;
			}

			_skinID = chara.CHARACTERS_SKINS[0];
		}

		/// <summary>將 Spine_Casting / Spine_Skill 的 SkeletonDataAsset 設為 Character Spine（若已解析出 Skin ID）</summary>
		private void LoadCharacterSpineTo(SkeletonGraphic spine, Action<SkeletonDataAsset> callback)
		{
			if (spine == null)
			{
				// The callback still runs with null, so Initialize's chain always completes.
				callback?.Invoke(null);
				return;
			}

			// 沒選角色賥源則用原本的 spineAsset
			if (_skinID == 0)
			{
				// Without a skin, the existing asset is only re-initialised and passed on.
				if (spine.skeletonDataAsset != null)
				{
					spine.Initialize(true);
				}

				callback?.Invoke(spine.skeletonDataAsset);
				return;
			}

			// Example: skin 1001 loads key "1001_character". If the cache returns null, the
			// current asset is kept and the callback receives null.
			string key = $"{_skinID}{CHARACTER_SPINE_SUFFIX}";
			SpineCacheData.Inst.LoadData(key, (asset) =>
			{
				if (asset != null && spine != null)
				{
					spine.skeletonDataAsset = asset;
					spine.Initialize(true);
				}

				callback?.Invoke(asset);
			}, true);
		}

		/// <summary>覆寫技能演出的 shoot_act tag（與技能表相同，如 act01、act_end）。必須在呼叫 SkillAction / Shield 之前設定。</summary>
		public void SetShootActTag(string shootActTag)
		{
			_shootActTag = shootActTag ?? "";
		}

		/// <summary>演出時判定動畫 Type（如 1p_cast_time_start 與 1p_cast_time_loop）</summary>
		public void CastingAction(int skillID, int releaseID, string target, string layer)
		{
			// Clears the skill track first, so a running attack or shield loop stops before the
			// casting graphic takes over.
			ResetSkill();
			isCasting = true;
			isSkillCasting = false;
			isShieldCasting = false;

			this.target = target;
			SetSkillID(skillID);
			SetReleaseID(releaseID);
			SetCastingDataAsset(target);

			// Example: target "2p" plays "2p_cast_time_start" once and then loops
			// "2p_cast_time_loop". Both names are looked up on the casting skeleton, not the skill
			// one.
			string animation_start = target + "_cast_time_start";
			string animation_loop = target + "_cast_time_loop";
			if (HasAnimation(animation_start))
			{
				HideSkill();
				ShowCasting();
				ShowCanvas();
				ResetCasting();
				GetSpineCasting().AnimationState.SetAnimation(0, animation_start, false).Complete += (v) =>
				{
					if (HasAnimation(animation_loop))
					{
						// ResetCasting disables the graphic and GetSpineCasting enables it again,
						// so the loop starts from a freshly initialised skeleton.
						ResetCasting();
						GetSpineCasting().AnimationState.SetAnimation(0, animation_loop, true);
					}
					else
					{
						FailAnimation(animation_loop);
					}
				};
			}
			else
			{
				FailAnimation(animation_start);
			}
		}

		private const string _shootActDefault = "act01";


		/// <summary>依技能類型與 shoot_act tag（如 act01、act_end）決定技能演出</summary>
		public void SkillAction(int skillID, int releaseID, string target)
		{
			isCasting = false;
			isSkillCasting = true;
			isShieldCasting = false;
			// Cancels a pending EndShield from an earlier shield or channelled loop, so its finish
			// animation cannot play over this skill.
			CancelInvoke("EndShield");

			this.target = target;
			string ShootAct = _shootActTag;
			SetSkillID(skillID);
			SetReleaseID(releaseID);
			SkillClass skillClass = SkillTable.Inst.FindDataByID(skillID);

			// With no table row, action_num is 0 and the type falls back to 10. That is not a
			// shield type, so the plain one-shot path runs.
			int action_num = skillClass != null ? skillClass.CHANNELING_SKILL.Count : 0;
			int skillType = skillClass != null ? skillClass.SKILL_TYPE : 10;

			// Types 22 and 23 play nothing here; Shield handles them.
			bool isShieldType = skillType == 22 || skillType == 23;
			if (!isShieldType)
			{
				bool ShootActAsLoop = !string.IsNullOrEmpty(ShootAct) && ShootAct.Contains("loop");
				if (ShootActAsLoop)
				{
					// ShootAct 含 loop：依 CHANNELING_SKILL 最後一筆 time 分段接 start/loop/finish
					if (action_num > 0)
					{
						// Element [1] of the last entry becomes the duration in ms. Example: with
						// target "1p", tag "act_loop01" and a last entry ending in 3000, the code
						// plays "1p_act_loop01_start", loops "1p_act_loop01_loop", and schedules
						// "1p_act_loop01_finish" after 3 s.
						int lastTime = skillClass != null && action_num > 0 ? skillClass.CHANNELING_SKILL[action_num - 1][1] : 0;
						ActionAtkLoop(target + "_" + ShootAct + "_start", target + "_" + ShootAct + "_loop", target + "_" + ShootAct + "_finish", lastTime);
						return;
					}
					else
					{
						// 容錯：技能表未設定 CHANNELING_SKILL 時改播 act01
						ShootAct = _shootActDefault;
						ActionAtk(target + "_" + ShootAct, true);
						return;
					}
				}

				// 特殊技能：依 CHANNELING_SKILL 各筆 time 分次播放
				if (skillID == SPECIAL_LOOP_SKILL_ID && skillClass != null)
				{
					// Element [1] of every entry becomes a cumulative millisecond offset for
					// LoopActionAtk.
					List<int> timeOffsets = new List<int>();
					foreach (var pair in skillClass.CHANNELING_SKILL)
					{
						timeOffsets.Add(pair[1]);
					}
					LoopActionAtk(target + "_" + ShootAct, timeOffsets).Forget();
				}
				else
				{
					// Plays "{target}_{ShootAct}" once and returns to the wait loop when it
					// completes.
					ActionAtk(target + "_" + ShootAct, true);
				}
			}
		}

		public void EndAction(int skillID, string animation)
		{
		}

		/// <summary>護盾</summary>
		public void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int skillID, int releaseID, bool isAudio)
		{
			isCasting = false;
			isSkillCasting = false;
			isShieldCasting = true;
			CancelInvoke("EndShield");
			string ShootAct = _shootActTag;
			SetSkillID(skillID);
			SetReleaseID(releaseID);
			// Reloads the skin skeleton onto the skill graphic before the shield animations are
			// looked up.
			SetSkeletonDataAsset(target, null);
			SkillClass skillClass = SkillTable.Inst.FindDataByID(skillID);
			int skillType = skillClass != null ? skillClass.SKILL_TYPE : 0;
			if (skillType == 22 || skillType == 23)
			{
				// A tag without "loop" cannot name a start, loop and finish set, so act_loop01 is
				// used instead.
				if (string.IsNullOrEmpty(ShootAct) || !ShootAct.Contains("loop"))
				{
					ShootAct = "act_loop01";
				}
				ActionShield(target + "_" + ShootAct + "_start", target + "_" + ShootAct + "_loop", target + "_" + ShootAct + "_finish", duration);
			}
		}

		/// <summary>取消護盾</summary>
		public void EndShield()
		{
			// closeAnimationName holds the _finish name that ActionAtkLoop or ActionShield stored.
			if (HasSkillAnimation(closeAnimationName))
			{
				ResetSkill();
				GetSpineSkill().AnimationState.SetAnimation(0, closeAnimationName, false).Complete += (v) =>
				{
					// 僅在護盾演出中才回到待機
					if (isShieldCasting)
					{
						isShieldCasting = false;
						ExitToWait();
					}
				};
			}
			else
			{
				FailAnimation(closeAnimationName);
			}
		}

		/// <summary>依據 releaseID 清除 UI</summary>
		public void DestroyByReleaseID(int releaseID, Action cb = null)
		{
			// Requests for any other release are ignored. The callback runs before the UI is torn
			// down.
			if (GetReleaseID() == releaseID)
			{
				if (cb != null)
				{
					cb.Invoke();
				}

				if (IsInvoking("EndShield"))
				{
					CancelInvoke("EndShield");
				}

				DestroyUI(releaseID);
			}
		}

		/// <summary>重置 config（關閉 Canvas 等）</summary>
		public void Clear()
		{
			ClearConfig();
		}

		/// <summary>強制關閉 Canvas</summary>
		public void Reset()
		{
			// Only the repeated special attack sets isLoop. Clearing it makes LoopActionAtk skip
			// its remaining hits, because that task is cancelled only when the object is
			// destroyed.
			if (isLoop)
			{
				HideSkill();
				HideCanvas();
				isLoop = false;
			}

			ResetConfig();

			if (IsInvoking("EndShield"))
			{
				CancelInvoke("EndShield");
			}
		}

		public void CheckUltimate()
		{
		}

		public void UltimateEnd()
		{
		}

		public void StopEndAnimation()
		{
		}

		/// <summary>動畫播放速度</summary>
		public void SetAnimtaionTimeScale(float timeScale)
		{
			SetTimeScale(timeScale);
		}

		/// <summary>取得是否演出中</summary>
		public bool GetAction()
		{
			return _isAction;
		}

		#endregion

		#region 內部方法

		private SkeletonGraphic GetSpineCasting()
		{
			// Enables the graphic on every fetch, undoing the disable done by ResetCasting and
			// HideCanvas.
			if (spine_Casting != null)
			{
				spine_Casting.enabled = true;
			}

			return spine_Casting;
		}

		private SkeletonGraphic GetSpineSkill()
		{
			if (spine_Skill != null)
			{
				spine_Skill.enabled = true;
			}

			return spine_Skill;
		}

		private void SetSkillID(int id)
		{
			_skillID = id;
		}

		private void SetReleaseID(int id)
		{
			_releaseID = id;
		}

		private int GetSkillID()
		{
			return _skillID;
		}

		private int GetReleaseID()
		{
			return _releaseID;
		}

		private void ResetCasting()
		{
			if (spine_Casting == null)
			{
				return;
			}

			if (spine_Casting.AnimationState != null)
			{
				// Clearing track 0 and re-initialising rebuilds the skeleton in its setup pose.
				// The graphic stays disabled until GetSpineCasting fetches it.
				spine_Casting.AnimationState.ClearTrack(0);
				spine_Casting.Initialize(true);
			}

			spine_Casting.enabled = false;
		}

		private void ResetSkill()
		{
			if (spine_Skill == null)
			{
				return;
			}

			if (spine_Skill.AnimationState != null)
			{
				spine_Skill.AnimationState.ClearTrack(0);
				spine_Skill.Initialize(true);
			}

			spine_Skill.enabled = false;
		}

		private void ShowCanvas()
		{
			if (canvasGroup != null)
			{
				canvasGroup.alpha = 1f;
			}

			// PlayWaitLoop and HideCanvas clear this flag.
			_isAction = true;
		}

		/// <summary>
		/// Only the root group fades here. The casting and skill sub-group alphas keep their values
		/// until HideCasting or HideSkill runs.
		/// </summary>
		private void HideCanvas()
		{
			if (spine_Casting != null)
			{
				spine_Casting.enabled = false;
			}
			if (spine_Skill != null)
			{
				spine_Skill.enabled = false;
			}
			if (canvasGroup != null)
			{
				canvasGroup.alpha = 0f;
			}
			_isAction = false;
		}

		private void ShowCasting()
		{
			if (castCanvasGroup != null)
			{
				castCanvasGroup.alpha = 1f;
			}
		}

		private void HideCasting()
		{
			if (spine_Casting != null)
			{
				spine_Casting.enabled = false;
			}

			if (castCanvasGroup != null)
			{
				castCanvasGroup.alpha = 0f;
			}
		}

		private void ShowSkill()
		{
			if (skillCanvasGroup != null)
			{
				skillCanvasGroup.alpha = 1f;
			}
		}

		private void HideSkill()
		{
			if (spine_Skill != null)
			{
				spine_Skill.enabled = false;
			}

			if (skillCanvasGroup != null)
			{
				skillCanvasGroup.alpha = 0f;
			}
		}

		/// <summary>
		/// Checks only the casting skeleton, while HasSkillAnimation checks the skill skeleton.
		/// Each mode must check the skeleton of the graphic it plays on.
		/// </summary>
		private bool HasAnimation(string animationName)
		{
			if (spine_Casting == null || spine_Casting.Skeleton == null || spine_Casting.Skeleton.Data == null)
			{
				return false;
			}

			return spine_Casting.Skeleton.Data.FindAnimation(animationName) != null;
		}

		private bool HasSkillAnimation(string animationName)
		{
			if (spine_Skill == null || spine_Skill.Skeleton == null || spine_Skill.Skeleton.Data == null)
			{
				return false;
			}

			return spine_Skill.Skeleton.Data.FindAnimation(animationName) != null;
		}

		/// <summary>
		/// Any missing animation hides the whole demo instead of leaving a frozen frame.
		/// </summary>
		private void FailAnimation(string animationName)
		{
			Debug.LogWarning($"[SkillDemoAction] 查無動畫: {animationName}");
			HideCanvas();
		}

		/// <summary>
		/// Stronger than ResetConfig: it also rebuilds both skeletons and fades both sub-groups.
		/// </summary>
		private void ClearConfig()
		{
			ResetCasting();
			ResetSkill();
			HideCanvas();
			HideCasting();
			HideSkill();
		}

		/// <summary>
		/// Only hides the root canvas and clears the tracks. Skeletons and sub-group alphas are
		/// left as they are.
		/// </summary>
		private void ResetConfig()
		{
			HideCanvas();
			if (spine_Casting != null && spine_Casting.AnimationState != null)
			{
				spine_Casting.AnimationState.ClearTrack(0);
			}
			if (spine_Skill != null && spine_Skill.AnimationState != null)
			{
				spine_Skill.AnimationState.ClearTrack(0);
			}
		}

		private void DestroyUI(int releaseID)
		{
			if (_releaseID != releaseID)
			{
				return;
			}

			HideSkill();
			if (spine_Casting != null && spine_Casting.AnimationState != null)
			{
				spine_Casting.AnimationState.ClearTrack(0);
			}
			if (spine_Skill != null && spine_Skill.AnimationState != null)
			{
				spine_Skill.AnimationState.ClearTrack(0);
			}

			HideCanvas();
		}

		private void SetTimeScale(float timescale)
		{
			if (spine_Casting != null)
			{
				spine_Casting.timeScale = timescale;
			}

			if (spine_Skill != null)
			{
				spine_Skill.timeScale = timescale;
			}
		}

		private void SetCastingDataAsset(string target)
		{
			LoadCharacterSpineTo(spine_Casting, null);
		}

		private void SetSkeletonDataAsset(string target, Action<SkeletonDataAsset> callback = null)
		{
			LoadCharacterSpineTo(spine_Skill, callback);
		}

		/// <summary>依 durations（毫秒）分四次播放攻擊動畫，最後一次播完後回到待機</summary>
		private async UniTaskVoid LoopActionAtk(string animation, List<int> durations)
		{
			isLoop = true;
			if (durations == null || durations.Count < 4)
			{
				return;
			}

			// Tied to this component's destruction, so the pending delays stop when the object is
			// destroyed.
			var ct = this.GetCancellationTokenOnDestroy();

			await UniTask.Delay(durations[0], delayTiming: PlayerLoopTiming.Update, cancellationToken: ct);
			if (isLoop)
			{
				ActionAtk(animation, false);
			}

			// Each delay is the difference between consecutive offsets. Example: offsets [500,
			// 1200, 2000, 3000] fire hits at 0.5, 1.2, 2.0 and 3.0 s, and only the fourth returns
			// to the wait loop. Fewer than four offsets play nothing, and offsets after the fourth
			// are ignored.
			await UniTask.Delay(durations[1] - durations[0], delayTiming: PlayerLoopTiming.Update, cancellationToken: ct);
			if (isLoop)
			{
				ActionAtk(animation, false);
			}

			await UniTask.Delay(durations[2] - durations[1], delayTiming: PlayerLoopTiming.Update, cancellationToken: ct);
			if (isLoop)
			{
				ActionAtk(animation, false);
			}

			await UniTask.Delay(durations[3] - durations[2], delayTiming: PlayerLoopTiming.Update, cancellationToken: ct);
			if (isLoop)
			{
				ActionAtk(animation, true);
			}
		}

		/// <summary>autoEnd 為 true 時動畫播完後回到待機</summary>
		private void ActionAtk(string animation, bool autoEnd = true)
		{
			if (HasSkillAnimation(animation))
			{
				HideCasting();
				ShowSkill();
				// Order matters here: ResetSkill disables the graphic and GetSpineSkill enables it
				// again, so the attack starts from a fresh skeleton.
				ResetSkill();
				ShowCanvas();
				GetSpineSkill().AnimationState.SetAnimation(0, animation, false).Complete += (v) =>
				{
					if (autoEnd)
					{
						ExitToWait();
					}
				};
			}
			else
			{
				FailAnimation(animation);
			}
		}

		/// <summary>技能結束後透過 Track 0，自動播放 wait01 Loop</summary>
		private void ExitToWait()
		{
			PlayWaitLoop(target);
		}

		private void ActionAtkLoop(string animation_start, string animation_loop, string animation_end, int duration)
		{
			if (HasSkillAnimation(animation_start))
			{
				// Stored so that EndShield knows which finish animation to play.
				closeAnimationName = animation_end;
				HideCasting();
				ShowSkill();
				ResetSkill();
				ShowCanvas();
				GetSpineSkill().AnimationState.SetAnimation(0, animation_start, false).Complete += (v) =>
				{
					if (HasSkillAnimation(animation_loop))
					{
						// No ResetSkill here, so the loop continues from the start animation's
						// final pose.
						GetSpineSkill().AnimationState.SetAnimation(0, animation_loop, true);
					}
					else
					{
						FailAnimation(animation_loop);
					}
				};

				if (duration > 0)
				{
					// Marks the loop so EndShield's completion returns to the wait loop. With a
					// duration of 0, nothing schedules the finish and the loop runs until
					// something replaces it.
					isShieldCasting = true;
					Invoke("EndShield", duration / 1000f);
				}
			}
			else
			{
				FailAnimation(animation_start);
			}
		}

		private void ActionShield(string animation_start, string animation_loop, string animation_end, int duration)
		{
			if (HasSkillAnimation(animation_start))
			{
				closeAnimationName = animation_end;
				HideCasting();
				ShowSkill();
				ResetSkill();
				ShowCanvas();
				GetSpineSkill().AnimationState.SetAnimation(0, animation_start, false).Complete += (v) =>
				{
					if (HasSkillAnimation(animation_loop))
					{
						GetSpineSkill().AnimationState.SetAnimation(0, animation_loop, true);
					}
					else
					{
						FailAnimation(animation_loop);
					}
				};

				// Unlike ActionAtkLoop, this always schedules the finish. For example, a duration
				// of 5000 calls EndShield after 5 s. Shield has already set isShieldCasting.
				Invoke("EndShield", duration / 1000f);
			}
			else
			{
				FailAnimation(animation_start);
			}
		}
		#endregion
	}
}
