/*
 * Turns pointer input on a four-column card grid into an ordered selection path, draws that path
 * with a LineRenderer and reports each change to the server through ClientSend. Trigger children
 * of this transform call PointDownSelectCard, DragSelectCard and PointUpCard. Child index i of
 * this transform, child i of targetCardPool and entry i of the current card list are treated as
 * the same board position. BlockSelectCardAsync applies server position states, sorting positions
 * into blocked, unlocked and slide-locked lists, and the input handlers check those lists before
 * accepting a card. A press starts a path, a drag extends it by adjacency or a short pathfinder
 * route, and a release with two or more cards sends a skill release; GameData.SelectCardIndex
 * holds the path's anchor position or -1.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utility.Other;
using Utility.Singleton;
using GameNormal;

namespace Utility
{
	public class SelectCardCharacter : CharacterModule
	{
		/// <summary>
		/// Passed to Utilities.Select together with the parent transform when Start looks up the
		/// posStatePool and targetCardPool objects.
		/// </summary>
		protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

		/// <summary>
		/// Positions in the order they joined the path. The first entry fixes the attribute type
		/// every later card must match, and the last entry is the tail that adjacency checks
		/// compare against.
		/// </summary>
		private List<int> _selectIndexList = new List<int>();
		/// <summary>
		/// Trail of positions dragged over that could not join the path. It only grows by
		/// orthogonal neighbours of its last entry and is cleared on release or when the drag
		/// returns to a middle card of the path.
		/// </summary>
		private List<int> _isBanCardIndexList = new List<int>();
		/// <summary>
		/// Set by SetRemoveCardPosIDs, which keeps the caller's list itself; a non-empty list
		/// closes selection.
		/// </summary>
		private List<int> _isRemoveCardIndexList = new List<int>();

		/// <summary>
		/// Card data indexed by board position; entries can be null and are checked before use in
		/// most places.
		/// </summary>
		private List<CardInfo> _currentCardList = new List<CardInfo>();

		/// <summary>
		/// Each point is the localPosition of a targetCardPool child, in path order; positionCount
		/// is kept equal to the path length.
		/// </summary>
		public LineRenderer LineRenderer;

		private GameObject _targetCardPool;

		private GameObject _posStatePool;

		/// <summary>
		/// When true, press and drag are ignored, and release only resets the combo before
		/// returning.
		/// </summary>
		private bool isCloseSelectStatus = false;

		/// <summary>
		/// While set, press and drag are ignored and release drops the path without sending
		/// anything to the server.
		/// </summary>
		private bool _isDebuffLock = false;

		//第一次按下card的ID
		int firstPointDownIndex = -1;

		/// <summary>
		/// Positions whose TimeArgs[0] is above zero; their triggers are deactivated so drags skip
		/// them.
		/// </summary>
		private List<int> blockCardIdxList = new List<int>();
		/// <summary>
		/// Positions with a timed state whose TimeArgs[0] is zero or less; their triggers stay
		/// active.
		/// </summary>
		private List<int> unLockCardIdxList = new List<int>();
		/// <summary>
		/// Positions under LockSliding. Press, drag and pathfinder routes all refuse these.
		/// </summary>
		private List<int> slideLockIdxList = new List<int>();

		/// <summary>
		/// LockSliding entries that carry a CardID, so the lock can follow the card after the board
		/// is rearranged.
		/// </summary>
		private readonly HashSet<int> _slideLockCardIDs = new HashSet<int>();
		/// <summary>
		/// LockSliding entries with CardID 0, which stay pinned to their position.
		/// </summary>
		private readonly HashSet<int> _slideLockPosOnly = new HashSet<int>();

		//開啟卡片關系超過四格開關
		private bool isOpenCardCorrection = true;

		//滑線音效類型 (1=line_up02音, 其餘=line_up音)
		private const int AttributesTypeDefense = 1;

		//卡片觸控範圍（由子卡片RectTransform動態計算）
		private float _cardTouchRadius = 0;

		/// <summary>
		/// Looks up both pools, wires every trigger's callbacks, measures the touch radius, then
		/// hides all triggers; the triggers stay inactive until a later call such as
		/// OpenSelectStatus or ResetAllBlockCard reactivates them.
		/// </summary>
		protected override void Start()
		{
			isCloseSelectStatus = false;
			_isDebuffLock = false;
			_posStatePool = Utilities.Select(RootTransformCache, transform.parent, "posStatePool");
			_targetCardPool = Utilities.Select(RootTransformCache, transform.parent, "targetCardPool");

			foreach (var triggerItem in GetComponentsInChildren<CardTriggerActor>())
			{
				triggerItem.Initialize();
				triggerItem.PointDownCallBack = PointDownSelectCard;
				triggerItem.DragCallBack = DragSelectCard;
				triggerItem.PointUpCallBack = PointUpCard;
			}

			if (_targetCardPool != null && _targetCardPool.transform.childCount > 0)
			{
				// Half the width of the first target card, used as the hit-test half-size; e.g. a
				// width of 160 gives a radius of 80.
				_cardTouchRadius = _targetCardPool.transform.GetChild(0).GetComponent<RectTransform>().sizeDelta.x / 2f;
			}
			ResetSelectCard();
		}

		public void SetRemoveCardPosIDs(List<int> posIDs)
		{
			// Stores the caller's list itself, so later changes the caller makes to it are seen
			// here too. A non-empty list closes selection and snaps every trigger back to its rest
			// position.
			_isRemoveCardIndexList = posIDs;
			if (_isRemoveCardIndexList.Count > 0)
			{
				isCloseSelectStatus = true;
				foreach (var triggerItem in GetComponentsInChildren<CardTriggerActor>())
				{
					triggerItem.ResetPosition();
				}
			}
			else
			{
				isCloseSelectStatus = false;
			}
		}

		public void SetSelectCardList(List<int> selectIndexList)
		{
			// Replaces the path with the caller's list object, so later edits by either side
			// affect both.
			_selectIndexList = selectIndexList;
		}

		public List<int> GetSelectIndexList()
		{
			// Returns the live path list, so callers that modify it change this component's
			// selection.
			return _selectIndexList;
		}

		public void SetCurrentCardList(List<CardInfo> cardList)
		{
			_currentCardList = cardList;
		}

		// 依卡片資訊重新設定顏色狀態（屬性狀態變化後重新整理用）
		public void OpenSelectStatus(List<CardInfo> cardList)
		{
			// Reopens selection, then recolours each position and shows or hides its trigger from
			// the current lists.
			isCloseSelectStatus = false;
			_currentCardList = cardList;
			for (var i = 0; i < cardList.Count; i++)
			{
				if (cardList[i] != null)
				{
					var posID = cardList[i].PosID;

					// Non-normal and slide-locked cards are greyed but keep an active trigger; the
					// press handler rejects them.
					if (!cardList[i].IsNormal || (slideLockIdxList.Contains(posID)))
					{
						var result = MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>();
						result.SetCardColor(posID, true);
						transform.GetChild(posID).gameObject.SetActive(true);
						continue;
					}

					if (blockCardIdxList.Contains(cardList[i].PosID))
					{
						var result = MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>();
						// Blocked positions are greyed and their trigger hidden, which makes the
						// drag hit test skip them.
						result.SetCardColor(posID, true);
						transform.GetChild(posID).gameObject.SetActive(false);
					}
					else if (unLockCardIdxList.Contains(cardList[i].PosID))
					{
						var result = MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>();
						// Unlocked positions and positions in no list get the same treatment:
						// normal colour and an active trigger.
						result.SetCardColor(posID, false);
						transform.GetChild(posID).gameObject.SetActive(true);
					}
					else
					{
						var result = MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>();
						result.SetCardColor(posID, false);
						transform.GetChild(posID).gameObject.SetActive(true);
					}
				}
			}
		}

		public void StartTimer(int lockCardIdx, int time)
		{
			// Starts the countdown on the PosStateActor that shares this position's index in
			// posStatePool.
			_posStatePool.transform.GetChild(lockCardIdx).GetComponent<global::PosStateActor>().StartCountDown(time);
			//timeCountDown
			_posStatePool.transform.GetChild(lockCardIdx).GetComponent<global::PosStateActor>().TimeUpAction = TimeUpCallback;

			void TimeUpCallback()
			{
			}
		}

		public void BlockSelectCardAsync(List<PosStateInfo> posStateList)
		{
			// All three lists are rebuilt from this payload alone, so any position missing from it
			// is no longer blocked, unlocked or slide-locked.
			blockCardIdxList = new List<int>();
			unLockCardIdxList = new List<int>();
			slideLockIdxList = new List<int>();

			// Slide locks are applied first, so a path cut there is already shorter when blocked
			// positions cut it again below.
			ApplySlideLockStates(posStateList);

			for (var i = 0; i < posStateList.Count; i++)
			{
				var posId = posStateList[i].PosID;
				var mode = posStateList[i].Mode;
				var debuffId = posStateList[i].BuffID;
				// LockSliding and GhostCard entries are fully handled by ApplySlideLockStates and
				// get no timer here.
				if (mode == (int)StatusMode.LockSliding || mode == (int)StatusMode.GhostCard) continue;

				// Reads TimeArgs[1] as the countdown length and TimeArgs[0] as the blocked flag,
				// so each timed entry needs at least two values.
				StartTimer(posStateList[i].PosID, (int)posStateList[i].TimeArgs[1]);
				if (posStateList[i].TimeArgs[0] > 0)
				{
					blockCardIdxList.Add(posStateList[i].PosID);

					transform.GetChild(posStateList[i].PosID).gameObject.SetActive(false);
					var result = MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>();
					result.SetCardDebuffState(posId, mode, debuffId);//更新buff狀態
				}
				else
				{
					unLockCardIdxList.Add(posStateList[i].PosID);
					var result = MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>();
					result.SetCardDebuffState(posId, mode, debuffId);//更新buff狀態
				}
			}

			// 已被 BAN 住的卡片從選取序列尾端截斷
			for (var i = 0; i < blockCardIdxList.Count; i++)
			{
				transform.GetChild(blockCardIdxList[i]).gameObject.SetActive(false);

				if (_selectIndexList.Contains(blockCardIdxList[i]))
				{
					// Cuts the path at the blocked card and everything after it. For path
					// [2,6,7,11] with 6 blocked, banIdx is 1, cards 11, 7 and 6 are deselected and
					// [2] remains. Unlike TruncateSelectionAt, this does not reset SelectCardIndex
					// when the path becomes empty.
					var banIdx = _selectIndexList.FindIndex(data => data == blockCardIdxList[i]);
					for (var j = _selectIndexList.Count - 1; j >= banIdx; j--)
					{
						var result = MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>();
						result.SetCardIsSelect(_selectIndexList[j], false);
					}

					_selectIndexList.RemoveRange(banIdx, _selectIndexList.Count - banIdx);
					LineRenderer.positionCount = _selectIndexList.Count;
				}
			}

			// Clears any ban highlight left from a drag.
			MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ResetCardIsBan();

			//符合屬性效果的不黑畫面
			if (unLockCardIdxList != null)
			{
				for (var i = 0; i < unLockCardIdxList.Count; i++)
				{
					// A position can appear in both lists if the payload gives it two entries;
					// blocked wins and stays hidden.
					if (!blockCardIdxList.Contains(unLockCardIdxList[i]))
						transform.GetChild(unLockCardIdxList[i]).gameObject.SetActive(true);
				}
			}
		}

		// 處理 LockSliding / GhostCard 狀態：鎖住貪吃蛇能走的牌
		private void ApplySlideLockStates(List<PosStateInfo> posStateList)
		{
			// sortedPosIds keeps positions in first-seen order, and cardDebuffIds gathers the
			// BuffReleaseIDs of the LockSliding entries at each position.
			var sortedPosIds = new List<int>();
			var cardDebuffIds = new Dictionary<int, List<int>>();

			// Rebuild the full lock set from every event in the current sync payload. Merging with the
			// previous frame would let stale "start" records restore buffs that have already expired.
			_slideLockCardIDs.Clear();
			_slideLockPosOnly.Clear();

			for (var i = 0; i < posStateList.Count; i++)
			{
				var mode = posStateList[i].Mode;
				if (mode != (int)StatusMode.LockSliding && mode != (int)StatusMode.GhostCard) continue;

				var cardID = posStateList[i].CardID;
				// The position comes from the CardID's current slot when a CardID is given,
				// otherwise from PosID. If the card is not found, the result is -1 and the entry
				// is skipped.
				var posIdx = cardID != 0 ? FindCardPos(cardID) : posStateList[i].PosID;
				if (posIdx < 0 || posIdx >= transform.childCount) continue;

				if (mode == (int)StatusMode.LockSliding)
				{
					if (cardID != 0) _slideLockCardIDs.Add(cardID);
					else _slideLockPosOnly.Add(posIdx);
				}

				// GhostCard entries still register their position with an empty list, so they take
				// the unlock branch below; e.g. a GhostCard entry alone at position 5 restores its
				// colour.
				if (!cardDebuffIds.ContainsKey(posIdx))
				{
					sortedPosIds.Add(posIdx);
					cardDebuffIds.Add(posIdx, new List<int>());
				}

				if (mode == (int)StatusMode.LockSliding)
					cardDebuffIds[posIdx].Add(posStateList[i].BuffReleaseID);
			}

			for (var i = 0; i < sortedPosIds.Count; i++)
			{
				var posID = sortedPosIds[i];
				var idList = cardDebuffIds[posID];

				if (posID < _currentCardList.Count && _currentCardList[posID] != null)
					_currentCardList[posID].SyncStatus(StatusMode.LockSliding, idList);

				// Every listed position is reactivated, even one that BlockSelectCardAsync later
				// hides as blocked.
				transform.GetChild(posID).gameObject.SetActive(true);

				if (idList.Count > 0)
				{
					// 有鎖定 buff：開始鎖住，灰化已選取後部分並將卡片標記為被禁止
					if (!slideLockIdxList.Contains(posID))
						slideLockIdxList.Add(posID);
					// A newly locked card cannot stay in the path, so the path is cut from it
					// onward.
					TruncateSelectionAt(posID);
					SetSlideLockCardColor(posID, true);
				}
				else
				{
					// 無鎖定 buff：解除鎖定，恢復顏色；若已失去元素符合性 (Step 4) 或與已選卡不符 (Step A) 則保持灰化
					bool hasGrayStatus = posID < _currentCardList.Count
						&& _currentCardList[posID] != null
						&& !_currentCardList[posID].IsNormal;
					// The card stays grey if it has lost normal status or differs in attribute
					// from the anchor card.
					SetSlideLockCardColor(posID, hasGrayStatus || IsGrayBySelection(posID));
				}
			}
		}

		// 鎖定/解鎖顏色，並同步掉落卡片的鎖定狀態
		private void SetSlideLockCardColor(int posID, bool grey)
		{
			// Colour and falling-card lock are always set together, so the two never disagree.
			var pool = MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>();
			pool.SetCardColor(posID, grey);
			pool.SetDroppingCardLock(posID, grey);
		}

		// 取得當前 LockSliding 的卡片位置（供 CheckDragStatus 使用）
		public List<int> GetSlideLockIdxList()
		{
			// Returns the live list, not a copy.
			return slideLockIdxList;
		}

		// 卡片位置重整後，從穩定的 CardID 清單重建 LockSliding 位置，
		// 使已解鎖的 CardID 不再殘留其舊位置（否則舊位置會看起來「無法移動」）
		public void RefreshSlideLockPositions()
		{
			// Starts from the position-only locks, then adds the current slot of each tracked
			// CardID. A card no longer on the board adds nothing, so its old slot is released.
			slideLockIdxList = new List<int>(_slideLockPosOnly);
			foreach (var cardID in _slideLockCardIDs)
			{
				var posIdx = FindCardPos(cardID);
				if (posIdx >= 0 && !slideLockIdxList.Contains(posIdx))
					slideLockIdxList.Add(posIdx);
			}
		}

		// 依 CardID 找盤面位置
		private int FindCardPos(int cardID)
		{
			// Linear scan that returns the first position holding the CardID, or -1.
			if (_currentCardList == null) return -1;
			for (var i = 0; i < _currentCardList.Count; i++)
			{
				if (_currentCardList[i] != null && _currentCardList[i].CardID == cardID)
					return i;
			}
			return -1;
		}

		// 判斷 LockSliding 解除時是否因與已選卡不符而需保持灰化（Step A）
		// 條件：SelectCardIndex >= 0 且 AttributesType 不同
		private bool IsGrayBySelection(int posID)
		{
			// Example: if the anchor is position 3 with attribute 2 and position 9 has attribute
			// 1, position 9 stays grey. With no anchor (-1) or a missing card, the result is
			// false.
			var anchor = Singleton<GameData>.Inst.SelectCardIndex;
			if (anchor < 0 || _currentCardList == null) return false;
			var card    = posID  >= 0 && posID  < _currentCardList.Count ? _currentCardList[posID]  : null;
			var anchorC = anchor >= 0 && anchor < _currentCardList.Count ? _currentCardList[anchor] : null;
			if (card == null || anchorC == null) return false;
			return card.AttributesType != anchorC.AttributesType;
		}

		// 將已選路徑從 posID 位置起截斷（長度縮減時呼叫）
		private void TruncateSelectionAt(int posID)
		{
			// Does nothing when the position is not in the path. Otherwise it deselects from the
			// tail back to that position, then removes the whole range.
			if (_selectIndexList == null || !_selectIndexList.Contains(posID)) return;
			var idx = _selectIndexList.FindIndex(data => data == posID);
			for (var j = _selectIndexList.Count - 1; j >= idx; j--)
			{
				MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardIsSelect(_selectIndexList[j], false);
			}
			_selectIndexList.RemoveRange(idx, _selectIndexList.Count - idx);
			LineRenderer.positionCount = _selectIndexList.Count;
			// 截斷後若為空陣列，同步清除 SelectCardIndex 與白框提示，避免殘留錨點造成後續按鈕判定異常
			if (_selectIndexList.Count == 0)
			{
				Singleton<GameData>.Inst.SelectCardIndex = -1;
				MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ClearAllCanUseHint();
			}
		}

		public void ResetSelectCard()
		{
			// Clears the anchor and hides every trigger child; the path list and line are left as
			// they are.
			Singleton<GameData>.Inst.SelectCardIndex = -1;
			for (var i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).gameObject.SetActive(false);
			}
		}

		public void ResetSelectIndexList()
		{
			// Drops the path, but the line and selection visuals are left unchanged.
			Singleton<GameData>.Inst.SelectCardIndex = -1;
			_selectIndexList = new List<int>();
		}

		public void ResetPointUp(bool isSendCancelSelect = true)
		{
			// Full reset: hides triggers, clears the ban trail, the path, selection flags and
			// hints, closes and hides every trigger, and empties the line. The cancel message is
			// sent last and can be skipped.
			ResetSelectCard();
			_isBanCardIndexList = new List<int>();
			MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ResetCardIsBan();
			_selectIndexList = new List<int>();
			MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ResetCardIsSelect();
			MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ClearAllCanUseHint();
			foreach (var triggerItem in GetComponentsInChildren<CardTriggerActor>())
			{
				triggerItem.SetIsCloseSelect(true);
				triggerItem.GetComponent<UnityEngine.UI.Image>().enabled = false;
				triggerItem.ResetPosition();
			}
			LineRenderer.positionCount = 0;

			if (isSendCancelSelect)
				Singleton<ClientSend>.Inst.UserCancelSelect();
		}

		public void ResetAllBlockCard()
		{
			// Clears all lock and block state, including the tracked slide-lock sources, and
			// reactivates every trigger.
			blockCardIdxList = new List<int>();
			unLockCardIdxList = new List<int>();
			slideLockIdxList = new List<int>();
			_slideLockCardIDs.Clear();
			_slideLockPosOnly.Clear();
			for (var i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).gameObject.SetActive(true);
			}
		}

		public void SetIsCloseSelectStatus(bool active)
		{
			// Only flips the flag; it does not recolour cards or touch triggers.
			isCloseSelectStatus = active;
		}

		public void SetDebuffLock(bool active)
		{
			// Read by all three input handlers; see _isDebuffLock.
			_isDebuffLock = active;
		}

		public void SetCardTriggerEnable()
		{
			// 復盤模式下禁用卡片啟用（保持禁用狀態）
			if (Singleton<CacheData>.Inst.EnterRecord)
			{
				return;
			}

			// Reopens and shows every trigger, then recolours through OpenSelectStatus, which also
			// clears isCloseSelectStatus.
			foreach (var triggerItem in GetComponentsInChildren<CardTriggerActor>())
			{
				triggerItem.SetIsCloseSelect(false);
				triggerItem.GetComponent<UnityEngine.UI.Image>().enabled = true;
			}
			OpenSelectStatus(_currentCardList);
		}

		private void SelectCard(int card, bool active)
		{
			// Only updates the card's selected look; the path list is not changed.
			MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardIsSelect(card, active);
		}

		/// <summary>
		/// Press handler. It either removes a tapped card from an existing path or starts a new
		/// path on a card with a skill.
		/// </summary>
		private void PointDownSelectCard(GameObject obj)
		{
			// 復盤模式下禁用卡片點擊
			if (Singleton<CacheData>.Inst.EnterRecord)
			{
				return;
			}

			if (isCloseSelectStatus || _isDebuffLock) { return; }
			if (_currentCardList.Count == 0) return;

			var posIndex = -1;
			// Finds the position by matching child names, so trigger names must be unique among
			// siblings.
			for (var i = 0; i < transform.childCount; i++)
			{
				if (transform.GetChild(i).name == obj.name)
				{
					posIndex = i;
					break;
				}
			}
			if (posIndex == -1) return;
			// Non-normal and slide-locked cards can be neither tapped off nor started from.
			if ((posIndex < _currentCardList.Count && _currentCardList[posIndex] != null && !_currentCardList[posIndex].IsNormal) || slideLockIdxList.Contains(posIndex)) return;

			// Remove takes the card out wherever it sits in the path, not only at the tail. The
			// server gets the new list, or a cancel if the path is now empty.
			if (_selectIndexList.Contains(posIndex))
			{
				_selectIndexList.Remove(posIndex);
				SelectCard(posIndex, false);

				if (_selectIndexList.Count > 0)
				{
					Singleton<ClientSend>.Inst.UserSelectCard(_selectIndexList);
				}
				else
				{
					Singleton<ClientSend>.Inst.UserCancelSelect();
				}

				LineRenderer.positionCount = _selectIndexList.Count;
				if (_selectIndexList.Count > 0)
				{
					LineRenderer.useWorldSpace = true;
					for (var i = 0; i < _selectIndexList.Count; i++)
					{
						// Rebuilds every line point, because positions after the removed card
						// shift down by one.
						LineRenderer.SetPosition(i, _targetCardPool.transform.GetChild(_selectIndexList[i]).localPosition);
					}
					LineRenderer.useWorldSpace = false;
				}

				// After recolouring, the new tail becomes the anchor, and cards matching it are
				// highlighted.
				MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ResetCardColor();
				if (_selectIndexList.Count > 0)
				{
					int positionCounts = _selectIndexList[_selectIndexList.Count - 1];
					MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardColor(positionCounts, false);
					Singleton<GameData>.Inst.SelectCardIndex = positionCounts;
					MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetSameCardColor(positionCounts, false);
				}
				else
				{
					Singleton<GameData>.Inst.SelectCardIndex = -1;
				}
				FightTipEvent.Trigger(FightTipEventType.Reset);
			}
			else
			{
				// While a path exists, a press on a new card does nothing. A new path starts only
				// on a card whose SkillID is above zero.
				if (_selectIndexList.Count > 0) return;
				firstPointDownIndex = posIndex;
				if (_currentCardList[posIndex] != null && _currentCardList[posIndex].SkillID > 0)
				{
					_selectIndexList.Clear();
					_selectIndexList.Add(posIndex);
					SelectCard(posIndex, true);


					LineRenderer.positionCount = 1;
					LineRenderer.useWorldSpace = true;
					LineRenderer.SetPosition(0, _targetCardPool.transform.GetChild(posIndex).localPosition);
					Singleton<ClientSend>.Inst.UserSelectCard(_selectIndexList);

					MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ResetCardColor();
					MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardColor(posIndex, false);
					Singleton<GameData>.Inst.SelectCardIndex = posIndex;
					MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetSameCardColor(posIndex, false);
					FightTipEvent.Trigger(FightTipEventType.Reset);
				}
			}
		}

		// 根據已選路徑第一張卡的屬性，回傳對應的滑線音效 ID
		// 物理(1)  line_up02 (高音)
		// 其餘     line_up   (低音)
		private string GetLineUpSoundID()
		{
			// An empty path or a first index outside the card list falls back to "line_up".
			if (_selectIndexList.Count == 0 || _currentCardList == null) return "line_up";
			var firstIdx = _selectIndexList[0];
			if (firstIdx < 0 || firstIdx >= _currentCardList.Count) return "line_up";
			var card = _currentCardList[firstIdx];
			if (card == null || card.AttributesType != AttributesTypeDefense) return "line_up";
			return "line_up02";
		}

		/// <summary>
		/// Drag handler. It hit-tests every target card as a square and extends the path, steps
		/// back along it, or grows the ban trail.
		/// </summary>
		private void DragSelectCard(Vector3 position, GameObject obj)
		{
			// 復盤模式下禁用卡片拖曳
			if (Singleton<CacheData>.Inst.EnterRecord)
			{
				return;
			}

			if (isCloseSelectStatus || _isDebuffLock) { return; }

			// 用 RectTransform 的實際尺寸計算觸控範圍
			var itemRadius = _cardTouchRadius > 0 ? _cardTouchRadius
				: _targetCardPool.transform.GetChild(0).GetComponent<RectTransform>().sizeDelta.x / 2f;

			// Every card is tested, so overlapping squares could let one drag step affect several
			// cards.
			for (var i = 0; i < _targetCardPool.transform.childCount; i++)
			{
				// 觸發器與卡片皆須為啟用狀態
				if (transform.GetChild(i).gameObject.activeSelf && _targetCardPool.transform.GetChild(i).gameObject.activeSelf)
				{
					//活動然後特定位置
					if (position.x < _targetCardPool.transform.GetChild(i).localPosition.x + itemRadius
						&& position.x > _targetCardPool.transform.GetChild(i).localPosition.x - itemRadius
						&& position.y < _targetCardPool.transform.GetChild(i).localPosition.y + itemRadius
						&& position.y > _targetCardPool.transform.GetChild(i).localPosition.y - itemRadius)
					{
						// Cards not yet in the path try to join; cards already in it are handled
						// in the else branch as a step back.
						if (_selectIndexList.Contains(i) == false)
						{
							//拖曳到的卡片必須不是被禁止的
							if ((_currentCardList[i] == null || _currentCardList[i].IsNormal) && !slideLockIdxList.Contains(i))
							{
								// 如果已选择了卡片，确保新卡片与第一张卡片的类型一致
								if (_selectIndexList.Count > 0)
								{
									// 检查卡片是否在四方向上相邻到已选择的最后一张卡片

									if (i % 4 != 0 && _selectIndexList[_selectIndexList.Count - 1] == i - 1 ||
										(i % 4 != 3 && _selectIndexList[_selectIndexList.Count - 1] == i + 1)
										|| _selectIndexList[_selectIndexList.Count - 1] == i + 4 ||
										_selectIndexList[_selectIndexList.Count - 1] == i - 4)
									{

										// 检查卡片类型是否与第一张卡片相同
										if (_currentCardList[i] != null && _currentCardList[i].AttributesType == _currentCardList[_selectIndexList[0]].AttributesType
											&& _currentCardList[i].IsNormal)
										{
											// 添加卡片并播放选择效果
											_selectIndexList.Add(i);
											// Reached only when i is an orthogonal neighbour of
											// the tail. The i%4 checks stop row wrap-around, e.g.
											// tail 3 and i 4 are not neighbours because 4%4 is 0.
											SelectCard(i, true);
											Singleton<ClientSend>.Inst.UserSelectCard(_selectIndexList);
											MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardColor(i, false);

											// 更新线条渲染器
											LineRenderer.positionCount = _selectIndexList.Count;
											LineRenderer.useWorldSpace = true;
											SoundEvent.Trigger(SoundEventType.PlayOneShotOnListenner, SceneType.Fight, SoundStateType.LowPass, GetLineUpSoundID());
											for (var j = 0; j < _selectIndexList.Count; j++)
											{
												LineRenderer.SetPosition(j, _targetCardPool.transform.GetChild(_selectIndexList[j]).localPosition);
											}
											LineRenderer.useWorldSpace = false;
											// A successful adjacent add moves on to the next card,
											// skipping the pathfinder and ban logic.
											continue;
										}
									}
								}

								// 处理不在标准四方向，途径可以拉长为4,i為現在所選的卡牌
								if (isOpenCardCorrection && _selectIndexList.Count >= 2 && _currentCardList[i] != null &&
									_currentCardList[i].AttributesType == _currentCardList[_selectIndexList[0]].AttributesType &&
									_currentCardList[i].IsNormal)
								{

									// Fallback for non-adjacent cards once the path has at least
									// two cards. It asks the pathfinder for a route from the tail
									// to i on a 4-wide board, restricted to the first card's
									// attribute.
									var shortestPath = Pathfinder.ShortestXPathOnlyX(_currentCardList, 4, _selectIndexList[_selectIndexList.Count - 1],
										i, _currentCardList[_selectIndexList[0]].AttributesType, _selectIndexList);
									// A route of at most four positions, tail included, means
									// three steps at most; e.g. tail 0 to card 3 along a row is
									// [0,1,2,3].
									if (shortestPath != null && shortestPath.Count - 1 <= 3)
									{
										bool isContain = false;
										for (int p = 0; p < shortestPath.Count; p++)
										{
											// The route may only touch the path at the tail;
											// crossing any earlier path card rejects it.
											if (_selectIndexList.Contains(shortestPath[p]) && _selectIndexList[_selectIndexList.Count - 1] != shortestPath[p])
											{
												isContain = true;
											}
										}
										if (!isContain)
										{
											//如果path中沒有被鎖定的卡片
											var isPathContainLock = false;
											for (int m = 0; m < shortestPath.Count; m++)
											{
												var posID = shortestPath[m];
												// One non-normal or slide-locked position anywhere
												// on the route rejects the whole route.
												if ((posID >= 0 && posID < _currentCardList.Count && _currentCardList[posID] != null && !_currentCardList[posID].IsNormal) || slideLockIdxList.Contains(posID))
												{
													isPathContainLock = true;

													break;
												}
											}
											if (!isPathContainLock)
											{
												for (int z = 0; z < shortestPath.Count; z++)
												{
													if (!_selectIndexList.Contains(shortestPath[z]))
													{
														// Route positions are appended in route order, with
														// a server update, sound and line redraw for each
														// new card.
														_selectIndexList.Add(shortestPath[z]);
														SelectCard(shortestPath[z], true);
														Singleton<ClientSend>.Inst.UserSelectCard(_selectIndexList);
														MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardColor(shortestPath[z], false);
														// 更新线条渲染器
														LineRenderer.positionCount = _selectIndexList.Count;
														LineRenderer.useWorldSpace = true;
														SoundEvent.Trigger(SoundEventType.PlayOneShotOnListenner, SceneType.Fight, SoundStateType.LowPass, GetLineUpSoundID());
														for (var j = 0; j < _selectIndexList.Count; j++)
														{
															LineRenderer.SetPosition(j, _targetCardPool.transform.GetChild(_selectIndexList[j]).localPosition);
														}
														LineRenderer.useWorldSpace = false;
													}
												}
											}
										}
									}
								}
								else
								{
									// Runs when the fallback's conditions fail, e.g. a path
									// shorter than two cards or a card of another attribute. The
									// hit card is then marked as banned rather than selected.
									if (!_isBanCardIndexList.Contains(i))
									{
										//如果ban列中數量為0
										if (_isBanCardIndexList.Count == 0)
										{
											// The first banned card can be anywhere; later ones
											// must be orthogonal neighbours of the last banned
											// card.
											_isBanCardIndexList.Add(i);
											MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardIsBan(i, true);
										}
										else if (_isBanCardIndexList.Count > 0)
										{
											if (i % 4 != 0 && _isBanCardIndexList[_isBanCardIndexList.Count - 1] == i - 1 ||
												(i % 4 != 3 && _isBanCardIndexList[_isBanCardIndexList.Count - 1] == i + 1)
												|| _isBanCardIndexList[_isBanCardIndexList.Count - 1] == i + 4 ||
												_isBanCardIndexList[_isBanCardIndexList.Count - 1] == i - 4)

											{
												_isBanCardIndexList.Add(i);
												MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardIsBan(i, true);
											}
										}
									}
									else
									{
										//如果ban列中的i等於倒數第二開始解除ban名單
										if (_isBanCardIndexList.FindIndex(data => data == i) == _isBanCardIndexList.Count - 2)
										{
											// Dragging back onto the second-to-last banned card
											// unbans the last one; e.g. trail [5,6,7] and hitting
											// 6 leaves [5,6].
											var num = _isBanCardIndexList[_isBanCardIndexList.Count - 1];
											MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardIsBan(num, false);
											_isBanCardIndexList.Remove(num);
										}
									}
								}
							}
						}
						//如果_selectIndexList中包含i，[代表位置已經重複]
						else
						{
							//回退代表拖到取消 
							if (_selectIndexList.FindIndex(data => data == i) == _selectIndexList.Count - 2)
							{
								// Dragging back onto the second-to-last path card drops the tail;
								// e.g. path [2,6,7] and hitting 6 leaves [2,6]. Hitting any other
								// path card clears the ban trail instead.
								SelectCard(_selectIndexList[_selectIndexList.Count - 1], false);
								_selectIndexList.RemoveAt(_selectIndexList.Count - 1);
								LineRenderer.useWorldSpace = true;
								LineRenderer.positionCount = _selectIndexList.Count;
								LineRenderer.useWorldSpace = false;
								Singleton<ClientSend>.Inst.UserUnselectCard(_selectIndexList);

							}
							else if (_selectIndexList.FindIndex(data => data == i) > -1 && _selectIndexList.FindIndex(data => data == i) != _selectIndexList.Count - 2)
							{
								//當移動到中間位置時
								//解除所有ban列表
								_isBanCardIndexList = new List<int>();
								//顏色還原
								MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ResetCardIsBan();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Release handler. It sends a skill release for paths of two or more cards, then always
		/// clears the path and selection flags.
		/// </summary>
		private void PointUpCard()
		{
			// 復盤模式下禁用卡片放開
			if (Singleton<CacheData>.Inst.EnterRecord)
			{
				return;
			}

			// The combo is reset before the close check, so it also happens while selection is
			// closed.
			ComboEvent.Trigger(ComboEventType.ResetCombo);
			if (isCloseSelectStatus) return;

			if (_isDebuffLock)
			{
				// Under a debuff lock the path is dropped without deselect visuals or any server
				// message.
				_isBanCardIndexList = new List<int>();
				MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ResetCardIsBan();
				_selectIndexList = new List<int>();
				LineRenderer.positionCount = 0;
				Singleton<GameData>.Inst.SelectCardIndex = -1;
				return;
			}

			_isBanCardIndexList = new List<int>();
			MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().ResetCardIsBan();
			//如果點下去時以及被放開時 都只為單一一張時
			// 檢查是否在教學中，如果是，則需要驗證
			var cardSelectedCount = _selectIndexList.Count;
			// Only paths of two or more cards can release a skill.
			if (_selectIndexList.Count >= 2)
			{
				// 如果在教學中，先驗證卡片序列是否符合教學要求
				if (Singleton<TutorialData>.Inst.IsTutorial)
				{
					// TutorialStep -1 releases with any length. Otherwise the length must equal
					// CurrentSelectCounts, unless that is 0, which allows any length.
					if (Singleton<TutorialData>.Inst.TutorialStep == -1)
					{
						// 技能教學：不檢查序列長度
						Singleton<ClientSend>.Inst.UserReleaseSkill();
					}
					else if (Singleton<TutorialData>.Inst.CurrentSelectCounts == _selectIndexList.Count)
					{
						// 允許正常聯擊，但數量必要達到當前步驟要求
						TutorialAnalytics.ActionAttempt("success");
						Singleton<ClientSend>.Inst.UserReleaseSkill();
					}
					else if (Singleton<TutorialData>.Inst.CurrentSelectCounts == 0)
					{
						// 允許自由模式
						TutorialAnalytics.ActionAttempt("success");
						Singleton<ClientSend>.Inst.UserReleaseSkill();
					}
					else
					{
						TutorialAnalytics.ActionAttempt("wrong_target");
						// Pops cards from the tail one at a time and sends an unselect after each,
						// the last one with an empty list.
						for (var i = _selectIndexList.Count - 1; i >= 0; i--)
						{
							SelectCard(_selectIndexList[i], false);
							_selectIndexList.RemoveAt(_selectIndexList.Count - 1);
							LineRenderer.useWorldSpace = true;
							LineRenderer.positionCount = _selectIndexList.Count;
							LineRenderer.useWorldSpace = false;
							Singleton<ClientSend>.Inst.UserUnselectCard(_selectIndexList);
						}
					}
				}
				else
				{
					//不是教學中的連擊就是直接發送
					Singleton<ClientSend>.Inst.UserReleaseSkill();
				}
			}
			else if (_selectIndexList.Count == 1)
			{
				// A single card never releases. It is deselected and an unselect with an empty
				// list is sent.
				if (Singleton<TutorialData>.Inst.IsTutorial && Singleton<TutorialData>.Inst.TutorialStep != -1)
					TutorialAnalytics.ActionAttempt("invalid");

				SelectCard(_selectIndexList[_selectIndexList.Count - 1], false);
				_selectIndexList = new List<int>();
				LineRenderer.positionCount = 0;

				Singleton<ClientSend>.Inst.UserUnselectCard(_selectIndexList);
			}
			//那麼就是沒事發生


			Singleton<GameData>.Inst.SelectCardIndex = -1;
			// Whatever happened above, the anchor and path are cleared, every trigger returns to
			// rest and no card stays marked as selected.
			_selectIndexList = new List<int>();


			for (var i = 0; i < transform.childCount; i++)
			{
				transform.GetChild(i).GetComponent<CardTriggerActor>().ResetPosition();
				MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().SetCardIsSelect(i, false);
			}

			// 聯擊預覽：若本次沒有實際出牌（兩張以下放開），刷新掉預覽留下的灰化
			if (cardSelectedCount < 2)
			{
				// Without a release, greying left over from the selection preview is refreshed
				// away.
				MonoSingleton<GameNormalServiceLocator>.Inst.GetService<CanvasUserCardPool>().RefreshUnlockedCardColor();
			}
		}
	}
}
