/*
 * Shows the top-bar currency badges, one WalletActor per currency. A WalletUpdate event makes all
 * seven actors reread their amounts. WalletRefresh hides every badge, then shows only the set for
 * CacheData's current NowPosition, and hides the whole canvas for positions not listed. The skin
 * badge is the only one that moves: on the skin shop it takes the gold badge's horizontal slot,
 * and ResetAll returns it to the position recorded the first time it was placed.
 */
using System;
using Utility;
using Utility.Event;
using Utility.Singleton;
using UnityEngine;

namespace Lobby
{
    public class CanvasUserWallet : BaseUIController, IEventListener<WalletEvent>
    {
        [SerializeField]
        private WalletActor _goldWalletActor;

        [SerializeField]
        private WalletActor _diamondWalletActor;

        [SerializeField]
        private WalletActor _ticketDefaultWalletActor;

        [SerializeField]
        private WalletActor _ticketEventWalletActor;

        [SerializeField]
        private WalletActor _etherWalletActor;

        [SerializeField]
        private WalletActor _skinWalletActor;

        [SerializeField]
        private WalletActor _sp1WalletActor;

        [SerializeField]
        private TopUISafeAreaActor _topSafeAreaActor;

        /// <summary>
        /// Recorded on the first PlaceSkinFrameAtLeftSlot call, which always comes through ResetAll
        /// with false, so it holds the unmoved position.
        /// </summary>
        private Vector2 _skinFrameDefaultPos;
        /// <summary>
        /// Marks that the default is recorded, since a Vector2 has no empty value to test.
        /// </summary>
        private bool _hasSkinFrameDefaultPos;

        public void OnEventTrigger(WalletEvent events)
        {
            switch (events.Type)
            {
                case WalletEventType.WalletUpdate:
                    // Only the amounts change here; which badges are visible stays as it was.
                    _goldWalletActor.UpdateAmount();
                    _diamondWalletActor.UpdateAmount();
                    _ticketDefaultWalletActor.UpdateAmount();
                    _ticketEventWalletActor.UpdateAmount();
                    _etherWalletActor.UpdateAmount();
                    _skinWalletActor.UpdateAmount();
                    _sp1WalletActor.UpdateAmount();
                    break;

                case WalletEventType.WalletRefresh:
                    WalletRefresh();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
        }
        public override void HideCanvas()
        {
            base.HideCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _topSafeAreaActor.ApplyNotchOffsetToUserFrame();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<WalletEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<WalletEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            ShowCanvas();
            ResetAll();
        }

        private void WalletRefresh()
        {
            // Hides every badge and restores the skin frame first, so badges from the previous
            // screen do not linger.
            ResetAll();

            switch (CacheData.Inst.GetNowPosition())
            {
                case NowPosition.Lobby:
                case NowPosition.Mail:
                case NowPosition.MailDetail:
                case NowPosition.Announcement:
                case NowPosition.Ranking:
                case NowPosition.MailGetItem:
                    // On the lobby-group screens, the whole bar hides while the societies info
                    // panel is open.
                    if (CanvasSocietiesInfo.IsOpened) HideCanvas();
                    else
                    {
                        _goldWalletActor.Show(canBuy: true);
                        _diamondWalletActor.Show(canBuy: true);
                        ShowCanvas();
                    }
                    break;

                case NowPosition.ShopDefault:
                    _goldWalletActor.Show(canBuy: false);
                    _diamondWalletActor.Show(canBuy: false);
                    ShowCanvas();
                    break;

                case NowPosition.ShopSkin:
                    PlaceSkinFrameAtLeftSlot(true);    // Skin Shop: Black Diamonds takes the left band cell.
                    _diamondWalletActor.Show(false);
                    _skinWalletActor.Show(false);
                    ShowCanvas();
                    break;

                case NowPosition.GachaDefault:
                    _diamondWalletActor.Show(false);
                    _ticketDefaultWalletActor.Show(false);
                    ShowCanvas();
                    break;

                case NowPosition.GachaEvent:
                    _diamondWalletActor.Show(false);
                    _ticketEventWalletActor.Show(false);
                    ShowCanvas();
                    break;

                case NowPosition.EtherWorkshop:
                    _etherWalletActor.Show(false);
                    ShowCanvas();
                    break;

                case NowPosition.CharacterInfo:
                    _goldWalletActor.Show(canBuy: false);
                    _diamondWalletActor.Show(canBuy: false);
                    ShowCanvas();
                    break;

                case NowPosition.CharacterSkin:
                    _skinWalletActor.Show(false);
                    ShowCanvas();
                    break;

                case NowPosition.SP1:
                    _sp1WalletActor.Show(false);
                    ShowCanvas();
                    break;

                // Any unlisted position hides the canvas, with all badges already hidden.
                default:
                    HideCanvas();
                    break;
            }
        }

        private void ResetAll()
        {
            _goldWalletActor.Hide();
            _diamondWalletActor.Hide();
            _ticketDefaultWalletActor.Hide();
            _ticketEventWalletActor.Hide();
            _etherWalletActor.Hide();
            _skinWalletActor.Hide();
            _sp1WalletActor.Hide();

            PlaceSkinFrameAtLeftSlot(false);
        }

        // Skin Shop has no Gold Coin badge; its frame takes the leftover band cell.
        private void PlaceSkinFrameAtLeftSlot(bool leftSlot)
        {
            // Passing null clears the hint side when the badge goes back to its own slot.
            _skinWalletActor.SetHintSide(leftSlot ? Utility.HideSide.Left : (Utility.HideSide?)null);

            var skinRect = _skinWalletActor.transform as RectTransform;
            var goldRect = _goldWalletActor.transform as RectTransform;
            if (skinRect == null || goldRect == null) return;

            if (!_hasSkinFrameDefaultPos)
            {
                _skinFrameDefaultPos = skinRect.anchoredPosition;
                _hasSkinFrameDefaultPos = true;
            }

            // Only X is taken from the gold badge, and Y keeps the default: gold at (-300, 0) with
            // a default of (120, -8) gives (-300, -8).
            skinRect.anchoredPosition = leftSlot
                ? new Vector2(goldRect.anchoredPosition.x, _skinFrameDefaultPos.y)
                : _skinFrameDefaultPos;
        }
    }
}
