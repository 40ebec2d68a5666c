/*
 * Turns server table pushes into CharacterSkillEvent, GameCharacterEvent and AnomalyStateEvent
 * broadcasts for the two on-screen characters. The pushes cover skill progress, release, break,
 * hit, buff and result. Each player account is mapped to the "1p" (local user) or "2p" (enemy)
 * target. Shared battle state lives in GameData.Inst dictionaries keyed by release ID: buff pushes
 * fill them, and removal lists or a result clear them. A CharacterGameIn event loads the default
 * idle prefab with retries and stores it per target, and hit handling later sends that stored
 * prefab as the hit prefab. Results are applied at once or deferred until playing skills finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Spine.Unity;
using Utility.Event;
using Utility.Singleton;
using GameCharacter;
using QUAMEDOR;

namespace Utility {
	/// <summary>
	/// Listens to three event types, subscribing in RegisterEvent and unsubscribing in
	/// UnregisterEvent; the three OnEventTrigger overloads are the entry points.
	/// </summary>
	public class CanvasCharacterSkill : BaseUIController,
		Event.IEventListener<CharacterSkillEvent>, Event.IEventListener<GameEvent>, Event.IEventListener<BaseTutorialEvent> {

		/// <summary>
		/// Every outgoing event carries one of these two target strings, or the empty string
		/// GetPlayerTarget returns for an unknown account.
		/// </summary>
		private const string Target1P = "1p";
		private const string Target2P = "2p";
		/// <summary>
		/// Only hits with this mode go through the strike manager and can get a hit prefab.
		/// </summary>
		private const string HitModeDamage = "Damage";
		// 開場預設待機人物的服飾 prefab 名稱
		private const string PrefabDefaultCustomization = "Customization_default.prefab";

		// 開場預設待機載入：載入失敗最多重試 N 次（間隔 0.5 秒），仍失敗則降級進場（不顯示預設待機）
		private const int DefaultIdleLoadRetry = 2;
		private const float DefaultIdleRetryDelaySec = 0.5f;

		/// <summary>
		/// Escape and Invincible hits skip the hit visual; ShieldOn and ShieldOff always count as a
		/// shielded hit.
		/// </summary>
		private const int HitStatusEscape = 5;
		private const int HitStatusShieldOn = 6;
		private const int HitStatusShieldOff = 7;
		private const int HitStatusInvincible = 8;

		/// <summary>
		/// Upper bound, in milliseconds, that a deferred result waits for playing skills before it
		/// is settled.
		/// </summary>
		public const int ResultWaitSkillMaxMs = 2000;

		private StrikeMGR _strikeMGR;
		/// <summary>
		/// Added at runtime in InitializeUI, so it is null before that; TryPlayBuffSound checks for
		/// null.
		/// </summary>
		private AudioSource _buffAudio;

		protected override void InitializeUI() {
			base.InitializeUI();
			_strikeMGR = new StrikeMGR();

			_buffAudio = this.gameObject.AddComponent<AudioSource>();
			_buffAudio.playOnAwake = false;
			_buffAudio.loop = false;
		}

		protected override void RegisterEvent() {
			base.RegisterEvent();
			EventMGR.Subscribe<GameEvent>(this);
			EventMGR.Subscribe<CharacterSkillEvent>(this);
			EventMGR.Subscribe<BaseTutorialEvent>(this);
		}

		protected override void UnregisterEvent() {
			base.UnregisterEvent();
			EventMGR.UnSubscribe<GameEvent>(this);
			EventMGR.UnSubscribe<CharacterSkillEvent>(this);
			EventMGR.UnSubscribe<BaseTutorialEvent>(this);
		}

		public void OnEventTrigger(BaseTutorialEvent events) {
			// Closing this tutorial step clears all skill visuals by re-broadcasting ClearAll.
			if (events.Type == BaseTutorialType.BattleTutorialSkillProgresClose) {
				CharacterSkillEvent.Trigger(CharacterSkillEventType.ClearAll);
			}
		}

		public void OnEventTrigger(CharacterSkillEvent events) {
			switch (events.Type) {
				case CharacterSkillEventType.CharacterGameIn: {
					if (events.Target == Target1P) {
						StartCoroutine(LoadPrefab1p());
					}
					else {
						StartCoroutine(LoadPrefab2p());
					}
					break;
				}
			}
		}

		public void OnEventTrigger(GameEvent events) {
			switch (events.Type) {
				case GameEventType.TableSkillProgres:
					HandleSkillProgres(events.TableSkillProgres);
					break;
				case GameEventType.TableSkillRelease:
					HandleSkillRelease(events.TableSkillRelease);
					break;
				case GameEventType.TableBuff:
					HandleBuff(events.TableBuff);
					break;
				case GameEventType.UserReset:
					// A reset re-applies the buff snapshot without sound, but release IDs still
					// get marked as played, so those buffs stay silent on later pushes too.
					if (events.UserResetInfo?.TableBuff != null)
						HandleBuff(events.UserResetInfo.TableBuff, playBuffSound: false);
					break;
				case GameEventType.TableHit:
					HandleHit(events.TableHit);
					break;
				case GameEventType.TableResult:
					HandleResult(events.TableResult);
					break;
				case GameEventType.TableSkillBreak:
					HandleSkillBreak(events.TableSkillBreak);
					break;
			}
		}

		/// <summary>
		/// Only the current user's and enemy's accounts map to a target; most handlers still pass
		/// the empty result on in their events.
		/// </summary>
		private String GetPlayerTarget(String account) {
			if (account == GameData.Inst.UserPlayerData.Account) {
				return Target1P;
			}
			if (account == GameData.Inst.EnemyPlayerData.Account) {
				return Target2P;
			}

			return "";
		}

		private IEnumerator LoadPrefab1p() {
			yield return LoadDefaultIdle(Target1P, prefab => {
				// The prefab can be null after all retries fail; it is stored anyway and InitIdle
				// is broadcast with null.
				GameData.Inst.DefaultIdle_1p = prefab;
				CharacterSkillEvent.Trigger(CharacterSkillEventType.InitIdle, target: Target1P, prefabIdle: GameData.Inst.DefaultIdle_1p);
			});
		}

		private IEnumerator LoadPrefab2p() {
			yield return LoadDefaultIdle(Target2P, prefab => {
				GameData.Inst.DefaultIdle_2p = prefab;
				CharacterSkillEvent.Trigger(CharacterSkillEventType.InitIdle, target: Target2P, prefabIdle: GameData.Inst.DefaultIdle_2p);
			});
		}

		/// <summary>
		/// 開場預設待機人物的服飾：載入失敗會間隔重試，最多重試 DefaultIdleLoadRetry 次；
		/// 仍失敗則記錄錯誤並降級進場（回 null，不顯示預設待機人物）。
		/// </summary>
		private IEnumerator LoadDefaultIdle(string target, Action<GameObject> onCompleted) {
			GameObject prefab = null;
			// With DefaultIdleLoadRetry = 2 this makes at most 3 attempts, stopping at the first
			// non-null prefab; delays come only before attempts 2 and 3, so the worst case adds
			// about 1 second of wait.
			for (int attempt = 0; attempt <= DefaultIdleLoadRetry && prefab == null; attempt++) {
				if (attempt > 0) {
					Debug.LogWarning($"[CanvasCharacterSkill] {target} 預設待機 {PrefabDefaultCustomization} 載入失敗，第 {attempt} 次重試");
					// Realtime wait, so the retry spacing is unaffected by Time.timeScale.
					yield return new WaitForSecondsRealtime(DefaultIdleRetryDelaySec);
				}
				bool done = false;
				CharacterSkillPrefabKey.LoadPrefab(PrefabDefaultCustomization, loaded => {
					prefab = loaded;
					done = true;
				});
				// Polls once per frame until the load callback sets done.
				while (!done) {
					yield return null;
				}
			}
			if (prefab == null) {
				Debug.LogError($"[CanvasCharacterSkill] {target} 預設待機重試 {DefaultIdleLoadRetry} 次仍失敗，降級進場（不顯示待機人物）");
			}
			// The callback runs once per load, with null after total failure.
			onCompleted(prefab);
		}

		private void HandleSkillProgres(TableSkillProgres tsp) {
			for (int i = 0; i < tsp.Players.Count; i++) {
				int skillID = tsp.Players[i].SkillProgres.SkillID;
				int releaseID = tsp.Players[i].SkillProgres.ReleaseID;
				String target = GetPlayerTarget(tsp.Players[i].Account);

				CharacterSkillEvent.Trigger(CharacterSkillEventType.ProgresStart, skillID: skillID, releaseID: releaseID, target: target);
			}
		}

		private void HandleSkillRelease(TableSkillRelease tsr) {
			for (int i = 0; i < tsr.Players.Count; i++) {
				String target = GetPlayerTarget(tsr.Players[i].Account);

				// A "Fail" release uses RemoveReleaseID and ignores SkillRelease; CastingOff goes
				// out before RemoveSkill.
				if(tsr.Players[i].State == "Fail") {
					// 技能釋放失敗時，移除施法演出
					int removeReleaseId = tsr.Players[i].RemoveReleaseID;
					CharacterSkillEvent.Trigger(CharacterSkillEventType.CastingOff, target: target);
					CharacterSkillEvent.Trigger(CharacterSkillEventType.RemoveSkill, removeReleaseID: removeReleaseId, target: target);
				}
				else {
					int skillID = tsr.Players[i].SkillRelease.SkillID;
					int skillReleaseId = tsr.Players[i].SkillRelease.ReleaseID;

					SkillClass skillClass = SkillTable.Inst.FindDataByID(skillID);
					if (skillClass == null) {
						// 技能表找不到對應 SkillClass，略過施法演出
						Debug.LogWarning($"[CanvasCharacterSkill] 查無技能 SkillID={skillID}，略過釋放演出");
						// Unknown skill: this player gets no state change and no CastingSkill, and
						// the loop moves on to the other players.
						continue;
					}

					// The character state is added before the CastingSkill broadcast.
					UpdateCharacterState(target, skillClass);

					int shieldDuration = GetShieldDuration(tsr.Players[i].SkillRelease, skillClass);
					CharacterSkillEvent.Trigger(CharacterSkillEventType.CastingSkill, skillID: skillID, releaseID: skillReleaseId, target: target, duration: shieldDuration);
				}
			}
		}

		/// <summary>
		/// Returns 0 for skill types other than 22 and 23. Otherwise the duration runs from the
		/// first hit's first value to the last hit's third value; for example,
		/// [[1000,…],[…,…,4500]] gives 3500 ms. If the args are missing, too short or give a span
		/// of 0 or less, it falls back to the second value of the last CHANNELING_SKILL entry, or 0
		/// when that list is empty.
		/// </summary>
		private int GetShieldDuration(SkillRelease skillRelease, SkillClass skillClass) {
			if (skillClass.SKILL_TYPE != 22 && skillClass.SKILL_TYPE != 23) {
				return 0;
			}

			// 以首末 Hit 間距計算護盾時長
			List<List<long>> hitTimeArgs = skillRelease.HitTimeArgs;
			if (hitTimeArgs != null && hitTimeArgs.Count > 0
				&& hitTimeArgs[0].Count > 0
				&& hitTimeArgs[hitTimeArgs.Count - 1].Count > 2) {
				long shieldDurationMs = hitTimeArgs[hitTimeArgs.Count - 1][2] - hitTimeArgs[0][0];
				if (shieldDurationMs > 0) {
					return (int)shieldDurationMs;
				}
			}

			int lastIndex = skillClass.CHANNELING_SKILL.Count - 1;
			return lastIndex >= 0 ? skillClass.CHANNELING_SKILL[lastIndex][1] : 0;
		}

		private void UpdateCharacterState(String target, SkillClass skillClass) {
			// Types 22 and 23 add Shield and others add Casting; an empty target updates neither
			// status.
			CharacterState state = (skillClass.SKILL_TYPE == 22 || skillClass.SKILL_TYPE == 23) ? CharacterState.Shield : CharacterState.Casting;

			if (target == Target1P) {
				CharacterUserStatus.Inst.AddState(state);
			} else if (target == Target2P) {
				CharacterEnemyStatus.Inst.AddState(state);
			}
		}

		private void ProcessEffectLayerBuff(int buffID, int releaseID, BuffClass buffData, string target) {
			// Stores the buff's attribute list per release ID, replacing any earlier entry.
			if (!GameData.Inst.DicEffectLayerData.ContainsKey(releaseID)) {
				GameData.Inst.DicEffectLayerData.Add(releaseID, buffData.BUFF_ATTRIBUTES);
			} else {
				GameData.Inst.DicEffectLayerData[releaseID] = buffData.BUFF_ATTRIBUTES;
			}
		}

		private void ProcessStackedBuff(int buffID, int releaseID, BuffClass buffData, string target, int buffStack) {
			// StackBuff is sent only when the buff ID is already registered in BuffStack;
			// otherwise the stack count is dropped.
			if (GameData.Inst.BuffStack.ContainsKey(buffID)) {
				CharacterSkillEvent.Trigger(CharacterSkillEventType.StackBuff, releaseID: releaseID, target: target, buffClass: buffData, buffStack: buffStack);
			}
		}

		/// <summary>
		/// With isCount set, a push whose count already equals the max does nothing. The entry is
		/// created on the first push and later only raised, so an equal or lower count changes
		/// nothing. Reflect fires only on create or raise and when BuffInfo holds a non-null Spine
		/// asset. Example: CurCount 1, then a push of 2 raises it and fires Reflect; a second push
		/// of 2 does nothing.
		/// </summary>
		private void ProcessCounterAttackBuff(int buffID, int releaseID, String target, int curCount, int maxCount, bool isCount = true) {
			if (isCount) {
				if (curCount == maxCount) {
					return;
				}
			}

			bool updated = false;
			if (!GameData.Inst.CounterAttack.ContainsKey(releaseID)) {
				CounterAttackInfo counterAttack = new CounterAttackInfo() {
					ReleaseID = releaseID,
					CurCount = curCount,
					MaxCount = maxCount
				};
				GameData.Inst.CounterAttack.Add(releaseID, counterAttack);
				updated = true;
			} else if (GameData.Inst.CounterAttack[releaseID].CurCount < curCount) {
				GameData.Inst.CounterAttack[releaseID].CurCount = curCount;
				updated = true;
			}

			if (updated && GameData.Inst.BuffInfo.ContainsKey(buffID)) {
				SkeletonDataAsset spineData = GameData.Inst.BuffInfo[buffID].SkeletonDataAsset;
				if (spineData != null) {
					GameCharacterEvent.Trigger(GameCharacterEventType.Reflect, false, target: target, dataAsset: spineData);
				}
			}
		}

		private void ProcessBlockOrbBuff(int buffID, int releaseID, BuffClass buffData, String target, long endTime) {
			// Block timers are tracked only for the local player; enemy pushes are ignored here.
			if (target != Target1P) return;

			if (!GameData.Inst.AnomalyTimer.ContainsKey(releaseID)) {
				string buffType = GameData.Inst.GetBuffType(buffData.BUFF_ATTRIBUTES);
				AnomalyStateTimeInfo anomalyInfo = new AnomalyStateTimeInfo() {
					EffectName = buffType,
					BuffID = buffID,
					EndTime = endTime
				};
				GameData.Inst.AnomalyTimer.Add(releaseID, anomalyInfo);
			} else {
				// For a known release ID only the end time is refreshed; the effect name and buff
				// ID keep their first values.
				GameData.Inst.AnomalyTimer[releaseID].EndTime = endTime;
			}
		}

		private void ProcessBuffAttributes(BuffClass buffData, String target, int releaseID, int buffID, long endTime, int curCount, int maxCount) {
			// Attributes are dispatched one by one, so a buff with several unmatched attributes
			// sends UpdateBuff once per attribute with the same payload. The first two cases
			// differ only in isCount.
			foreach (string attribute in buffData.BUFF_ATTRIBUTES) {
				switch (attribute) {
					case "被反傷":
						ProcessCounterAttackBuff(buffID, releaseID, target, curCount, maxCount, true);
						break;
					case "回擊":
						ProcessCounterAttackBuff(buffID, releaseID, target, curCount, maxCount, false);
						break;
					case "無法轉珠":
						ProcessBlockOrbBuff(buffID, releaseID, buffData, target, endTime);
						break;
					default:
						CharacterSkillEvent.Trigger(CharacterSkillEventType.UpdateBuff, releaseID: releaseID, target: target, buffClass: buffData);
						break;
				}
			}
		}

		private void HandleBuff(TableBuff buff, bool playBuffSound = true) {
			if (buff?.Players == null) return;

			for (int i = 0; i < buff.Players.Count; i++) {
				String target = GetPlayerTarget(buff.Players[i].Account);
				// haveSelf starts true for the local player, so UpdateAnomalyState runs for every
				// 1p entry even with nothing added or removed; the helpers take it by ref.
				bool haveSelf = target == Target1P;

				// Additions run before removals, so a release ID that is both added and removed in
				// one push ends up removed.
				ProcessBuffInfo(buff.Players[i], target, ref haveSelf, playBuffSound);
				ProcessRemoveBuffs(buff.Players[i], target, ref haveSelf);

				if (haveSelf) {
					UpdateAnomalyState();
				}
			}
		}

		private void ProcessBuffInfo(Player player, String target, ref bool haveSelf, bool playBuffSound) {
			for (int j = 0; j < player.BuffInfo.Count; j++) {
				int releaseID = player.BuffInfo[j].BuffReleaseID;
				int buffID = player.BuffInfo[j].BuffID;
				// The end time is the last TotalTimeArgs entry; an empty list would throw here.
				long endTime = player.BuffInfo[j].TotalTimeArgs[player.BuffInfo[j].TotalTimeArgs.Count - 1];

				if (target == Target1P) {
					haveSelf = true;
				}

				// Entries with buff ID -1, or IDs missing from BuffTable, are skipped entirely and
				// get no sound.
				if (buffID != -1) {
					BuffClass buffClass = BuffTable.Inst.FindDataByID(buffID);
					if (buffClass != null) {
						TryPlayBuffSound(buffID, releaseID, playBuffSound);

						// A buff with this attribute takes only the stack path; none of its other
						// attributes are dispatched.
						if (buffClass.BUFF_ATTRIBUTES.Contains("天賦疊層")) {
							int buffStack = player.BuffInfo[j].ActivationCount;
							ProcessStackedBuff(buffID, releaseID, buffClass, target, buffStack);
						} else {
							int curCount = player.BuffInfo[j].CurCount;
							int maxCount = player.BuffInfo[j].MaxCount;
							ProcessBuffAttributes(buffClass, target, releaseID, buffID, endTime, curCount, maxCount);
						}
					}
				}
			}
		}

		private void ProcessRemoveBuffs(Player player, String target, ref bool haveSelf) {
			for (int j = 0; j < player.RemoveBuffReleaseIDs.Count; j++) {
				int removeReleaseID = player.RemoveBuffReleaseIDs[j];
				if (target == Target1P) {
					haveSelf = true;
				}
				CharacterSkillEvent.Trigger(CharacterSkillEventType.RemoveBuff, releaseID: removeReleaseID, target: target);

				// Forgets the played-sound marker so a reused release ID can play its sound again.
				GameData.Inst.BuffSoundPlayedReleaseIDs.Remove(removeReleaseID);

				if (GameData.Inst.AnomalyTimer.ContainsKey(removeReleaseID)) {
					GameData.Inst.AnomalyTimer.Remove(removeReleaseID);
				}
				if (GameData.Inst.DicEffectLayerData.ContainsKey(removeReleaseID)) {
					GameData.Inst.DicEffectLayerData.Remove(removeReleaseID);
				}
				if (GameData.Inst.CounterAttack.ContainsKey(removeReleaseID)) {
					GameData.Inst.CounterAttack.Remove(removeReleaseID);
				}
			}
		}

		/// <summary>
		/// Buff 觸發音效：播放該 Buff 對應的音檔。
		/// 同一 BUFF_RELEASE_ID 只播放一次（首次收到該 BuffInfo 才播），後續 TableBuff push 略過。
		/// </summary>
		private void TryPlayBuffSound(int buffID, int releaseID, bool playBuffSound) {
			// Buffs without a clip are never marked as played.
			if (!GameData.Inst.BuffSound.TryGetValue(buffID, out AudioClip clip) || clip == null) {
				return;
			}

			// The release ID is marked before the playBuffSound and audio-source checks, so a
			// silent pass still uses up the one-time play.
			if (!GameData.Inst.BuffSoundPlayedReleaseIDs.Add(releaseID)) {
				return;
			}

			if (!playBuffSound || _buffAudio == null) {
				return;
			}

			// Mute and volume are read from the local config on every play.
			var localConfigInfo = LocalConfig.Inst.GetData();
			_buffAudio.mute = !localConfigInfo.GameEffect;
			_buffAudio.volume = localConfigInfo.GameEffectVolume;
			_buffAudio.PlayOneShot(clip);
		}

		private void UpdateAnomalyState() {
			// Set stays active while any timer remains, whichever release ID it belongs to; Reset
			// fires only when the dictionary is empty.
			if (GameData.Inst.AnomalyTimer.Count > 0) {
				AnomalyStateEvent.Trigger(AnomalyStateEventType.SetAnomalyState);
			} else {
				AnomalyStateEvent.Trigger(AnomalyStateEventType.ResetAnomalyState);
			}
		}

		private void HandleHit(TableHit th) {
			for (int i = 0; i < th.Players.Count; i++) {
				int skillID = th.Players[i].SkillHit.SkillID;
				int buffID = th.Players[i].SkillHit.BuffID;
				String target = GetPlayerTarget(th.Players[i].Account);

				if (th.Players[i].HitMode == HitModeDamage) {
					// Shield handling needs a real skill ID; Strike runs for every damage hit,
					// including buff-caused ones with skill ID -1.
					if (skillID != -1) {
						_strikeMGR.Shield(skillID, target, th.Players[i].SkillHit.HitResult);
					}
					_strikeMGR.Strike(th.Players[i].HitStatus, target, skillID, buffID);
				}

				// Escape and Invincible get no SkillHit. Non-damage modes reach this point, but
				// GetHitPrefab returns null for them, so they send nothing.
				if (!(th.Players[i].HitStatus == HitStatusEscape || th.Players[i].HitStatus == HitStatusInvincible)) {
					bool haveShield = CheckHitShield(th.Players[i]);
					GameObject Prefab = GetHitPrefab(target, th.Players[i].HitMode);

					if (Prefab != null) {
						CharacterSkillEvent.Trigger(CharacterSkillEventType.SkillHit, skillID: skillID, target: target, prefabHit: Prefab, hitShield: haveShield);
					}
				}
			}
		}

		private bool CheckHitShield(Player player) {
			if (player.HitStatus == HitStatusShieldOn || player.HitStatus == HitStatusShieldOff) {
				return true;
			}

			foreach (HitResult result in player.SkillHit.HitResult) {
				// A hit counts as shielded if any result had a positive temporary shield that
				// changed.
				if (result.BeforeTmpShield > 0 && result.BeforeTmpShield != result.AffterTmpShield) {
					return true;
				}
			}

			return false;
		}

		private GameObject GetHitPrefab(String target, String hitMode) {
			if (hitMode != HitModeDamage) {
				return null;
			}

			if (target == Target1P) {
				// The hit prefab is the stored idle prefab; it is null if loading failed or has
				// not finished, and then no SkillHit is sent.
				return GameData.Inst.DefaultIdle_1p;
			} else if (target == Target2P) {
				return GameData.Inst.DefaultIdle_2p;
			}

			return null;
		}

		private void HandleResult(TableResult tr) {
			// Replaces the timer dictionary with a new one; other per-release dictionaries are
			// left as they are.
			GameData.Inst.AnomalyTimer = new Dictionary<int, AnomalyStateTimeInfo>();
			// Poses are recorded before any branching, so every result path has them.
			RecordVictoryPoses(tr);

			// An HP-zero end settles at once with ResultClearAll, even while skills are still
			// playing.
			if (TableResultComment.IsHpZeroEnd(tr)) {
				ApplyResult(tr, CharacterSkillEventType.ResultClearAll);
				return;
			}

			// 仍有施法中的技能時不立刻結算，等技能演出結束後再結算
			if (CustomizationSkillBase.HasPlayingSkill()) {
				HandleResultAfterSkillAsync(tr).Forget();
				return;
			}

			ApplyResult(tr, CharacterSkillEventType.ClearAll);
		}

		/// <summary>
		/// 施法中收到 TableResult：先等技能演出結束（最多 ResultWaitSkillMaxMs），
		/// 期間若被取消、對戰已重置或已進入下一場則不結算，否則 ApplyResult(ClearAll)。
		/// </summary>
		private async Cysharp.Threading.Tasks.UniTaskVoid HandleResultAfterSkillAsync(
			QUAMEDOR.TableResult tr
		) {
			// Captures the reset counter so a reset during the wait can be detected.
			int resetVersion = RecordEvent.ResetVersion;
			bool canceled = await CustomizationSkillBase.WaitPlayingSkillsAsync(
				ResultWaitSkillMaxMs,
				this.GetCancellationTokenOnDestroy()
			);

			// The deferred result is dropped if the wait reports cancellation (the token is tied
			// to this component's destruction) or the reset version changed.
			if (canceled || resetVersion != RecordEvent.ResetVersion) {
				return;
			}

			// 已進入下一場則交給換場流程
			if (GameData.Inst.TableInitInfo != null) {
				return;
			}

			ApplyResult(tr, CharacterSkillEventType.ClearAll);
		}

		/// <summary>套用勝負結算：ClearAll 清單位 + 依玩家結果觸發勝利 / 失敗 / 平手動畫</summary>
		private void ApplyResult(QUAMEDOR.TableResult tr, CharacterSkillEventType clearType) {
			// The clear event is sent before any Win, Lose or Tie, so result animations start on a
			// cleared stage.
			CharacterSkillEvent.Trigger(clearType);

			foreach (Player player in tr.Players) {
				String target = GetPlayerTarget(player.Account);
				// Result types other than Lose, Win and Tie fall back to Lose.
				CharacterSkillEventType resultType = player.ResultType switch {
					ResultType.Lose => CharacterSkillEventType.Lose,
					ResultType.Win => CharacterSkillEventType.Win,
					ResultType.Tie => CharacterSkillEventType.Tie,
					_ => CharacterSkillEventType.Lose
				};

				CharacterSkillEvent.Trigger(resultType, target: target);
			}
		}

		/// <summary>
		/// 每場結算重設並記錄雙方（依 target）的勝利姿勢 ID，
		/// 由 SeasonCosmeticPlaceholder 依玩家的 VictoryPoseID 與帳號解析。
		/// </summary>
		private void RecordVictoryPoses(QUAMEDOR.TableResult tr) {
			Dictionary<string, int> victoryPoses = GameData.Inst.VictoryPoseByTarget;
			// Cleared before the null check, so a result without players leaves no poses from the
			// previous match.
			victoryPoses.Clear();

			if (tr?.Players == null) return;

			foreach (Player player in tr.Players) {
				if (player == null) continue;

				string target = GetPlayerTarget(player.Account);
				// Unknown accounts are skipped here, unlike in the other handlers.
				if (string.IsNullOrEmpty(target)) continue;

				victoryPoses[target] = SeasonCosmeticPlaceholder.ResolveVictoryPoseID(player.VictoryPoseID, player.Account);
			}
		}

		private void HandleSkillBreak(TableSkillBreak tsb) {
			foreach (Player player in tsb.Players) {
				String target = GetPlayerTarget(player.Account);
				int removeId = player.RemoveReleaseID;

				// Same CastingOff-then-RemoveSkill order as a failed release, with the break type
				// added.
				CharacterSkillEvent.Trigger(CharacterSkillEventType.CastingOff, target: target);
				CharacterSkillEvent.Trigger(CharacterSkillEventType.RemoveSkill, removeReleaseID: removeId, target: target, breakType: player.BreakType);
			}
		}
	}
}
