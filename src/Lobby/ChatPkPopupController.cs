/*
 * Drives a popup with three actions for the current private-chat partner: view profile, invite to
 * a battle, and add to blacklist. Bind looks up the buttons and their highlight images under the
 * panel and hooks up the clicks. SetPartnerContext stores the partner the actions target.
 * ShowNearIcon or ShowBelowRight place the panel next to an anchor and open it together with the
 * click-blocking layer. Each click handler clears all highlights, lights its own, and then either
 * acts and closes the panel or returns early. Bind must run before a show, because the show
 * returns when the panel is unset, and the partner context should be set before a show so the
 * invite button's enabled state matches the partner.
 */
using Utility;
using Utility.Extensions;
using Utility.Singleton;
using Utility.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 聊天室 PK 弹窗控制器
    /// 职责：按当前私聊好友上下文刷新「查看」「好友约战」「加入黑名单」三个按钮的点击反馈
    /// 点击遮罩即收起面板，这里只做按钮可用性与点击高亮
    /// </summary>
    public class ChatPkPopupController
    {
        // ===== 绑定的 UI 节点 =====
        // 按钮与高亮图在 Bind(...) 时按节点名从 pkObj 下查找
        private GameObject _pkObj;
        /// <summary>
        /// Blocking layer that is shown and hidden together with the panel; clicking it closes the
        /// panel through Hide.
        /// </summary>
        private GameObject _pkBlock;
        private Button _pkBtnViewInfo;
        private Button _pkBtnBattleInvite;
        private Button _pkBtnAddBlack;
        /// <summary>
        /// Highlight images, one under each button; at most one is active at a time, because every
        /// click handler, every show and Bind call ResetClickIcons first.
        /// </summary>
        private GameObject _pkImgViewInfoClick;
        private GameObject _pkImgBattleInviteClick;
        private GameObject _pkImgAddBlackClick;

        // 当前私聊对象上下文
        private int _currentPrivatePlayerId;
        private string _partnerNickname = string.Empty;
        private int _partnerIcon;
        private string _partnerAccount = string.Empty;

        /// <summary>
        /// Can be called again on the same objects: each button's listeners are removed before the
        /// handler is added, so handlers do not stack, and the block's OnClickCall is overwritten
        /// rather than appended.
        /// </summary>
        public void Bind(GameObject pkObj, GameObject pkBlock)
        {
            _pkObj = pkObj;
            _pkBlock = pkBlock;

            if (_pkBlock != null)
            {
                _pkBlock.GetOrAddComponent<ClickEventWithSound>().OnClickCall = Hide;
            }

            if (_pkObj == null)
            {
                return;
            }

            Transform root = _pkObj.transform;
            // Transform.Find with a plain name only looks at direct children; a missing node
            // leaves its button or highlight null, and every later use checks for null, so that
            // action does nothing.
            Transform trViewInfo = root.Find("btn_ViewInfo");
            Transform trBattleInvite = root.Find("btn_BattleInvite");
            Transform trAddBlack = root.Find("btn_AddBlackClick");

            _pkBtnViewInfo = trViewInfo != null ? trViewInfo.GetComponent<Button>() : null;
            _pkBtnBattleInvite = trBattleInvite != null ? trBattleInvite.GetComponent<Button>() : null;
            _pkBtnAddBlack = trAddBlack != null ? trAddBlack.GetComponent<Button>() : null;

            // Highlight images are looked up under their own buttons, not under the panel root.
            _pkImgViewInfoClick = trViewInfo != null ? trViewInfo.Find("img_ViewInfoClick")?.gameObject : null;
            _pkImgBattleInviteClick = trBattleInvite != null ? trBattleInvite.Find("img_BattleInviteClick")?.gameObject : null;
            _pkImgAddBlackClick = trAddBlack != null ? trAddBlack.Find("img_AddBlackClick")?.gameObject : null;

            if (_pkBtnViewInfo != null)
            {
                _pkBtnViewInfo.onClick.RemoveAllListeners();
                _pkBtnViewInfo.onClick.AddListener(OnViewInfoClicked);
            }

            if (_pkBtnBattleInvite != null)
            {
                _pkBtnBattleInvite.onClick.RemoveAllListeners();
                _pkBtnBattleInvite.onClick.AddListener(OnBattleInviteClicked);
            }

            if (_pkBtnAddBlack != null)
            {
                _pkBtnAddBlack.onClick.RemoveAllListeners();
                _pkBtnAddBlack.onClick.AddListener(OnAddBlackClicked);
            }

            // 初始进来默认全部关掉
            ResetClickIcons();
        }

        /// <summary>
        /// Only stores the values and does not refresh an open panel; the invite button's
        /// interactable state is recomputed on the next show.
        /// </summary>
        public void SetPartnerContext(int currentPrivatePlayerId, string partnerNickname, int partnerIcon, string partnerAccount)
        {
            _currentPrivatePlayerId = currentPrivatePlayerId;
            // Null strings are stored as empty, so the view and blacklist handlers only need an
            // IsNullOrEmpty check.
            _partnerNickname = partnerNickname ?? string.Empty;
            _partnerIcon = partnerIcon;
            _partnerAccount = partnerAccount ?? string.Empty;
        }

        /// <summary>
        /// 把面板放到头像图标旁边：以图标的右上角为基准，面板整体落在其右下方
        /// （按面板自身 rect 尺寸的一半做偏移）。
        /// </summary>
        public void ShowNearIcon(RectTransform iconRect)
        {
            ShowAligned(iconRect, false);
        }

        /// <summary>
        /// 和 <see cref="ShowNearIcon"/> 走同一条路：以锚点的右下角为基准，popup
        /// 整个落在锚点下方、右缘与锚点右缘重合。
        /// </summary>
        public void ShowBelowRight(RectTransform anchorRect)
        {
            ShowAligned(anchorRect, true);
        }

        /// <summary>
        /// Runs the same path as a tap on the invite button, including the invitable and cooldown
        /// checks and the highlight.
        /// </summary>
        public void InviteBattle()
        {
            OnBattleInviteClicked();
        }

        /// <param name="alignBelowRight">false：以锚点的<b>右上角</b>为基准，popup 向右下展开。
        /// true：以锚点的<b>右下角</b>为基准，popup 向左下展开。</param>
        private void ShowAligned(RectTransform iconRect, bool alignBelowRight)
        {
            // In each of these early returns the panel stays hidden; the same happens when the
            // screen point does not map onto the parent's plane below.
            if (_pkObj == null || iconRect == null)
            {
                return;
            }

            RectTransform pkRect = _pkObj.GetComponent<RectTransform>();
            if (pkRect == null)
            {
                return;
            }

            RectTransform targetParent = pkRect.parent as RectTransform;
            if (targetParent == null)
            {
                return;
            }

            Canvas sourceCanvas = pkRect.GetComponentInParent<Canvas>();
            // A Screen Space Overlay canvas needs a null camera for the screen and world
            // conversions; other render modes use the canvas camera.
            Camera cam = sourceCanvas != null && sourceCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? sourceCanvas.worldCamera
                : null;

            // iconRect 的世界坐标四角: [0]=左下 [1]=左上 [2]=右上 [3]=右下
            Vector3[] corners = new Vector3[4];
            iconRect.GetWorldCorners(corners);
            // Corner index 2 is top-right and 3 is bottom-right; going through screen space lets
            // the anchor sit under a different parent or canvas than the panel.
            Vector2 anchorScreen = RectTransformUtility.WorldToScreenPoint(cam, corners[alignBelowRight ? 3 : 2]);

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(targetParent, anchorScreen, cam, out Vector2 localPoint))
            {
                return;
            }

            Vector2 size = pkRect.rect.size;
            // Offsets by half the panel size from the anchor point. For example, an anchor at
            // local (100, 50) and a 200 x 80 panel give (200, 10), or (0, 10) when alignBelowRight
            // is true; with a centred pivot this puts the panel below and right of the point, or
            // below it with its right edge on the point.
            pkRect.anchoredPosition = new Vector2(
                localPoint.x + (alignBelowRight ? -size.x : size.x) * 0.5f,
                localPoint.y - size.y * 0.5f);
            // Clears highlights left from the last open and re-checks the invite button on every
            // show, since the partner's online and fighting state can change between opens.
            ResetClickIcons();
            if (_pkBtnBattleInvite != null)
            {
                _pkBtnBattleInvite.interactable = IsInvitableFriend(_currentPrivatePlayerId);
            }
            if (_pkBlock != null)
            {
                _pkBlock.SetActive(true);
            }
            _pkObj.SetActive(true);
        }

        /// <summary>
        /// Each object is null-checked, so this works before Bind and after a partial bind.
        /// </summary>
        public void Hide()
        {
            if (_pkObj != null)
            {
                _pkObj.SetActive(false);
            }
            if (_pkBlock != null)
            {
                _pkBlock.SetActive(false);
            }
        }

        private void ResetClickIcons()
        {
            if (_pkImgViewInfoClick != null)
            {
                _pkImgViewInfoClick.SetActive(false);
            }
            if (_pkImgBattleInviteClick != null)
            {
                _pkImgBattleInviteClick.SetActive(false);
            }
            if (_pkImgAddBlackClick != null)
            {
                _pkImgAddBlackClick.SetActive(false);
            }
        }

        private void OnViewInfoClicked()
        {
            ResetClickIcons();
            if (_pkImgViewInfoClick != null)
            {
                _pkImgViewInfoClick.SetActive(true);
            }

            // 打开当前私聊对象的 user profile，回调里按账号上报统计
            string partnerAccount = _partnerAccount;
            // The account is copied to a local before Hide and captured by the callback, so the
            // report uses the partner from click time; with no account, the highlight stays on and
            // the panel stays open.
            if (string.IsNullOrEmpty(partnerAccount))
            {
                return;
            }

            // 这里立刻收起面板——避免面板还留着、详情界面压在上层。
            Hide();

            // The statistics call runs only in the callback passed to CloneUserProfile, after the
            // panel has already been hidden.
            LobbyCreate.Inst.CloneUserProfile(() =>
            {
                ClientSend.Inst.ResultStatistics(partnerAccount, 0, "FriendDetail");
            });
        }

        /// <summary>好友是否可被邀请约战：在线且没在 PK 中。给 ChatList / FriendDetail 的约战按钮复用，
        /// 避免各处重复写一遍「在线 && !战斗中」。</summary>
        public static bool IsInvitableFriend(int playerId)
        {
            // A missing cache or friend list gives false. The first entry with a matching PlayerID
            // decides; a player not in the list, including the unset ID 0 unless a friend has that
            // ID, is not invitable.
            System.Collections.Generic.List<FriendPlayerInfo> List = CacheData.Inst?.FriendListInfo?.FriendList;
            if (List == null)
            {
                return false;
            }
            for (int i = 0; i < List.Count; i++)
            {
                FriendPlayerInfo info = List[i];
                if (info != null && info.PlayerID == playerId)
                {
                    return info.IsOnline && !info.IsFightting;
                }
            }
            return false;
        }

        private void OnBattleInviteClicked()
        {
            ResetClickIcons();
            // Read once, so the callback below invites and cools down this player even if
            // SetPartnerContext changes the partner before the invite popup loads.
            int playerId = _currentPrivatePlayerId;
            // 没选好友 / 不在线 / 在 PK 中 / 冷却中 都不弹出邀请界面
            if (!IsInvitableFriend(playerId) || FriendItem.IsInviteCoolingDown(playerId))
            {
                // A blocked invite closes the panel without lighting the highlight or opening
                // anything.
                Hide();
                return;
            }

            if (_pkImgBattleInviteClick != null)
            {
                _pkImgBattleInviteClick.SetActive(true);
            }

            // 等邀请弹框加载出来后再触发邀请事件
            BaseCreate.Inst.CloneInviteFriendPK(() =>
            {
                // The cooldown is marked here, after the ShowInvite event fires, not at click
                // time.
                BaseService.InviteFriendPKEvent.Trigger(BaseService.InviteFriendPKEventType.ShowInvite, playerId);
                // 进入邀请冷却
                FriendItem.MarkInviteCooldown(playerId);
                Hide();
                // 邀请框弹出后把聊天大界面也关掉
                CanvasChat canvasChat = MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasChat>();
                // If the chat canvas service is not registered, the null-conditional call skips
                // it.
                canvasChat?.HideCanvas();
            });
        }

        /// <summary>
        /// Sends the blacklist request by account name and closes the panel without waiting for a
        /// reply; an empty account returns with the highlight on and the panel still open.
        /// </summary>
        private void OnAddBlackClicked()
        {
            ResetClickIcons();
            if (_pkImgAddBlackClick != null)
            {
                _pkImgAddBlackClick.SetActive(true);
            }

            // 按账号名加黑名单，加完直接收掉面板
            string partnerAccount = _partnerAccount;
            if (string.IsNullOrEmpty(partnerAccount))
            {
                return;
            }

            ClientSend.Inst.BlacklistAdd(partnerAccount);

            Hide();
        }
    }
}
