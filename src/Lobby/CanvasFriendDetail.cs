/*
 * Friend detail popup showing nickname, account, a full-body skin image and a scrolling list of
 * per-mode statistics. BaseUIController lifecycle hooks find nodes, wire the background, copy and
 * blacklist buttons, subscribe to FriendDetailEvent, and hide the canvas at start.
 * SetFriendDetailInfo stores the account, fills labels and icon, and requests score-rank
 * statistics. SetModeStatistics fills the list. Copy and blacklist both act on the account stored
 * by SetFriendDetailInfo. Of the event types, only Hide acts here.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
	/// <summary>
	/// 「好友詳情」彈出頁：內含 ScoreRankStatistics 不同模式戰績捲動列表（InfoLayoutScrollInitialize）。
	/// 收到 FriendDetailEvent(Hide) 時隱藏。
	/// </summary>
	public class CanvasFriendDetail : BaseUIController, IEventListener<FriendDetailEvent>, IEventBase
	{
		private const string NODE_NICK_NAME = "txt_NickName";
		private const string NODE_ACCOUNT = "txt_Account";
		private const string NODE_USER_ICON = "img_UserIcon";
		private const string NODE_BTN_COPY = "btn_Copy";
		private const string NODE_BTN_ADD_BLACK = "btn_AddBlack";
		private const string NODE_BACKGROUND = "Img_Background";
		private const string NODE_INFO_LOOP_SCROLL = "LoopScrollRect";
		private const string SCORE_RANK_SOURCE = "FriendDetail";
		private const string KEY_COPY_TIP = "457";
		private const string PLACEHOLDER_NOT_AVAILABLE = "-";
		/// <summary>
		/// Per-skin Y positions for the full-body image are shared with CanvasUserProfile.
		/// </summary>
		private static Dictionary<int, float> FullBodyIconYBySkin => CanvasUserProfile.FullBodyIconYBySkin;
		private Text _txtNickName;
		private Text _txtAccount;
		private Button _btnCopy;
		private Button _btnAddBlack;
		private Image _imgUserIcon;
		private float _imgUserIconDefaultY;
		private InfoLayoutScrollInitialize _infoScrollInitializer;
		private string _account;

		public void OnEventTrigger(FriendDetailEvent events)
		{
			switch (events.Type)
			{
				// These types are accepted but do nothing in this listener.
				case FriendDetailEventType.Create:
				case FriendDetailEventType.SetFriendDetailInfo:
				case FriendDetailEventType.SetModeStatistics:
					break;
				case FriendDetailEventType.Hide:
					HideCanvas();
					break;
			}
		}

		public override void HideCanvas()
		{
			base.HideCanvas();
			// The statistics list is emptied so a reopened popup does not show the previous
			// player's rows.
			if (_infoScrollInitializer != null)
			{
				_infoScrollInitializer.SetListBank(new List<ScoreRankStatisticsItem>());
			}
		}

		protected override void InitializeUI()
		{
			base.InitializeUI();
			// A missing node leaves its field null; the helpers below check for null before use.
			_txtNickName = Utilities.Select(RootTransformCache, transform, NODE_NICK_NAME)?.GetComponent<Text>();
			_txtAccount = Utilities.Select(RootTransformCache, transform, NODE_ACCOUNT)?.GetComponent<Text>();
			_imgUserIcon = Utilities.Select(RootTransformCache, transform, NODE_USER_ICON)?.GetComponent<Image>();
			// The prefab's Y position is kept as the fallback for skins with no entry in
			// FullBodyIconYBySkin.
			if (_imgUserIcon != null) _imgUserIconDefaultY = _imgUserIcon.rectTransform.anchoredPosition.y;
			_btnCopy = Utilities.Select(RootTransformCache, transform, NODE_BTN_COPY)?.GetComponent<Button>();
			_btnAddBlack = Utilities.Select(RootTransformCache, transform, NODE_BTN_ADD_BLACK)?.GetComponent<Button>();
			var scrollObj = Utilities.Select(RootTransformCache, transform, NODE_INFO_LOOP_SCROLL);
			_infoScrollInitializer = scrollObj != null ? scrollObj.GetComponent<InfoLayoutScrollInitialize>() : null;
			if (_infoScrollInitializer != null)
			{
				_infoScrollInitializer.Initialize();
			}
			var detailArea = Utilities.Select(RootTransformCache, transform, "ScaledContentWrapper");
			if (detailArea != null)
			{
				CloseHintFlash.AttachIn(detailArea.transform);
			}
		}

		protected override void InitializeUIClickEvent()
		{
			base.InitializeUIClickEvent();
			Utilities.Select(RootTransformCache, transform, NODE_BACKGROUND)
				.AddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
			if (_btnCopy != null)
			{
				_btnCopy.onClick.AddListener(OnCopy);
			}
			if (_btnAddBlack != null)
			{
				_btnAddBlack.onClick.AddListener(OnAddBlack);
			}
		}

		protected override void RegisterEvent()
		{
			base.RegisterEvent();
			EventMGR.Subscribe<FriendDetailEvent>(this);
		}

		protected override void UnregisterEvent()
		{
			base.UnregisterEvent();
			EventMGR.UnSubscribe<FriendDetailEvent>(this);
		}

		protected override void InitializeData()
		{
			base.InitializeData();
			HideCanvas();
		}

		private void OnCopy()
		{
			TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(KEY_COPY_TIP));
			GUIUtility.systemCopyBuffer = _account;
		}

		private void OnAddBlack()
		{
			// With no account recorded, no blacklist request is sent and the popup stays open.
			if (string.IsNullOrEmpty(_account))
			{
				return;
			}
			Singleton<ClientSend>.Inst.BlacklistAdd(_account);
			HideCanvas();
		}

		private void SetFriendDetailInfo(ResultStatisticsInfo info)
		{
			if (info == null)
			{
				return;
			}
			_account = info.PlayerAccount;
			SetText(_txtNickName, info.PlayerNickname);
			SetText(_txtAccount, info.PlayerAccount);
			UpdateIcon(info.PlayerIcon);
			// Once the labels are filled, statistics for the same account are requested with
			// source "FriendDetail".
			Singleton<ClientSend>.Inst.ScoreRankStatistics(info.PlayerAccount, 0, SCORE_RANK_SOURCE);
		}

		private void SetModeStatistics(ScoreRankStatisticsInfo info)
		{
			if (_infoScrollInitializer == null)
			{
				return;
			}
			// The statistics are copied into a new list; a null info or null Statistics gives an
			// empty list, which clears the scroll.
			var list = info?.Statistics != null
				? new List<ScoreRankStatisticsItem>(info.Statistics)
				: new List<ScoreRankStatisticsItem>();
			_infoScrollInitializer.SetListBank(list);
		}

		private void UpdateIcon(int icon)
		{
			if (Singleton<CharacterTable>.Inst.FindSkinByID(icon) == 0 || _imgUserIcon == null)
			{
				return;
			}
			// The image stays hidden until the new sprite arrives, so the old sprite at its old
			// position does not show.
			_imgUserIcon.gameObject.SetActive(false);
			Singleton<ResourceService>.Inst.GetSkinFullBodySprite(icon.ToString(), sprite =>
			{
				if (_imgUserIcon == null)
				{
					return;
				}
				_imgUserIcon.sprite = sprite;
				// Colour is reset to opaque white.
				_imgUserIcon.color = new Color32(255, 255, 255, 255);
				// If the skin ID has an entry, that Y is used; otherwise the image goes back to
				// the saved default Y.
				float y = FullBodyIconYBySkin.TryGetValue(icon, out var specYOffset)
					? specYOffset : _imgUserIconDefaultY;
				var rect = _imgUserIcon.rectTransform;
				rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y);
				_imgUserIcon.gameObject.SetActive(true);
			});
		}

		private void SetText(Text label, string value)
		{
			if (label != null)
			{
				// A null value is shown as "-".
				label.text = value ?? PLACEHOLDER_NOT_AVAILABLE;
			}
		}

	}
}
