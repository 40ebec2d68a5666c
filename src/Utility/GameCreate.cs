/*
 * Loads battle UI prefabs through Addressables under five parent layers, registers their
 * components with GameNormalServiceLocator, and keeps per-prefab state so repeated requests share
 * one instance. Each public Clone method passes a flag key, an address key and a parent to one of
 * two internal loaders. A loader sets the flag, opens a callback list, and starts the async
 * instantiate. On completion it registers the services, records the instance with its unregister
 * action, and runs every queued callback. ReleaseAllAndReset unregisters and releases each
 * recorded instance, clears all state and bumps a generation counter, so loads that finish
 * afterwards are released without touching the new state.
 */
using System;
using System.Collections.Generic;
using GameCharacter;
using GameNormal;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utility.Singleton;

namespace Utility
{
	public class GameCreate : Singleton<GameCreate>
	{
		// ========== Transform 層級引用 ==========
		public Transform BackgroundLayer;
		/// <summary>
		/// Each Clone method below picks one of these public layer fields as the parent of its
		/// instance; the grouping runs Background, Top, Center, Bottom, then Public for the rest.
		/// </summary>
		public Transform TopLayer;
		public Transform CenterLayer;
		public Transform BottomLayer;
		public Transform PublicLayer;

		// ========== 狀態管理 ==========
		private readonly Dictionary<string, bool> _creationFlags = new Dictionary<string, bool>();
		/// <summary>
		/// Holds only loads that succeeded, keyed by flag key. The Action is what
		/// ReleaseAllAndReset calls to remove the registered services before it releases the
		/// GameObject.
		/// </summary>
		private readonly Dictionary<string, (GameObject instance, Action unregisterAction)> _clonedInstances = new Dictionary<string, (GameObject instance, Action unregisterAction)>();
		// 並行去重：flagKey → 該組裝請求期間累積的所有 callback（含第一個請求者自己的）。
		// 載入中再次進入只登記 callback，
		// 不再啟動第二份非同步實例（避免殘留實例疊在畫面上）。
		private readonly Dictionary<string, List<Action>> _pendingCallbacks = new Dictionary<string, List<Action>>();
		// 戰鬥場景生命週期代號：每次 ReleaseAllAndReset 遞增，讓「釋放前已發出但完成在釋放後」
		// 的組裝實例能被丟棄（否則孤兒實例會留在舊場景、回到戰鬥後再 clone
		// 造成殘留／重複）。
		private int _generation;

		// 完整性 flag
		public bool IsCreateFinish { get; set; }

		// 讀取 flag 的快捷屬性（供外部調用）
		public bool IsCreateGameBackground => GetCreationFlag("IsCreateGameBackground");
		/// <summary>
		/// Like the property above, each of these reads a flag that is set when a load starts, not
		/// when it finishes. True means the load is either in flight or done. The flag goes back to
		/// false only after a failed load or ReleaseAllAndReset.
		/// </summary>
		public bool IsCreatePlayerFloatingWord => GetCreationFlag("IsCreatePlayerFloatingWord");
		public bool IsCreatePlayerBuffStatus => GetCreationFlag("IsCreatePlayerBuffStatus");
		public bool IsCreatePlayerCardPool => GetCreationFlag("IsCreatePlayerCardPool");
		public bool IsCreateUserCardPool => GetCreationFlag("IsCreateUserCardPool");
		public bool IsCreateFightTip => GetCreationFlag("IsCreateFightTip");
		public bool IsCreateCombo => GetCreationFlag("IsCreateCombo");
		public bool IsCreateAnomalyState => GetCreationFlag("IsCreateAnomalyState");
		public bool IsCreateLayerEffect => GetCreationFlag("IsCreateLayerEffect");
		public bool IsCreateWeapon => GetCreationFlag("IsCreateWeapon");
		public bool IsCreateCharacterSkill => GetCreationFlag("IsCreateCharacterSkill");
		public bool IsCreateUserFloatingWord => GetCreationFlag("IsCreateUserFloatingWord");
		public bool IsCreateUserBuffStatus => GetCreationFlag("IsCreateUserBuffStatus");
		public bool IsCreateGameBackgroundMiddle => GetCreationFlag("IsCreateGameBackgroundMiddle");
		public bool IsCreateGameBackgroundTop => GetCreationFlag("IsCreateGameBackgroundTop");
		public bool IsCreateSkillTip => GetCreationFlag("IsCreateSkillTip");
		public bool IsCreateGameRuleTip => GetCreationFlag("IsCreateGameRuleTip");
		public bool IsCreateTime => GetCreationFlag("IsCreateTime");
		public bool IsCreateTable => GetCreationFlag("IsCreateTable");
		public bool IsCreateDefeat => GetCreationFlag("IsCreateDefeat");
		public bool IsCreateTie => GetCreationFlag("IsCreateTie");
		public bool IsCreateVictory => GetCreationFlag("IsCreateVictory");
		public bool IsCreateMainVictory => GetCreationFlag("IsCreateMainVictory");
		public bool IsCreateMainDefeat => GetCreationFlag("IsCreateMainDefeat");
		public bool IsCreateSocietiesVictory => GetCreationFlag("IsCreateSocietiesVictory");
		public bool IsCreateSocietiesDefeat => GetCreationFlag("IsCreateSocietiesDefeat");
		public bool IsCreateResultData => GetCreationFlag("IsCreateResultData");
		public bool IsCreateQualifyingResultData => GetCreationFlag("IsCreateQualifyingResultData");
		public bool IsCreateQualifyingDefeat => GetCreationFlag("IsCreateQualifyingDefeat");
		public bool IsCreateQualifyingTie => GetCreationFlag("IsCreateQualifyingTie");
		public bool IsCreateQualifyingVictory => GetCreationFlag("IsCreateQualifyingVictory");
		public bool IsCreateClubRaceGroupResultData => GetCreationFlag("IsCreateClubRaceGroupResultData");
		public bool IsCreateClubRaceGroupDefeat => GetCreationFlag("IsCreateClubRaceGroupDefeat");
		public bool IsCreateClubRaceGroupTie => GetCreationFlag("IsCreateClubRaceGroupTie");
		public bool IsCreateClubRaceGroupVictory => GetCreationFlag("IsCreateClubRaceGroupVictory");
		public bool IsCreateFriendPKVictory => GetCreationFlag("IsCreateFriendPKVictory");
		public bool IsCreateFriendPKDefeat => GetCreationFlag("IsCreateFriendPKDefeat");
		public bool IsCreateFriendPKTie => GetCreationFlag("IsCreateFriendPKTie");
		public bool IsCreateFriendPKQualifyingVictory => GetCreationFlag("IsCreateFriendPKQualifyingVictory");
		public bool IsCreateFriendPKQualifyingDefeat => GetCreationFlag("IsCreateFriendPKQualifyingDefeat");
		public bool IsCreateFriendPKQualifyingTie => GetCreationFlag("IsCreateFriendPKQualifyingTie");
		public bool IsCreateStartFight => GetCreationFlag("IsCreateStartFight");
		public bool IsCreateGameSetting => GetCreationFlag("IsCreateGameSetting");
		public bool IsCreateRoundRecordSetting => GetCreationFlag("IsCreateRoundRecordSetting");
		public bool IsCreateHit => GetCreationFlag("IsCreateHit");
		public bool IsCreateSkillTest => GetCreationFlag("IsCreateSkillTest");
		public bool IsCreateRankLevel => GetCreationFlag("IsCreateRankLevel");
		public bool IsCreateAutoFight => GetCreationFlag("IsCreateAutoFight");
		public bool IsCreateTutorialStep0 => GetCreationFlag("IsCreateTutorialStep0");
		public bool IsCreateTutorialStep2 => GetCreationFlag("IsCreateTutorialStep2");
		public bool IsCreateNickNameStep => GetCreationFlag("IsCreateNickNameStep");
		public bool IsCreateEmoji => GetCreationFlag("IsCreateEmoji");

		// ========== Flag 內部操作 ==========
		private bool GetCreationFlag(string key)
		{
			// A key that was never set reads as false, so every IsCreate property starts false
			// after construction or a reset.
			return _creationFlags.ContainsKey(key) && _creationFlags[key];
		}

		private void SetCreationFlag(string key, bool value)
		{
			// The indexer adds or overwrites, so setting the same key twice never throws.
			_creationFlags[key] = value;
		}

		// ========== 泛型內部方法（統一 Addressables 載入 + 註冊 + flag） ==========
		private void CloneUIInternal<T>(string flagKey,
			string addressKey,
			Transform parent,
			Action cb,
			bool checkFlag = true) where T : MonoBehaviour, IGameService
		{
			// Flag 已設（此 session 內）：直接執行或登記 callback
			if (checkFlag && GetCreationFlag(flagKey))
			{
				// The flag alone can't tell in-flight from done; InvokeOrEnqueue checks for a
				// pending list to decide whether cb runs now or waits for completion.
				InvokeOrEnqueue(flagKey, cb);
				return;
			}

			// The flag is set before the async call. Any request made while loading then takes the
			// branch above and queues instead of starting a second instance.
			SetCreationFlag(flagKey, true);
			// The list is kept in a local so completion settles exactly this request's callbacks,
			// even after the dictionary entry is removed or replaced.
			var queue = BeginPending(flagKey, cb);

			// Example: a load starts with _generation 3, and a reset raises it to 4 before
			// completion. The handler compares 3 with 4 and takes the discard path.
			var gen = _generation;
			// trackHandle true lets the later Addressables.ReleaseInstance(GameObject) calls find
			// the handle from the instance alone.
			var handle = Addressables.InstantiateAsync(
				key: addressKey,
				parent: parent,
				instantiateInWorldSpace: false,
				trackHandle: true);

			handle.Completed += (op) =>
			{
				// 期間發生過 ReleaseAllAndReset（戰鬥場景切換／重置）：此實例屬舊場景，
				// 直接釋放，不註冊、不建 flag、不呼叫 callback。
				if (gen != _generation)
				{
					// Only a successful, non-null result has anything to release. The stale
					// handler leaves _pendingCallbacks alone because a load from the new
					// generation may now own the same key, and the old queue's callbacks are never
					// run.
					if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
						Addressables.ReleaseInstance(op.Result);
					return;
				}

				// The list is removed before callbacks run, so a callback that calls the same
				// Clone again finds no pending list. It runs at once after success, or starts a
				// fresh load after failure because the flag was cleared.
				_pendingCallbacks.Remove(flagKey);

				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					// 統一註冊（跳過 Awake 的 Register）
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<T>(
						initArgs: null,
						skipAwakeRegister: true,
						dontDestroyOnLoadTarget: null,
						makePersistent: false);

					// The registration is by type T and the unregister lambda also uses typeof(T),
					// so each service type is added and removed as a pair.
					_clonedInstances[flagKey] = (op.Result, () => MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(T)));
				}
				else
				{
					Debug.LogError($"[GameCreate] Failed to load {addressKey}: {op.OperationException}");
					// Clearing the flag lets the next request for this key retry the load instead
					// of running its callback against nothing.
					SetCreationFlag(flagKey, false);
				}

				// 無論成功／失敗，所有累積 callback 都結算一次（依序、隔離例外）。
				InvokeQueue(queue, addressKey);
			};
		}

		// ========== 泛型內部方法（多次 RegisterMono 版） ==========
		private void CloneUIInternalMultiRegister(string flagKey,
			string addressKey,
			Transform parent,
			Action<AsyncOperationHandle<GameObject>> registerAction,
			Action unregisterAction,
			Action cb,
			bool checkFlag = true)
		{
			// Same gate as CloneUIInternal; the only difference in this loader is that the caller
			// supplies the register and unregister steps.
			if (checkFlag && GetCreationFlag(flagKey))
			{
				InvokeOrEnqueue(flagKey, cb);
				return;
			}

			SetCreationFlag(flagKey, true);
			var queue = BeginPending(flagKey, cb);

			var gen = _generation;
			var handle = Addressables.InstantiateAsync(
				key: addressKey,
				parent: parent,
				instantiateInWorldSpace: false,
				trackHandle: true);

			handle.Completed += (op) =>
			{
				// 戰鬥場景切換／重置 → 丟棄舊場景的組裝實例（見 CloneUIInternal）。
				if (gen != _generation)
				{
					if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
						Addressables.ReleaseInstance(op.Result);
					return;
				}

				_pendingCallbacks.Remove(flagKey);

				if (op.Status == AsyncOperationStatus.Succeeded)
				{
					// The shown registerAction lambdas ignore op. A null registerAction registers
					// nothing, but the instance is still recorded below.
					registerAction?.Invoke(op);
					_clonedInstances[flagKey] = (op.Result, unregisterAction);
				}
				else
				{
					Debug.LogError($"[GameCreate] Failed to load {addressKey}: {op.OperationException}");
					SetCreationFlag(flagKey, false);
				}

				// 無論成功／失敗，所有累積 callback 都結算一次（依序、隔離例外）。
				InvokeQueue(queue, addressKey);
			};
		}

		// ========== 通用 callback 去重機制 ==========
		// 完成已於此 session 結算過 → 直接執行；仍在載入中 → 登記到同一佇列，
		// 保證組裝過程中累積的所有請求者都在完成時被呼叫（不再重複實例化）。
		private void InvokeOrEnqueue(string flagKey, Action cb)
		{
			// A pending list exists only between BeginPending and completion, so its presence
			// means the load is still in flight. A null cb is not stored.
			if (_pendingCallbacks.TryGetValue(flagKey, out var queue))
			{
				if (cb != null) queue.Add(cb);
				return;
			}

			// No pending list with the flag set means the load already succeeded this session, so
			// cb runs at once.
			cb?.Invoke();
		}

		// 啟動一次組裝並登記佇列（首個請求者的 callback 先入佇列）。
		private List<Action> BeginPending(string flagKey, Action cb)
		{
			// The first requester's callback goes in first, so callbacks run in the order they
			// were requested.
			var queue = new List<Action>();
			if (cb != null) queue.Add(cb);
			// This assignment replaces any list already under the key.
			_pendingCallbacks[flagKey] = queue;
			return queue;
		}

		// 依登記順序逐一呼叫，單一 callback 例外不中斷其餘 callback。
		private static void InvokeQueue(List<Action> queue, string addressKey)
		{
			// Count is read on every pass. The list has already left _pendingCallbacks by now, so
			// InvokeOrEnqueue can't append to it while it runs.
			for (int i = 0; i < queue.Count; i++)
			{
				try
				{
					queue[i]?.Invoke();
				}
				catch (Exception ex)
				{
					// The exception is logged with the address key and the loop moves on, so one
					// failing callback doesn't block the rest.
					Debug.LogError($"[GameCreate] {addressKey} 的回呼拋例外，已隔離不中斷其餘回呼：\n{ex}");
				}
			}
		}

		// ========== 清理 ==========
		public void ReleaseAllAndReset()
		{
			// For each entry the services are unregistered first and the instance is released
			// second, so the locator never points at an instance that has already been released.
			foreach (var kvp in _clonedInstances)
			{
				kvp.Value.unregisterAction?.Invoke();
				// This is Unity's overloaded null check, so an instance destroyed elsewhere is
				// skipped instead of being released twice.
				if (kvp.Value.instance != null)
					Addressables.ReleaseInstance(kvp.Value.instance);
			}
			_clonedInstances.Clear();
			_creationFlags.Clear();
			// Dropping the pending lists means callbacks queued for loads still in flight will
			// never run; the generation bump below makes those loads discard their result.
			_pendingCallbacks.Clear();
			IsCreateFinish = false;
			// 遞增代號：令「釋放前已發出、完成在釋放後」的組裝實例被丟棄，
			// 避免舊場景孤兒實例殘留到回戰鬥場景。
			_generation++;
		}

		// ========== 公開方法：UI Clone ==========
		public void CloneGameBackground(Action cb)
			=> CloneUIInternal<CanvasGameBackground>("IsCreateGameBackground", "Cav_GameBackground.prefab", BackgroundLayer, cb);

		/// <summary>
		/// Each one-line Clone method names a flag key that matches its IsCreate property, an
		/// address key, and a parent layer. Calls made before completion only queue cb; calls made
		/// after completion run it right away.
		/// </summary>
		public void ClonePlayerFloatingWord(Action cb)
			=> CloneUIInternal<CanvasPlayer>("IsCreatePlayerFloatingWord", "cav_PlayerFloatingWord.prefab", TopLayer, cb);

		public void ClonePlayerBuffStatus(Action cb)
			=> CloneUIInternal<CanvasPlayerBuffStatus>("IsCreatePlayerBuffStatus", "Cav_PlayerBuffStatus.prefab", TopLayer, cb);

		/// <summary>
		/// One prefab supplies two services, so the multi-register loader is used and both types
		/// are registered and unregistered together.
		/// </summary>
		public void ClonePlayerCardPool(Action cb)
		{
			CloneUIInternalMultiRegister(
				flagKey: "IsCreatePlayerCardPool",
				addressKey: "cav_PlayerCardPool.prefab",
				parent: TopLayer,
				registerAction: (op) =>
				{
					// Both registrations run inside the completion handler, after the instance
					// exists and before any queued callback runs.
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<CanvasEmenyCardPool>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<EnemySpineCardPoolMGR>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
				},
				unregisterAction: () =>
				{
					// This list has to mirror registerAction, because ReleaseAllAndReset removes
					// only the types named here.
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(CanvasEmenyCardPool));
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(EnemySpineCardPoolMGR));
				},
				cb: cb);
		}

		/// <summary>
		/// The user-side pool goes under CenterLayer, while the enemy-side pool above goes under
		/// TopLayer.
		/// </summary>
		public void CloneUserCardPool(Action cb)
		{
			CloneUIInternalMultiRegister(
				flagKey: "IsCreateUserCardPool",
				addressKey: "cav_UserCardPool.prefab",
				parent: CenterLayer,
				registerAction: (op) =>
				{
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<CanvasUserCardPool>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<SpineCardPoolMGR>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
				},
				unregisterAction: () =>
				{
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(CanvasUserCardPool));
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(SpineCardPoolMGR));
				},
				cb: cb);
		}

		/// <summary>
		/// The following five single-service prefabs share CenterLayer.
		/// </summary>
		public void CloneFightTip(Action cb)
			=> CloneUIInternal<CanvasFightTip>("IsCreateFightTip", "cav_FightTip.prefab", CenterLayer, cb);

		public void CloneCombo(Action cb)
			=> CloneUIInternal<CanvasCombo>("IsCreateCombo", "cav_Combo.prefab", CenterLayer, cb);

		public void CloneAnomalyState(Action cb)
			=> CloneUIInternal<CanvasAnomalyState>("IsCreateAnomalyState", "Cav_AnomalyState.prefab", CenterLayer, cb);

		public void CloneLayerEffect(Action cb)
			=> CloneUIInternal<CanvasLayerEffect>("IsCreateLayerEffect", "Cav_LayerEffect.prefab", CenterLayer, cb);

		public void CloneWeapon(Action cb)
			=> CloneUIInternal<CanvasWeapon>("IsCreateWeapon", "cav_Weapon.prefab", CenterLayer, cb);

		public void CloneCharacterSkill(Action cb)
		{
			// This one prefab supplies seven services. Adding a type to registerAction without
			// adding it to unregisterAction would leave it registered after ReleaseAllAndReset.
			CloneUIInternalMultiRegister(
				flagKey: "IsCreateCharacterSkill",
				addressKey: "Cav_CharacterSkill.prefab",
				parent: CenterLayer,
				registerAction: (op) =>
				{
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<CanvasCharacterSkill>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<CanvasSkillLayerBottom>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<CanvasSkillLayerBottomRank>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<CanvasSkillLayerMiddle>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<CanvasSkillLayerTop>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<CanvasSkillLayerRank>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
					MonoSingleton<GameNormalServiceLocator>.Inst.RegisterMono<CanvasCharacterStatus>(
						initArgs: null, skipAwakeRegister: true, dontDestroyOnLoadTarget: null, makePersistent: false);
				},
				unregisterAction: () =>
				{
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(CanvasCharacterSkill));
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(CanvasSkillLayerBottom));
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(CanvasSkillLayerBottomRank));
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(CanvasSkillLayerMiddle));
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(CanvasSkillLayerTop));
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(CanvasSkillLayerRank));
					MonoSingleton<GameNormalServiceLocator>.Inst.UnregisterSafe(typeof(CanvasCharacterStatus));
				},
				cb: cb);
		}

		/// <summary>
		/// The following five prefabs share BottomLayer.
		/// </summary>
		public void CloneUserFloatingWord(Action cb)
			=> CloneUIInternal<CanvasUser>("IsCreateUserFloatingWord", "cav_UserFloatingWord.prefab", BottomLayer, cb);

		public void CloneUserBuffStatus(Action cb)
			=> CloneUIInternal<CanvasUserBuffStatus>("IsCreateUserBuffStatus", "Cav_UserBuffStatus.prefab", BottomLayer, cb);

		public void CloneGameBackgroundMiddle(Action cb)
			=> CloneUIInternal<CanvasGameBackgroundMiddle>("IsCreateGameBackgroundMiddle", "Cav_GameBackgroundMiddle.prefab", BottomLayer, cb);

		public void CloneGameBackgroundTop(Action cb)
			=> CloneUIInternal<CanvasGameBackgroundTop>("IsCreateGameBackgroundTop", "Cav_GameBackgroundTop.prefab", BottomLayer, cb);

		public void CloneSkillTip(Action cb)
			=> CloneUIInternal<CanvasSkillTip>("IsCreateSkillTip", "Cav_SkillTip.prefab", BottomLayer, cb);

		/// <summary>
		/// Every Clone method from here to the end uses PublicLayer.
		/// </summary>
		public void CloneGameRuleTip(Action cb)
			=> CloneUIInternal<CanvasGameRuleTip>("IsCreateGameRuleTip", "Cav_GameRuleTip.prefab", PublicLayer, cb);

		public void CloneTime(Action cb)
			=> CloneUIInternal<CanvasTime>("IsCreateTime", "cav_Time.prefab", PublicLayer, cb);

		public void CloneTable(Action cb)
			=> CloneUIInternal<CanvasTable>("IsCreateTable", "cav_Table.prefab", PublicLayer, cb);

		public void CloneDefeat(Action cb)
			=> CloneUIInternal<CanvasDefeat>("IsCreateDefeat", "Cav_Defeat.prefab", PublicLayer, cb);

		public void CloneTie(Action cb)
			=> CloneUIInternal<CanvasTie>("IsCreateTie", "Cav_Tie.prefab", PublicLayer, cb);

		public void CloneVictory(Action cb)
			=> CloneUIInternal<CanvasVictory>("IsCreateVictory", "Cav_Victory.prefab", PublicLayer, cb);

		public void CloneMainVictory(Action cb)
			=> CloneUIInternal<CanvasMainVictory>("IsCreateMainVictory", "Cav_MainVictory.prefab", PublicLayer, cb);

		public void CloneMainDefeat(Action cb)
			=> CloneUIInternal<CanvasMainDefeat>("IsCreateMainDefeat", "Cav_MainDefeat.prefab", PublicLayer, cb);

		public void CloneSocietiesVictory(Action cb)
			=> CloneUIInternal<CanvasSocietiesVictory>("IsCreateSocietiesVictory", "Cav_SocietiesVictory.prefab", PublicLayer, cb);

		public void CloneSocietiesDefeat(Action cb)
			=> CloneUIInternal<CanvasSocietiesDefeat>("IsCreateSocietiesDefeat", "Cav_SocietiesDefeat.prefab", PublicLayer, cb);

		public void CloneResultData(Action cb)
			=> CloneUIInternal<CanvasResultData>("IsCreateResultData", "Cav_ResultData.prefab", PublicLayer, cb);

		public void CloneQualifyingResultData(Action cb)
			=> CloneUIInternal<CanvasQualifyingResultData>("IsCreateQualifyingResultData", "Cav_QualifyingResultData.prefab", PublicLayer, cb);

		public void CloneQualifyingDefeat(Action cb)
			=> CloneUIInternal<CanvasQualifyingDefeat>("IsCreateQualifyingDefeat", "Cav_QualifyingDefeat.prefab", PublicLayer, cb);

		public void CloneQualifyingTie(Action cb)
			=> CloneUIInternal<CanvasQualifyingTie>("IsCreateQualifyingTie", "Cav_QualifyingTie.prefab", PublicLayer, cb);

		public void CloneQualifyingVictory(Action cb)
			=> CloneUIInternal<CanvasQualifyingVictory>("IsCreateQualifyingVictory", "Cav_QualifyingVictory.prefab", PublicLayer, cb);

		public void CloneClubRaceGroupResultData(Action cb)
			=> CloneUIInternal<CanvasClubRaceGroupResultData>("IsCreateClubRaceGroupResultData", "Cav_ClubRaceGroupResultData.prefab", PublicLayer, cb);

		public void CloneClubRaceGroupDefeat(Action cb)
			=> CloneUIInternal<CanvasClubRaceGroupDefeat>("IsCreateClubRaceGroupDefeat", "Cav_ClubRaceGroupDefeat.prefab", PublicLayer, cb);

		public void CloneClubRaceGroupTie(Action cb)
			=> CloneUIInternal<CanvasClubRaceGroupTie>("IsCreateClubRaceGroupTie", "Cav_ClubRaceGroupTie.prefab", PublicLayer, cb);

		public void CloneClubRaceGroupVictory(Action cb)
			=> CloneUIInternal<CanvasClubRaceGroupVictory>("IsCreateClubRaceGroupVictory", "Cav_ClubRaceGroupVictory.prefab", PublicLayer, cb);

		/// <summary>
		/// The FriendPK address keys contain an underscore that the flag keys and type names lack,
		/// and each address key must match its Addressables entry exactly.
		/// </summary>
		public void CloneFriendPKVictory(Action cb)
			=> CloneUIInternal<CanvasFriendPKVictory>("IsCreateFriendPKVictory", "Cav_FriendPK_Victory.prefab", PublicLayer, cb);

		public void CloneFriendPKDefeat(Action cb)
			=> CloneUIInternal<CanvasFriendPKDefeat>("IsCreateFriendPKDefeat", "Cav_FriendPK_Defeat.prefab", PublicLayer, cb);

		public void CloneFriendPKTie(Action cb)
			=> CloneUIInternal<CanvasFriendPKTie>("IsCreateFriendPKTie", "Cav_FriendPK_Tie.prefab", PublicLayer, cb);

		public void CloneFriendPKQualifyingVictory(Action cb)
			=> CloneUIInternal<CanvasFriendPKQualifyingVictory>("IsCreateFriendPKQualifyingVictory", "Cav_FriendPK_QualifyingVictory.prefab", PublicLayer, cb);

		public void CloneFriendPKQualifyingDefeat(Action cb)
			=> CloneUIInternal<CanvasFriendPKQualifyingDefeat>("IsCreateFriendPKQualifyingDefeat", "Cav_FriendPK_QualifyingDefeat.prefab", PublicLayer, cb);

		public void CloneFriendPKQualifyingTie(Action cb)
			=> CloneUIInternal<CanvasFriendPKQualifyingTie>("IsCreateFriendPKQualifyingTie", "Cav_FriendPK_QualifyingTie.prefab", PublicLayer, cb);

		public void CloneStartFight(Action cb)
			=> CloneUIInternal<CanvasStartFight>("IsCreateStartFight", "Cav_StartFight.prefab", PublicLayer, cb);

		public void CloneGameSetting(Action cb)
			=> CloneUIInternal<CanvasGameSetting>("IsCreateGameSetting", "Cav_GameSetting.prefab", PublicLayer, cb);

		public void CloneRoundRecordSetting(Action cb)
			=> CloneUIInternal<CanvasRoundRecordSetting>("IsCreateRoundRecordSetting", "Cav_RoundRecordSetting.prefab", PublicLayer, cb);

		public void CloneHit(Action cb)
			=> CloneUIInternal<CanvasHit>("IsCreateHit", "Cav_Hit.prefab", PublicLayer, cb);

		public void CloneSkillTest(Action cb)
			=> CloneUIInternal<CanvasSkillTest>("IsCreateSkillTest", "Cav_SkillTest.prefab", PublicLayer, cb);

		/// <summary>
		/// This address key follows a different naming pattern from its neighbours; it is looked up
		/// exactly as written.
		/// </summary>
		public void CloneRankLevel(Action cb)
			=> CloneUIInternal<CanvasRankLevel>("IsCreateRankLevel", "CanvasRankLevel.prefab", PublicLayer, cb);

		public void CloneAutoFight(Action cb)
			=> CloneUIInternal<CanvasAutoFight>("IsCreateAutoFight", "Cav_AutoFight.prefab", PublicLayer, cb);

		public void CloneTutorialStep0(Action cb)
			=> CloneUIInternal<CanvasTutorialStep0>("IsCreateTutorialStep0", "Cav_BattleTutorialStep0.prefab", PublicLayer, cb);

		public void CloneTutorialStep2(Action cb)
			=> CloneUIInternal<CanvasTutorialStep2>("IsCreateTutorialStep2", "Cav_BattleTutorialStep2.prefab", PublicLayer, cb);

		/// <summary>
		/// The flag key IsCreateNickNameStep pairs with the CanvasTutorialNickNameStep0 type and
		/// its Step0 prefab.
		/// </summary>
		public void CloneNickNameStep(Action cb)
			=> CloneUIInternal<CanvasTutorialNickNameStep0>("IsCreateNickNameStep", "Cav_TutorialNickNameStep0.prefab", PublicLayer, cb);

		/// <summary>
		/// Like every other single-service method, this routes through CloneUIInternal with
		/// checkFlag left true.
		/// </summary>
		public void CloneEmoji(Action cb)
			=> CloneUIInternal<CanvasEmoji>("IsCreateEmoji", "Cav_Emoji.prefab", PublicLayer, cb);
	}
}
