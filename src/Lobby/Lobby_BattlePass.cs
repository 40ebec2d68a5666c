/*
 * Drives the battle pass lobby panel. BattlePassView finds its child widgets by node name, wires
 * their click handlers, and plays the panel's show and hide movements. SetData turns a
 * BattlePassInfo into a scroll list led by a title row and sets the state of the claim-all button.
 * Refresh then rebinds or refills that list around the current level. BattlePassTitleInfo caches
 * the level, experience and time strings and pushes them to its widgets on each Refresh. The
 * claim-all path gathers unclaimed free and purchased levels and sends one redeem request.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using static Utility.Other.Utilities;

namespace Lobby
{
	public class BattlePassView : MonoBehaviour
	{
		private const string NodeTxtGoToMission = "txt_GoToMission";
		private const string NodeBtnGoToMission = "btn_GoToMission";
		private const string NodeImgTitleInfo = "img_TitleInfo";
		private const string NodePassLoopVerticalScroll = "PassLoopVerticalScroll";
		private const string NodeBtnGetAllReward = "btn_GetAllReward";
		private const string NodeTxtGetAllReward = "txt_GetAllReward";
		private const string NodeImgGetAllReward = "img_GetAllReward";
		private const string NodeImgGetAllRedDot = "img_RedDot";
		private const string NodeBtnBackground = "btn_Background";
		private const string NodeBtnBack = "btn_CloseView";
		private const string RankFree = "PassTicketRankFree";
		private const string RankBuy = "PassTicketRankBuy";
		private const string RankBuyHigh = "PassTicketRankBuyHigh";
		/// <summary>
		/// Milliseconds HideCanvas waits for the out movements before invoking HideCallback.
		/// </summary>
		private const int HideAnimationDelayMs = 400;
		/// <summary>
		/// Refresh recenters the list only when the found list index is above this value; index 0
		/// of the list built by SetData holds the title row.
		/// </summary>
		private const int ScrollRefillLevelThreshold = 0;
		private const string LocalizationKeyGoToMission = "2028";
		private const string LocalizationKeyGetAllReward = "122";
		private const string LocalizationKeyUpgradeLuxury = "8450";
		private const string LocalizationKeyPassActive = "8469";
		private const string NodeImgLock = "img_Lock";
		private const string NodeBtnSeasonMission = "btn_SeasonMission";
		private const string NodeTxtSeasonMission = "txt_SeasonMission";
		private const string NodeBtnPassInstructions = "btn_PassInstructions";
		private const string LocalizationKeySeasonMission = "41373";
		private const float SeasonMissionGap = 12f;
		private static readonly Vector2 SeasonMissionSize = new Vector2(200f, 76f);
		private static readonly Vector2 SeasonMissionRedDotOffset = new Vector2(-6f, -6f);
		public Action Back;
		public Action HideCallback;
		/// <summary>
		/// Invoked by the generated season-mission button, which CreateSeasonMissionButton wires
		/// up.
		/// </summary>
		public Action SeasonMission;

		private BattlePassTitleInfo _titleInfo;
		private BattlePassScrollInitialize _battlePassScrollInitialize;
		private GameObject _objGetAllReward;
		[SerializeField]
		private Sprite _spriteGetAllOn;
		[SerializeField]
		private Sprite _spriteGetAllOff;
		private Image _imgGetAllReward;
		private GameObject _objGetAllRedDot;
		/// <summary>
		/// Set only by SetGetAllState; while false, clicks on the claim-all button do nothing.
		/// </summary>
		private bool _canGetAll;
		private BattlePassInfo _battlePassInfo;
		private Text _txtGetAllReward;
		private Text _txtGoToMission;
		private GameObject _objGoToMission;
		private GameObject _objGoToMissionLock;
		/// <summary>
		/// Position and alignment of the go-to-mission text captured at start, so
		/// SetGoToMissionLock can restore them when the lock icon comes back.
		/// </summary>
		private Vector2 _goToMissionTextPos;
		private TextAnchor _goToMissionTextAlign;

		private Character _character;

		private LoopScrollRect _scrollRect;
		private BattlePassScrollNavigator _scrollNavigator;
		/// <summary>
		/// Item that last got OpenFirst, kept so it can be reset when another cell scrolls into the
		/// first child slot.
		/// </summary>
		private BattlePassItem _firstItem;
		/// <summary>
		/// Gates OnComplete: buy animations open only while the panel is shown.
		/// </summary>
		private bool _isShow;

		private GameObject _objSeasonMission;
		private GameObject _objSeasonMissionRedDot;
		private Text _txtSeasonMission;
		public BattlePassTitleInfo TitleInfo { get { return _titleInfo; } }

		/// <summary>
		/// Looks up widgets and binds handlers, then leaves the panel in its hidden state; call
		/// once, before SetData, ShowCanvas or Refresh.
		/// </summary>
		public void Initialization()
		{
			_character = this.GetComponent<Character>();
			_character.Initialization();

			_txtGoToMission = Select(RootTransformCache, this.transform, NodeTxtGoToMission).GetOrAddComponent<Text>();
			_goToMissionTextPos = _txtGoToMission.rectTransform.anchoredPosition;
			_goToMissionTextAlign = _txtGoToMission.alignment;
			Transform lockTransform = _txtGoToMission.transform.parent.Find(NodeImgLock);
			_objGoToMissionLock = lockTransform != null ? lockTransform.gameObject : null;
			_objGoToMission = Select(RootTransformCache, this.transform, NodeBtnGoToMission);
			_titleInfo = Select(RootTransformCache, this.transform, NodeImgTitleInfo).GetComponent<BattlePassTitleInfo>();
			_battlePassScrollInitialize = Select(RootTransformCache, this.transform, NodePassLoopVerticalScroll).GetComponent<BattlePassScrollInitialize>();
			_objGetAllReward = Select(RootTransformCache, this.transform, NodeBtnGetAllReward);
			Transform allRewardRedDot = _objGetAllReward != null ? _objGetAllReward.transform.Find(NodeImgGetAllRedDot) : null;
			_objGetAllRedDot = allRewardRedDot != null ? allRewardRedDot.gameObject : null;
			_imgGetAllReward = Select(RootTransformCache, this.transform, NodeImgGetAllReward).GetComponent<Image>();
			_txtGetAllReward = Select(RootTransformCache, this.transform, NodeTxtGetAllReward).GetComponent<Text>();
			_scrollRect = _battlePassScrollInitialize.GetComponent<LoopScrollRect>();

			Select(RootTransformCache, this.transform, NodeBtnBackground).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnBack;
			Select(RootTransformCache, this.transform, NodeBtnBack).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnBack;
			Select(RootTransformCache, this.transform, NodeBtnBack).GetOrAddComponent<ClickEventWithSound>().SoundType = SoundType.Cancel;
			Select(RootTransformCache, this.transform, NodeBtnGetAllReward).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickGetAllReward;

			_titleInfo.Initialization();
			// Must run after _txtGetAllReward and _objGetAllRedDot are found, because the new
			// button copies that text's font and clones that red dot.
			CreateSeasonMissionButton();
			_battlePassScrollInitialize.Initialization();

			// Plays the out movement at start so the panel begins off screen; _isShow is still
			// false, so any completion it raises opens no buy animation.
			foreach (CharacterMovement movement in _character.FindModules<CharacterMovement>())
			{
				movement.DoOutMovement();
			}

			_scrollRect.onValueChanged.AddListener(OnScrollValueChanged);
			_scrollNavigator = new BattlePassScrollNavigator(transform, _battlePassScrollInitialize);
			_scrollNavigator.Initialize(_txtGetAllReward);

			foreach (CharacterMovement movement in _character.FindModules<CharacterMovement>())
			{
				movement.OnComplete.AddListener(OnComplete);
			}

			_isShow = false;
		}

		/// <summary>
		/// Marks the panel shown before the movements run, so their OnComplete callbacks trigger
		/// OpenBuyDotween.
		/// </summary>
		public void ShowCanvas()
		{
			_isShow = true;

			foreach (CharacterMovement movement in _character.FindModules<CharacterMovement>())
			{
				movement.ResetModule();
				movement.DoMovement();
			}
		}

		/// <summary>
		/// Clears _isShow first so the completion of the out movement opens no buy animation.
		/// HideCallback runs only after the fixed delay, not on movement completion.
		/// </summary>
		public async UniTaskVoid HideCanvas()
		{
			_isShow = false;
			BattlePassEvent.Trigger(BattlePassType.ResetBuyDotween);
			_scrollNavigator?.CancelAnchorBounce();

			foreach (CharacterMovement movement in _character.FindModules<CharacterMovement>())
			{
				movement.DoOutMovement();
			}

			await UniTask.Delay(HideAnimationDelayMs);
			HideCallback?.Invoke();
		}

		/// <summary>
		/// Null input is ignored and leaves the previous data in place. A Rank matching none of the
		/// three cases leaves the go-to-mission text unchanged.
		/// </summary>
		public void SetData(BattlePassInfo battlePassInfo)
		{
			if (battlePassInfo == null)
			{
				return;
			}

			switch (battlePassInfo.Rank)
			{
				case RankFree:
					_txtGoToMission.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyGoToMission);
					break;
				case RankBuy:
					_txtGoToMission.text = FallbackText.Get(LocalizationKeyUpgradeLuxury, "升級豪華獎勵", "升级豪华奖励", "Upgrade to Luxury");
					break;
				case RankBuyHigh:
					_txtGoToMission.text = FallbackText.Get(LocalizationKeyPassActive, "啟用中", "启用中", "Active");
					break;
			}

			// 入口上的小鎖:非 RankBuyHigh 時顯示。
			SetGoToMissionLock(battlePassInfo.Rank != RankBuyHigh);

			// 赛季 Pass 僅在免費票時顯示「升級豪華獎勵」按鈕
			bool isSeasonPass = battlePassInfo.PassTicketConf != null && battlePassInfo.PassTicketConf.IsSeasonPass;
			// For a season pass the button stays visible only on the free rank; for other passes
			// it always shows.
			if (_objGoToMission != null)
			{
				_objGoToMission.SetActive(!isSeasonPass || battlePassInfo.Rank == RankFree);
			}
			_txtGetAllReward.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyGetAllReward);
			_objGetAllReward.SetActive(true);

			_battlePassInfo = battlePassInfo;
			BattlePassTitleData battlePassTitleData = battlePassInfo.BattlePassTitleData;
			// Builds the scroll source with a title row at index 0 followed by the level items, so
			// list indices are one past the item order.
			List<BattlePassItemInfo> battlePassItemInfos = new List<BattlePassItemInfo>();
			BattlePassItemInfo titleItemInfo = new BattlePassItemInfo { IsTitle = true };
			battlePassItemInfos.Add(titleItemInfo);
			battlePassItemInfos.AddRange(battlePassInfo.BattlePassItemInfos);

			if (battlePassTitleData != null)
			{
				_titleInfo.SetData(battlePassTitleData);
			}
			_battlePassScrollInitialize.SetListBank(battlePassItemInfos);
			// The claim-all state is taken from the same list that was handed to the scroll.
			SetGetAllState(HasClaimable(battlePassItemInfos));
		}

		/// <summary>
		/// Returns true on the first row with an unclaimed free reward at or below the current
		/// level, or with a licensed, unclaimed purchased reward at or below it. These are the same
		/// tests OnGetAllReward uses to build its request.
		/// </summary>
		private static bool HasClaimable(List<BattlePassItemInfo> items)
		{
			foreach (BattlePassItemInfo info in items)
			{
				if (info.FreeGitItemInfo != null
				    && info.FreeGitItemInfo.IsAtOrBelowCurrentLevel
				    && !info.FreeGitItemInfo.IsReceived)
				{
					return true;
				}

				if (info.BuyGitItemInfos == null)
				{
					continue;
				}

				foreach (BattlePassAwardItemInfo buyInfo in info.BuyGitItemInfos)
				{
					if (buyInfo.IsAtOrBelowCurrentLevel && buyInfo.IsLicense && !buyInfo.IsReceived)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Toggles the red dot and swaps the sprite. Off uses a gray tint, and the current sprite
		/// stays when the chosen one is unassigned.
		/// </summary>
		private void SetGetAllState(bool canGet)
		{
			_canGetAll = canGet;

			if (_objGetAllRedDot != null)
			{
				_objGetAllRedDot.SetActive(canGet);
			}

			if (_imgGetAllReward == null)
			{
				return;
			}

			Sprite sprite = canGet ? _spriteGetAllOn : _spriteGetAllOff;
			if (sprite != null)
			{
				_imgGetAllReward.sprite = sprite;
			}
			_imgGetAllReward.color = canGet ? Color.white : Color.gray;
		}

		/// <summary>
		/// The return value of OnGetAllReward is dropped here.
		/// </summary>
		private void OnClickGetAllReward()
		{
			if (!_canGetAll)
			{
				return;
			}

			OnGetAllReward();
		}

		// 「季任務」按鈕:定位於說明按鈕之左,沿用「領取全部獎勵」的 sprite。
		private void CreateSeasonMissionButton()
		{
			// Without the instructions button there is nothing to anchor to, so no season-mission
			// button is built, and the season-mission methods do nothing later.
			GameObject source = Select(RootTransformCache, this.transform, NodeBtnPassInstructions);
			if (source == null)
			{
				return;
			}

			RectTransform sourceRect = source.GetComponent<RectTransform>();

			// 按鈕:與說明按鈕同錨點/pivot
			_objSeasonMission = new GameObject(NodeBtnSeasonMission, typeof(RectTransform));
			RectTransform rect = _objSeasonMission.GetComponent<RectTransform>();
			rect.SetParent(sourceRect.parent, false);
			rect.anchorMin = sourceRect.anchorMin;
			rect.anchorMax = sourceRect.anchorMax;
			rect.pivot = sourceRect.pivot;
			rect.sizeDelta = SeasonMissionSize;

			// 以 pivot 為基準換算原按鈕左緣與垂直中心,再往左推一個寬度(+ 間距)並垂直置中
			float gap = SeasonMissionGap;
			// Despite its name, originCenterX holds the source's left edge. For example,
			// anchoredPosition (-100,-50), pivot (0.5,0.5) and size (80,80) give a left edge of
			// -140 and centerY of -50. The new 200-wide button then lands at x = -140 - 12 - 100 =
			// -252, so its right edge sits at -152, 12 units left of the source.
			float originCenterX = sourceRect.anchoredPosition.x - sourceRect.pivot.x * sourceRect.sizeDelta.x;
			float centerY = sourceRect.anchoredPosition.y + (0.5f - sourceRect.pivot.y) * sourceRect.sizeDelta.y;
			rect.anchoredPosition = new Vector2(
				originCenterX - gap - (1f - rect.pivot.x) * SeasonMissionSize.x,
				centerY - (0.5f - rect.pivot.y) * SeasonMissionSize.y);

			Image image = _objSeasonMission.AddComponent<Image>();
			image.sprite = _spriteGetAllOn;
			image.type = Image.Type.Sliced;
			// With no sprite assigned the button still shows as a flat tinted block.
			if (_spriteGetAllOn == null)
			{
				image.color = new Color32(159, 216, 240, 255);
			}

			// 文案
			GameObject textObj = new GameObject(NodeTxtSeasonMission, typeof(RectTransform));
			RectTransform textRect = textObj.GetComponent<RectTransform>();
			textRect.SetParent(rect, false);
			textRect.anchorMin = Vector2.zero;
			textRect.anchorMax = Vector2.one;
			textRect.offsetMin = Vector2.zero;
			textRect.offsetMax = Vector2.zero;

			_txtSeasonMission = textObj.AddComponent<Text>();
			_txtSeasonMission.font = _txtGetAllReward.font;
			_txtSeasonMission.fontStyle = _txtGetAllReward.fontStyle;
			_txtSeasonMission.color = _txtGetAllReward.color;
			_txtSeasonMission.fontSize = Mathf.Min(_txtGetAllReward.fontSize, 32);
			_txtSeasonMission.alignment = TextAnchor.MiddleCenter;
			_txtSeasonMission.horizontalOverflow = HorizontalWrapMode.Overflow;
			_txtSeasonMission.verticalOverflow = VerticalWrapMode.Overflow;
			_txtSeasonMission.raycastTarget = false;

			// 按鈕右上角紅點:複製「領取全部獎勵」的紅點節點作為按鈕子物件
			if (_objGetAllRedDot != null)
			{
				// The clone is pinned to the button's top-right corner and starts hidden;
				// SetSeasonMissionRedDot toggles it.
				_objSeasonMissionRedDot = Instantiate(_objGetAllRedDot, rect, false);
				_objSeasonMissionRedDot.name = NodeImgGetAllRedDot;
				RectTransform dotRect = _objSeasonMissionRedDot.GetComponent<RectTransform>();
				dotRect.anchorMin = Vector2.one;
				dotRect.anchorMax = Vector2.one;
				dotRect.anchoredPosition = SeasonMissionRedDotOffset;
				_objSeasonMissionRedDot.SetActive(false);
			}

			// 添加 SafeAreaStickTop,沿用來源按鈕的設定(mode / maxLift),再以 Reapply() 重新定位。
			SafeAreaStickTop safeArea = _objSeasonMission.AddComponent<SafeAreaStickTop>();
			SafeAreaStickTop sourceSafeArea = source.GetComponent<SafeAreaStickTop>();
			safeArea.mode = sourceSafeArea != null ? sourceSafeArea.mode : SafeAreaStickTop.StickMode.TopFixed;
			safeArea.maxLift = sourceSafeArea != null ? sourceSafeArea.maxLift : 0f;
			safeArea.Reapply();

			_objSeasonMission.GetOrAddComponent<ClickEventWithSound>().OnClickCall = delegate
			{
				SeasonMission?.Invoke();
			};

			// Created hidden; it appears only through SetSeasonMissionVisible.
			_objSeasonMission.SetActive(false);
		}

		/// <summary>
		/// Resetting the guard to -1 makes the next stopped-mode Refresh rebind cells even when
		/// OriginalLevel is unchanged.
		/// </summary>
		public void ForceRebindOnNextRefresh()
		{
			_refreshedLevel = -1;
		}

		public void SetSeasonMissionVisible(bool visible)
		{
			if (_objSeasonMission == null)
			{
				return;
			}

			_objSeasonMission.SetActive(visible);
			if (!visible)
			{
				// 隱藏時紅點一併清除
				SetSeasonMissionRedDot(false);
			}

			// 按鈕重新顯示時設定文案
			if (visible && _txtSeasonMission != null)
			{
				_txtSeasonMission.text = FallbackText.Get(LocalizationKeySeasonMission, "季任務", "季任务", "Season Tasks");
			}
		}

		public void SetSeasonMissionRedDot(bool isOn)
		{
			if (_objSeasonMissionRedDot != null)
			{
				_objSeasonMissionRedDot.SetActive(isOn);
			}
		}

		/// <summary>
		/// Title widgets refresh every time, even when the list step is skipped for missing data.
		/// BattlePassTitleData.Level must parse as an int, or int.Parse throws.
		/// </summary>
		public void Refresh()
		{
			_titleInfo.Refresh();

			if (ShouldSkipRefresh())
			{
				return;
			}

			int currentLevel = int.Parse(_battlePassInfo.BattlePassTitleData.Level);
			int originalLevel = _battlePassInfo.BattlePassTitleData.OriginalLevel;

			// In StopRefresh mode only the visible cells are rebound, and only once per
			// OriginalLevel. Calls with the same level return early, and no refill or recenter
			// happens.
			if (IsRefreshStopped())
			{
				if (originalLevel == _refreshedLevel)
				{
					return;
				}

				_refreshedLevel = originalLevel;
				_scrollRect.RefreshCells();
				_scrollNavigator?.SetData(currentLevel);
				return;
			}

			// The full path stops the scroll's coroutines before refilling, so a running scroll
			// does not act on the old data.
			_refreshedLevel = originalLevel;
			_scrollRect.StopAllCoroutines();
			_battlePassScrollInitialize.RefillData();

			int listIndex = _battlePassScrollInitialize.IndexOfLevel(currentLevel);
			if (listIndex > ScrollRefillLevelThreshold)
			{
				_scrollNavigator?.RefillAtCenter(listIndex);

				// When OriginalLevel exceeds MaxLevel, the scroll is forced to the top after
				// recentering.
				if (_battlePassInfo.BattlePassTitleData.OriginalLevel > _battlePassInfo.BattlePassTitleData.MaxLevel)
				{
					_scrollRect.verticalNormalizedPosition = 1f;
				}
			}

			_scrollNavigator?.SetData(currentLevel);
		}

		// 切換「升級豪華獎勵」按鈕上的鎖圖示,並調整文案位置與對齊。
		private void SetGoToMissionLock(bool showLock)
		{
			if (_objGoToMissionLock != null)
			{
				_objGoToMissionLock.SetActive(showLock);
			}

			RectTransform textRect = _txtGoToMission.rectTransform;
			if (showLock)
			{
				textRect.anchoredPosition = _goToMissionTextPos;
				_txtGoToMission.alignment = _goToMissionTextAlign;
			}
			else
			{
				// 隱藏鎖圖示後文字在按鈕中水平置中
				float shiftX = (textRect.parent as RectTransform).rect.width * 0.5f - textRect.rect.width * 0.5f;
				textRect.anchoredPosition = new Vector2(shiftX, _goToMissionTextPos.y);
				_txtGoToMission.alignment = TextAnchor.MiddleCenter;
			}
		}

		private void OnComplete(Character arg0)
		{
			if (_isShow)
			{
				BattlePassEvent.Trigger(BattlePassType.OpenBuyDotween);
			}
		}

		private void OnBack()
		{
			Back?.Invoke();
		}

		/// <summary>
		/// Every scroll change updates the navigator, then marks child 0 as the first item and
		/// resets child 1. Nothing happens while fewer than two cells exist.
		/// </summary>
		private void OnScrollValueChanged(Vector2 arg0)
		{
			_scrollNavigator?.Refresh();

			if (_battlePassScrollInitialize.Content.childCount < 2)
			{
				return;
			}

			BattlePassItem currentFirst = _battlePassScrollInitialize.Content.GetChild(0).GetComponent<BattlePassItem>();
			BattlePassItem currentSecond = _battlePassScrollInitialize.Content.GetChild(1).GetComponent<BattlePassItem>();

			// The previous first item is reset only when a different cell now holds slot 0.
			if (_firstItem != null && _firstItem != currentFirst)
			{
				_firstItem.ResetFirst();
			}

			currentFirst.OpenFirst();
			currentSecond.ResetFirst();
			_firstItem = currentFirst;
		}

		#region 領取承諾動畫座標
		// 總票面板上領取的錨點:1) 代幣 Image(img_GetAllReward)—— 首選;2) 按鈕節點。
		public RectTransform GetAllRewardRect
		{
			get
			{
				if (_imgGetAllReward != null)
				{
					return _imgGetAllReward.rectTransform;
				}
				return _objGetAllReward != null ? _objGetAllReward.transform as RectTransform : null;
			}
		}
		#endregion

		/// <summary>
		/// Returns true only when a request was sent. That needs a nonzero pass ticket id, which is
		/// 0 when PassTicketConf is null, and at least one positive level. The waiting indicator
		/// starts before the send.
		/// </summary>
		public bool OnGetAllReward()
		{
			if (_battlePassInfo == null)
			{
				return false;
			}

			int passTicketId = _battlePassInfo.PassTicketConf?.PASS_TICKET_ID ?? 0;
			List<int> freeLevels = new List<int>();
			List<int> buyLevels = new List<int>();

			foreach (BattlePassItemInfo itemInfo in _battlePassInfo.BattlePassItemInfos)
			{
				if (itemInfo.FreeGitItemInfo != null
					&& itemInfo.FreeGitItemInfo.IsAtOrBelowCurrentLevel
					&& !itemInfo.FreeGitItemInfo.IsReceived)
				{
					// A positive Level is used directly; otherwise each LevelsRedeem entry adds
					// its own level.
					if (itemInfo.FreeGitItemInfo.Level > 0)
					{
						freeLevels.Add(itemInfo.FreeGitItemInfo.Level);
					}
					else if (itemInfo.FreeGitItemInfo.LevelsRedeem != null)
					{
						foreach (LevelsRedeem levelsRedeem in itemInfo.FreeGitItemInfo.LevelsRedeem)
						{
							freeLevels.Add(levelsRedeem.Level);
						}
					}
				}

				if (itemInfo.BuyGitItemInfos == null)
				{
					continue;
				}

				foreach (BattlePassAwardItemInfo buyInfo in itemInfo.BuyGitItemInfos)
				{
					if (!buyInfo.IsAtOrBelowCurrentLevel || !buyInfo.IsLicense || buyInfo.IsReceived)
					{
						continue;
					}

					if (buyInfo.Level > 0)
					{
						// Purchased levels are added only when not already in the list.
						if (!buyLevels.Contains(buyInfo.Level))
						{
							buyLevels.Add(buyInfo.Level);
						}
					}
					else if (buyInfo.LevelsRedeem != null)
					{
						foreach (LevelsRedeem levelsRedeem in buyInfo.LevelsRedeem)
						{
							if (!buyLevels.Contains(levelsRedeem.Level))
							{
								buyLevels.Add(levelsRedeem.Level);
							}
						}
					}
				}
			}

			RedemptionItemsList freeLevelsList = new RedemptionItemsList();
			RedemptionItemsList buyLevelsList = new RedemptionItemsList();
			// Drops non-positive levels. For example, LevelsRedeem levels {0, 3} leave only [3].
			freeLevelsList.Levels = freeLevels.Where(level => level > 0).ToList();
			buyLevelsList.Levels = buyLevels.Where(level => level > 0).ToList();

			if (passTicketId != 0 && (freeLevelsList.Levels.Count > 0 || buyLevelsList.Levels.Count > 0))
			{
				WaitingEvent.Trigger(WaitingEventType.StartWaiting);
				Singleton<ClientSend>.Inst.PassticketRedeemAll(passTicketId, freeLevelsList, buyLevelsList);
				return true;
			}

			return false;
		}

	#region Optimize

		/// <summary>
		/// Per-instance cache handed to every Select lookup in this class.
		/// </summary>
		protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

		private bool ShouldSkipRefresh()
		{
			return _battlePassInfo == null
				|| _battlePassInfo.BattlePassTitleData == null
				|| _scrollRect == null;
		}

		private bool IsRefreshStopped()
		{
			// Compared as an exact string; a null info or any other Type means the full refill
			// path.
			return _battlePassInfo?.Type == "StopRefresh";
		}

		/// <summary>
		/// Last OriginalLevel that Refresh bound; -1 means none yet.
		/// </summary>
		private int _refreshedLevel = -1;
	#endregion
	}

	[Serializable]
	public class BattlePassInfo
	{
		/// <summary>
		/// Holding the value "StopRefresh" switches Refresh to rebind-only mode.
		/// </summary>
		public string Type;
		public string Rank;
		public PassTicketConf PassTicketConf;
		public BattlePassTitleData BattlePassTitleData;
		public List<BattlePassItemInfo> BattlePassItemInfos;
	}
	
	public class BattlePassTitleData
	{
		/// <summary>
		/// Used by Refresh as the rebind guard, and compared against MaxLevel to pin the scroll to
		/// the top.
		/// </summary>
		public int OriginalLevel;
		/// <summary>
		/// Kept as a string for display, and parsed with int.Parse in BattlePassView.Refresh to
		/// find the current level.
		/// </summary>
		public string Level = "";
		public int MaxLevel;
		public int CurrentExperience;
		public int TotalExperience;
		public string Time = "";
	}

	public class BattlePassTitleInfo : MonoBehaviour
	{
		private const string NodeTxtPassIconTime = "txt_PassIconTime";
		private const string NodeTxtPassIconLevel = "txt_PassIconLevel";
		private const string NodeTxtPassIconExperience = "txt_PassIconExperience";
		private const string NodeTxtGoToMission = "txt_GoToMission";
		private const string NodeImgPassExperience = "img_PassExperience";
		private const string NodeBtnGoToMission = "btn_GoToMission";
		private const string NodeBtnPassInstructions = "btn_PassInstructions";
		private const string NodeBtnLevelExpAdd = "bnt_LevelExpAdd";
		private const string LocalizationKeyTimePrefix = "44";
		private const string LocaleSuffixEn = "_en";
		private const float MaxExperience = 1.0f;
		public Action GoToMission;
		public Action PassInstructions;
		public Action LevelBuyExp;

		private string _level;
		private string _experience;
		private string _time;
		private float _currentExperience;
		/// <summary>
		/// Lower bound of the displayed fill, also added to each ratio. No shown code assigns it,
		/// so it stays at its default of 0.
		/// </summary>
		private float _fixedExperience;

		private Text _txtLevel;
		private Text _txtExperience;
		private Text _txtTime;
		private Text _txtGoToMission;
		private Image _imgExperience;

		/// <summary>
		/// Reset runs before InitializeUI, so its Refresh finds null widgets and only caches blank
		/// values; the widgets update on a later Refresh.
		/// </summary>
		public void Initialization()
		{
			Reset();
			InitializeUI();
		}

		/// <summary>
		/// Only caches strings and the fill amount; the widgets change when Refresh is called.
		/// </summary>
		public void SetData(BattlePassTitleData battlePassTitleData)
		{
			_level = battlePassTitleData.Level;
			_experience = $"{battlePassTitleData.CurrentExperience}/{battlePassTitleData.TotalExperience}";

			// Adds a space between the localized prefix and the time only when the image suffix is
			// the English one.
			string localePrefix = MonoSingleton<LocalizationMGR>.Inst.CurrentImageSuffix == LocaleSuffixEn ? " " : string.Empty;
			_time = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyTimePrefix) + localePrefix + battlePassTitleData.Time;
			SetImageExperience(battlePassTitleData.CurrentExperience, battlePassTitleData.TotalExperience);
		}

		public void Reset()
		{
			_currentExperience = _fixedExperience;
			// Empty data yields level "", experience "0/0", the time prefix alone, and a fill
			// equal to _fixedExperience.
			SetData(new BattlePassTitleData());
			Refresh();
		}

		public void Refresh()
		{
			if (_txtLevel != null)
			{
				_txtLevel.text = _level;
			}

			if (_txtExperience != null)
			{
				_txtExperience.text = _experience;
			}

			if (_imgExperience != null)
			{
				_imgExperience.fillAmount = _currentExperience;
			}

			if (_txtTime != null)
			{
				_txtTime.text = _time;
			}
		}

		private void InitializeUI()
		{
			_txtTime = Select(RootTransformCache, this.transform, NodeTxtPassIconTime).GetOrAddComponent<Text>();
			_txtLevel = Select(RootTransformCache, this.transform, NodeTxtPassIconLevel).GetOrAddComponent<Text>();
			_txtExperience = Select(RootTransformCache, this.transform, NodeTxtPassIconExperience).GetOrAddComponent<Text>();
			_txtGoToMission = Select(RootTransformCache, this.transform, NodeTxtGoToMission).GetOrAddComponent<Text>();
			_imgExperience = Select(RootTransformCache, this.transform, NodeImgPassExperience).GetOrAddComponent<Image>();
			Select(RootTransformCache, this.transform, NodeBtnGoToMission).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickGoToMission;
			Select(RootTransformCache, this.transform, NodeBtnPassInstructions).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickPassInstructions;
			Select(RootTransformCache, this.transform, NodeBtnLevelExpAdd).GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickLevelExpAdd;
		}

		// 假進度條：可見填充量 = 每級進度 + 假進度下限，超過 1.0 則夾在滿格。
		// 此為純顯示策略，不影響實際等級/經驗判定邏輯。
		private void SetImageExperience(float currentExperience, float totalExperience)
		{
			// For example, 30 of 120 experience with _fixedExperience 0 gives 0.25. A total of 0
			// gives just _fixedExperience, and any ratio is clamped to the range from
			// _fixedExperience to 1.
			float experienceRatio = (totalExperience > 0f ? currentExperience / totalExperience : 0f) + _fixedExperience;
			_currentExperience = Math.Min(Math.Max(_fixedExperience, experienceRatio), MaxExperience);
		}

		private void OnClickGoToMission()
		{
			GoToMission?.Invoke();
		}

		private void OnClickPassInstructions()
		{
			PassInstructions?.Invoke();
		}

		private void OnClickLevelExpAdd()
		{
		}

		/// <summary>
		/// Own cache, separate from the one BattlePassView keeps.
		/// </summary>
		protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
	}
}
