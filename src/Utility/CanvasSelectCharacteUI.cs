/*
 * Fills a scrolling character-selection list from cached account data and keeps each cell's
 * already-selected mark in step with the caller. Lobby character events drive it. Each event
 * reloads the sort settings from the account config, splits the character table into owned,
 * enabled and disabled groups, sorts them, and respawns pooled cells for the owned group only.
 * InitializeUI must run before any event arrives, because the handlers use the pool and the cell
 * container it sets up. The isFirstOpen flag, the selected ID array and the current slot are
 * shared state that every spawned cell receives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using Utility.Extensions;

namespace Utility
{
	/// <summary>
	/// 選擇角色介面控制器
	/// </summary>
	public class CanvasSelectCharacteUI : MonoBehaviour, IEventListener<LobbyCharacterEvent>
	{
		[Header("Prefabs")] public GameObject CharacterItem;

		[Header("Character")] public Character character;

		// UI 引用
		private ScrollRect scrollView;
		private GameObject havingArea;
		private GameObject lockIcon;
		private GameObject stayTunedIcon;

		// Pool 相關
		private Transform itemPoolTarget;
		private ObjectPool<SelectCharacterItemActor> characterPool;

		// 排序相關
		private bool isAscendingOrder;
		private int currentSortIndex;

		// 常數
		private const int POOL_SIZE = 10;
		private const int ARROW_DELAY_MS = 300;
		private bool isFirstOpen = false;
		private List<CharacterClass> currentSortedList = new();
		private List<string> sortTitleList = new();

		/// <summary>
		/// IDs already chosen, passed to every cell on spawn; replaced on each open event and by
		/// RefreshCharacterSelectStates.
		/// </summary>
		private int[] selectedCharacterIDs;
		private int currentSelectingSlot = -1; // -1 代表沒有開啟選單

		/// <summary>
		/// Reload clears isFirstOpen while update and open set it; the flag reaches only the cells
		/// spawned in this pass, since RebuildLayouts clears it right after.
		/// </summary>
		public void OnEventTrigger(LobbyCharacterEvent events)
		{
			switch (events.Type)
			{
				case LobbyCharacterEventType.ReloadCharacterList:
					isFirstOpen = false;
					LoadSortSettings();
					SortAndDisplayCharacters();
					break;
				case LobbyCharacterEventType.UpdateCharacterList:
					isFirstOpen = true;
					LoadSortSettings();
					SortAndDisplayCharacters();
					break;
				case LobbyCharacterEventType.OpenSelectCharacterList:
					isFirstOpen = true;
					// Stored before sorting because SpawnCharacterItems passes these values to
					// each new cell.
					selectedCharacterIDs = events.SelectedCharacterIDs; // 接收當前所有已選中的ID
					currentSelectingSlot = events.CurrentSelectingSlot;
					LoadSortSettings();
					// Clears the marks on cells still in use from the previous open before the
					// list is repopulated.
					ResetAllCharacterSelectStates(); // 每次開啟先重置
					SortAndDisplayCharacters();
					ShowCanvas();
					break;
			}
		}

		public void ShowCanvas()
		{
			foreach (var character in character.FindModules<CharacterMovement>())
			{
				character.DoMovement();
			}

			// The block overlay is hidden only when the cached position is the character list.
			if (CacheData.Inst.GetNowPosition() == NowPosition.CharacterList)
				BlockEvent.Trigger(BlockEventType.HideBlock);
		}

		public void HideCanvas()
		{
			foreach (var character in character.FindModules<CharacterMovement>())
			{
				character.ResetModule();
			}
		}

		public void InitializeUI()
		{
			InitializeCharacter();
			// References come before the pool because the pool is built with itemPoolTarget.
			InitializeUIReferences();
			InitializeObjectPool();
		}

		public void InitializeUIClickEvent()
		{
		}


		public void RegisterEvent()
		{
			EventMGR.Subscribe<LobbyCharacterEvent>(this);
		}

		public void UnregisterEvent()
		{
			EventMGR.UnSubscribe<LobbyCharacterEvent>(this);
		}

		public void InitializeData()
		{
			HideCanvas();
		}

		#region 初始化相關

		/// <summary>
		/// 初始化角色模型
		/// </summary>
		private void InitializeCharacter()
		{
			character.Initialization();
		}

		/// <summary>
		/// 初始化 UI 引用
		/// </summary>
		private void InitializeUIReferences()
		{
			scrollView = transform.Find("ScrollView").GetOrAddComponent<ScrollRect>();
			havingArea = scrollView.transform.Find("Viewport/Content/HavingArea").gameObject;
			itemPoolTarget = transform.Find("Target").GetOrAddComponent<Transform>();
		}

		/// <summary>
		/// 初始化物件池
		/// </summary>
		private void InitializeObjectPool()
		{
			characterPool = new ObjectPool<SelectCharacterItemActor>(
				CharacterItem,
				POOL_SIZE,
				true,
				itemPoolTarget,
				"",
				OnCreateCharacterItem
			);
		}

		#endregion

		#region 排序邏輯

		/// <summary>
		/// 載入排序設定
		/// </summary>
		private void LoadSortSettings()
		{
			isAscendingOrder = LocalConfig.Inst.GetAccountData().isAscendOrder;
			currentSortIndex = LocalConfig.Inst.GetAccountData().CharacterCurrentOrder;
		}

		/// <summary>
		/// 排序並顯示角色
		/// </summary>
		private void SortAndDisplayCharacters()
		{
			// 檢查資料是否存在
			if (CacheData.Inst.CharacterListInfo?.Characters == null)
			{
				// With no cached list, whatever cells were shown before remain, since the pool is
				// reset only in DisplayCharacters.
				Debug.Log("沒有角色資料");
				return;
			}

			// 分類角色
			var (owned, used, locked) = CategorizeCharacters();

			// 顯示已擁有角色
			var sortedList = Lobby.CharacterSorter.Sort(owned, used, locked, (Lobby.CharacterSortType)currentSortIndex, isAscendingOrder).owned;

			// 顯示角色列表
			DisplayCharacters(sortedList);

			// 更新角色資訊列表
			UpdateCharacterInfoList();
		}

		/// <summary>
		/// 分類角色為已擁有、使用中、未解鎖
		/// </summary>
		private (List<CharacterClass> owned, List<CharacterClass> used, List<CharacterClass> locked)
			CategorizeCharacters()
		{
			// Each table entry lands in at most one group: owned when the cached list has its ID,
			// otherwise grouped by its ENABLED value. Owned entries get level and score written
			// onto the object returned by the table.
			var owned = new List<CharacterClass>();
			var used = new List<CharacterClass>();
			var locked = new List<CharacterClass>();

			foreach (var character in CharacterTable.Inst.GetAllCharacters())
			{
				var characterDataInfo =
					CacheData.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == character.CHARACTERS_ID);

				if (characterDataInfo != null)
				{
					// 已擁有的角色
					character.Level = characterDataInfo.Level;
					character.Score = characterDataInfo.Score;
					character.Have = true;
					owned.Add(character);
				}
				else
				{
					// 未解鎖/即將推出
					switch (character.ENABLED)
					{
						case "隱藏": // 隱藏不顯示
							continue;
						case "啟用": // 可購買但未擁有，視為即將推出
							used.Add(character);
							break;
						case "未啟用": // 即將推出
							locked.Add(character);
							break;
						// Any other ENABLED value is skipped like a hidden one.
						default: // 防呆
							continue;
					}
				}
			}

			// The two non-owned groups come back in ascending ID order; owned keeps table order
			// and is left to the sorter.
			used.Sort((a, b) => a.CHARACTERS_ID.CompareTo(b.CHARACTERS_ID));
			locked.Sort((a, b) => a.CHARACTERS_ID.CompareTo(b.CHARACTERS_ID));
			return (owned, used, locked);
		}


		#endregion

		#region 顯示更新

		/// <summary>
		/// 生成角色項目
		/// </summary>
		private void SpawnCharacterItems(List<CharacterClass> characters, Transform parent)
		{
			foreach (var character in characters)
			{
				// Each cell is re-parented and reconfigured every time it is taken from the pool.
				var item = characterPool.Spawn(true);
				item.transform.SetParent(parent);
				item.ConfigureCell(character, isFirstOpen, selectedCharacterIDs, currentSelectingSlot);
			}
		}

		/// <summary>
		/// 重建佈局
		/// </summary>
		private void RebuildLayouts()
		{
			// Forcing the layout immediately lets the content size match the new cells in this
			// same frame.
			LayoutRebuilder.ForceRebuildLayoutImmediate(havingArea.GetComponent<RectTransform>());
			this.isFirstOpen = false;
		}

		/// <summary>
		/// 顯示角色列表
		/// </summary>
		private void DisplayCharacters(List<CharacterClass> owned)
		{
			characterPool.ResetPoolAll();

			SpawnCharacterItems(owned, havingArea.transform);
			RebuildLayouts();
		}

		/// <summary>
		/// 更新角色資訊列表
		/// </summary>
		private void UpdateCharacterInfoList()
		{
		}

		#endregion

		#region 事件處理

		/// <summary>
		/// 創建角色項目時的初始化
		/// </summary>
		private void OnCreateCharacterItem(SelectCharacterItemActor item)
		{
			// Runs for each item the pool creates, so new items start initialized but inactive.
			item.Initialize();
			item.gameObject.SetActive(false);
		}

		#endregion

		#region 已選中狀態與外部刷新方法 

		/// <summary>
		/// 將 Pool 中所有已被分配的物件的狀態重置為未選中
		/// </summary>
		public void ResetAllCharacterSelectStates()
		{
			// Does nothing before InitializeUI has built the pool.
			if (characterPool == null) return;

			// 遍歷所有目前被借出去在場景中顯示的物件
			foreach (var poolItem in characterPool.GetInUsePoolList())
			{
				if (poolItem?.typeObj != null)
				{
					poolItem.typeObj.SetAlreadySelected(false);
				}
			}
		}

		/// <summary>
		/// 根據一個已選中的角色ID列表，遍歷Pool中所有物件並更新其狀態
		/// </summary>
		public void RefreshCharacterSelectStates(int[] selectedCharacterIDs)
		{
			if (characterPool == null) return;

			// Saved so cells spawned later receive the same IDs.
			this.selectedCharacterIDs = selectedCharacterIDs;

			// 遍歷所有目前被借出去在場景中顯示的物件
			foreach (var poolItem in characterPool.GetInUsePoolList())
			{
				if (poolItem?.typeObj != null)
				{
					// A null array marks every cell unselected; otherwise a linear scan, e.g. IDs
					// {3, 7} mark the cell for character 7 and clear the one for character 5.
					bool isSelected = false;
					if (selectedCharacterIDs != null)
					{
						foreach (var id in selectedCharacterIDs)
						{
							if (id == poolItem.typeObj.CharacterID)
							{
								isSelected = true;
								break;
							}
						}
					}

					poolItem.typeObj.SetAlreadySelected(isSelected);
				}
			}
		}

		#endregion
	}
}
