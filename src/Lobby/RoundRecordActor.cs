/*
 * Shows one round in the battle record list: the elapsed time, a win or lose badge and a
 * RecordItem row each for the local player and the opponent. Click handlers are bound once in
 * Initialize, while ConfigureCell refills the cell each time it is reused. Clicking the play node
 * opens a replay confirmation, and while it is open the position is MessageBox and BackEvent is
 * listened to. Confirming, cancelling or closing by back restores the BattleRecord position and
 * stops listening. The share button refreshes whenever SocietiesReportShareState changes while the
 * cell is enabled.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using PolyAndCode.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.UI;
using static Utility.MessageBox;

namespace Lobby
{
    /// <summary>
    /// Cell based view component: one "round" record (round id, both players' result + skills).
    /// (FormerlySerializedAs("user") / "enemy" are kept on the serialized fields to remain compatible with old prefabs.)
    /// </summary>
    public class RoundRecordActor : MonoBehaviour, ICell, IEventListener<BackEvent>
    {
        // 結果代碼（依 Json 檔規範）
        private const int ResultTypeLose = 0;
        private const int ResultTypeWin = 1;

        private const string NodePlayIconTip = "img_playIconTip";

        [FormerlySerializedAs("user")] [SerializeField] private RecordItem _user;
        [FormerlySerializedAs("enemy")] [SerializeField] private RecordItem _enemy;
        [FormerlySerializedAs("txt_Winner")] [SerializeField] private Text _txtWinner;
        [FormerlySerializedAs("txt_Date")] [SerializeField] private Text _txtDate;
        [FormerlySerializedAs("img_lose")] [SerializeField] private GameObject _imgLose;
        [FormerlySerializedAs("img_win")] [SerializeField] private GameObject _imgWin;
        [FormerlySerializedAs("img_play")] [SerializeField] private RectTransform _imgPlay;

        // 社團戰績分享（prefab 可選）
        [SerializeField] private GameObject _btnShare;
        [SerializeField] private Text _txtShare;

        private UserRecordList _userRecordList;
        private int _cellIdx;
        private bool _clickBound;

        /// <summary>
        /// Subscribing only while enabled keeps pooled, disabled cells from reacting to share
        /// changes; the immediate refresh catches up on anything missed meanwhile.
        /// </summary>
        private void OnEnable()
        {
            SocietiesReportShareState.OnChanged += RefreshShareButton;
            RefreshShareButton();
        }

        private void OnDisable()
        {
            SocietiesReportShareState.OnChanged -= RefreshShareButton;
        }

        // 點擊事件只綁定一次，跨 recycle 保留，避免重複綁定
        public void Initialize(UserRecordList info, LoopScrollRect parentScrollRect)
        {
            // The record is updated on every call, even when the handlers are already bound.
            _userRecordList = info;
            if (_clickBound)
            {
                return;
            }
            _clickBound = true;

            // A node named img_playIconTip takes the click if present; otherwise the serialized
            // _imgPlay does.
            RectTransform playTarget = FindDescendantRect(NodePlayIconTip);
            if (playTarget == null)
            {
                playTarget = _imgPlay;
            }
            if (playTarget != null)
            {
                playTarget.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCheckRoundRecord;
            }
            if (_btnShare != null)
            {
                _btnShare.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickShare;
            }
        }

        private void OnClickShare()
        {
            if (_userRecordList == null)
            {
                return;
            }
            // Shares whichever round is currently assigned to this cell, which changes as the cell
            // is reused.
            SocietiesReportShareState.Send(_userRecordList.RoundID);
        }

        private RectTransform FindDescendantRect(string name)
        {
            RectTransform[] rects = GetComponentsInChildren<RectTransform>(true);
            for (int i = 0; i < rects.Length; i++)
            {
                if (rects[i].name == name)
                {
                    return rects[i];
                }
            }
            return null;
        }

        private void RefreshShareButton()
        {
            // With no record assigned yet, round 0 is passed.
            SocietiesReportShareButton.Apply(_btnShare, _txtShare, _userRecordList != null ? _userRecordList.RoundID : 0);
        }

        public void ConfigureCell(UserRecordList info, int cellIndex)
        {
            _userRecordList = info;
            _cellIdx = cellIndex;
            RefreshShareButton();

            _txtDate.text = BattleRecordElapsedText.Format(info.CreateTime);
            // Both sides and both badges are cleared first so a reused cell keeps nothing from its
            // previous round; only players present in info turn them back on.
            _imgLose.SetActive(false);
            _imgWin.SetActive(false);
            _user.gameObject.SetActive(false);
            _enemy.gameObject.SetActive(false);

            foreach (var player in info.Players)
            {
                // A player is the local one when its Account equals the cached self account; any
                // other player fills the opponent row.
                bool isSelf = player.Account == CacheData.Inst.SelfInfo.Account;
                if (isSelf)
                {
                    _user.gameObject.SetActive(true);
                    _user.SetPlayerInfo(player);
                    switch (player.ResultType)
                    {
                        case ResultTypeLose:
                            _imgLose.SetActive(true);
                            _imgWin.SetActive(false);
                            break;
                        case ResultTypeWin:
                            _imgLose.SetActive(false);
                            _imgWin.SetActive(true);
                            break;
                        // Result codes other than 0 and 1 show neither badge.
                        default:
                            _imgLose.SetActive(false);
                            _imgWin.SetActive(false);
                            break;
                    }
                }
                else
                {
                    _enemy.gameObject.SetActive(true);
                    _enemy.SetPlayerInfo(player);
                }
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            // Closing the dialog by back does the same cleanup as Cancel.
            if (events.Type == BackEventType.CloseMessageBox)
            {
                CacheData.Inst.EnterRecord = false;
                CacheData.Inst.SetNowPosition(NowPosition.BattleRecord);

                EventMGR.UnSubscribe<BackEvent>(this);
            }
        }

        private static string ReplayConfirmContent
        {
            get { return LocalizationMGR.Inst.GetLocalizedString("458"); }
        }

        private void OnCheckRoundRecord()
        {
            OnCheckRoundRecordAsync().Forget();
        }

        private async UniTaskVoid OnCheckRoundRecordAsync()
        {
            // The round ID is read before the await, so a cell reassigned while the dialog is open
            // still requests the round that was clicked.
            int roundID = _userRecordList.RoundID;
            EventMGR.Subscribe<BackEvent>(this);
            CacheData.Inst.SetNowPosition(NowPosition.MessageBox);
            BoxResult result = await BaseServiceLocator.Inst.GetService<CanvasMessageBox>().ShowSubmitWindowResult(
                "",
                ReplayConfirmContent,
                LocalizationMGR.Inst.GetLocalizedString("14"),
                LocalizationMGR.Inst.GetLocalizedString("71"));

            if (result == BoxResult.Confirm)
            {
                CacheData.Inst.SetNowPosition(NowPosition.BattleRecord);
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, true);
                // The waiting indicator starts, then the review request is sent with a one-element
                // list holding this round.
                ClientSend.Inst.BattleReviewDetail(new List<int>(new int[] { roundID }));

                EventMGR.UnSubscribe<BackEvent>(this);
            }

            // Unlike Confirm, Cancel also clears EnterRecord; any other result changes nothing
            // here.
            if (result == BoxResult.Cancel)
            {
                CacheData.Inst.EnterRecord = false;
                CacheData.Inst.SetNowPosition(NowPosition.BattleRecord);

                EventMGR.UnSubscribe<BackEvent>(this);
            }
        }
    }
}
