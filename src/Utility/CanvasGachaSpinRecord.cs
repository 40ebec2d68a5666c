using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using static Utility.Other.Utilities;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasGachaSpinRecord : BaseUIController, IEventListener<LobbyEvent>, IEventListener<BackEvent>
    {
        private Text _txtRecordTitle;
        private Text _txtPage;
        private Text _txtInfo;
        private Text _txtItemName;
        private Text _txtItemCount;
        private Text _txtItemDate;
        private Text _txtDicTitle;
        private List<SpinRecordItem> _spinRecordItems = new List<SpinRecordItem>();
        private List<GachaRecordDataList> _listData = new List<GachaRecordDataList>();

        private int _nowPage;
        private int _maxPage;

        [SerializeField] private Character _character;
        private BackgroundCloseActor _backgroundCloseActor;
        private int _showVersion;
        private bool _isClosing;

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type == BackEventType.CloseGachaSpinRecord) OnClose();
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.OpenCallback:
                    // Hides at once without the scale-out animation.
                    HideCanvas();
                    break;
                case LobbyEventType.SpinRecord:
                {
                    // Records are shown only while the lobby is on the gacha screen.
                    if (CacheData.Inst.NowLobbyTarget != LobbyTarget.Gacha) return;
                    // Record events that arrive while the close animation runs are dropped, so the
                    // popup does not reopen mid-close.
                    if (_isClosing) return;

                    foreach (var item in _spinRecordItems) item.Reset();

                    _listData = new List<GachaRecordDataList>();
                    foreach (var item in events.GachaUserRecordInfo.SpinRecord)
                    {
                        var data = new GachaRecordDataList();
                        // The server time is in Unix milliseconds and is shown in the device's
                        // local time zone.
                        var time = DateTimeOffset.FromUnixTimeMilliseconds(item.Time).LocalDateTime;

                        data.Count = item.Count;

                        switch (item.PrizeType)
                        {
                            case "SkillCurrency":
                            {
                                var skill = SkillTable.Inst.FindDataByID(item.TargetID);
                                // Records whose table entry is missing, or whose prize type is
                                // unknown, are skipped, so they never count toward pages.
                                if (skill == null) continue;

                                data.SkinName = SkillTipTable.Inst.FindName(item.TargetID, skill.SKILL_LEVEL);
                                data.Rarity = skill.RARITY;
                                // The newline puts the date and the time on separate lines in the
                                // row.
                                data.DateTime = $"{time:yyyy-MM-dd\nHH:mm:ss}";
                            }
                                break;
                            case "SkillEther":
                            {
                                var ether = ItemTable.Inst.FindDataByType("SkillEther", $"{item.TargetID}");
                                if (ether == null) continue;

                                data.SkinName = LocalizationMGR.Inst.GetLocalizedString(ether.MESSAGE_ID ?? "");
                                data.Rarity = "";
                                data.DateTime = $"{time:yyyy-MM-dd\nHH:mm:ss}";
                            }
                                break;
                            case "CharacterID":
                            {
                                var character = CharacterTable.Inst.FindDataByID(item.TargetID);
                                if (character == null) continue;
                                data.SkinName = LocalizationMGR.Inst.GetLocalizedString($"{character.CHARACTERS_NAME_ID}");
                                data.Rarity = "";
                                data.DateTime = $"{time:yyyy-MM-dd\nHH:mm:ss}";
                            }
                                break;
                            default:
                                continue;
                        }

                        _listData.Add(data);
                    }

                    if (_listData.Count > 0)
                    {
                        // Page count rounds up, so 23 records give 3 pages.
                        var divinded = (_listData.Count / 10f);
                        _maxPage = (int)Math.Ceiling(divinded);
                        if (_maxPage > 0) _nowPage = 1;
                        SetPageData();
                    }
                    else
                    {
                        // An empty history still reads 1/1, with all rows cleared above.
                        _nowPage = 1;
                        _maxPage = 1;
                    }

                    SetPage();

                    ShowCanvas();
                    _backgroundCloseActor.OpenBackgroundClose();
                    break;
                }
                default:
                    break;
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            _showVersion++;
            if(_txtDicTitle != null)
                _txtDicTitle.text = LocalizationMGR.Inst.GetLocalizedString("8325");

            // Restarts the character's scale-in on every show.
            foreach (var item in _character.FindModules<CharacterScale>())
            {
                item.ResetModule();
                item.DoScale(null);
            }
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            foreach (var item in _character.FindModules<CharacterScale>())
            {
                item.ResetModule();
            }
        }
        
        /// <summary>
        /// Plays the scale-out animation, then hides after 300 ms, but only if the popup was not
        /// shown again meanwhile. Both this method and ShowCanvas bump _showVersion, so a reopen
        /// during the delay makes the stored version stale and cancels the hide.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas()
        {
            if (_isClosing) return;
            _isClosing = true;

            foreach (var item in _character.FindModules<CharacterScale>())
            {
                item.DoScaleOut(null);
            }

            var version = ++_showVersion;
            await UniTask.Delay(300);
            // A destroyed Unity object compares equal to null, so this stops work on a popup torn
            // down during the delay.
            if (this == null)
                return;
            // Cleared before the version check so a popup reopened during the delay can still be
            // closed later.
            _isClosing = false;
            if (version != _showVersion)
                return;
            HideCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _character.Initialization();
            
            _txtRecordTitle = Select(RootTransformCache, transform, "txt_RecordTitle").GetOrAddComponent<Text>();
            _txtInfo = Select(RootTransformCache, transform, "txt_info").GetOrAddComponent<Text>();
            // The dictionary title is optional, so a missing object leaves this null, which
            // ShowCanvas checks.
            _txtDicTitle = Select(RootTransformCache, transform, "txt_dicTitle")?.GetComponent<Text>();
            _txtItemName = Select(RootTransformCache, transform, "txt_ItemName").GetOrAddComponent<Text>();
            _txtItemCount = Select(RootTransformCache, transform, "txt_ItemCount").GetOrAddComponent<Text>();
            _txtItemDate = Select(RootTransformCache, transform, "txt_ItemDate").GetOrAddComponent<Text>();

            _txtPage = Select(RootTransformCache, transform, "txt_Page").GetOrAddComponent<Text>();

            var recordLayout = Select(RootTransformCache, transform, "RecordLayout").GetOrAddComponent<RectTransform>();

            for (int i = 0; i < recordLayout.childCount; i++)
            {
                _spinRecordItems.Add(recordLayout.GetChild(i).GetComponent<SpinRecordItem>());
            }
            
            _backgroundCloseActor = Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            Select(RootTransformCache, transform, "btn_Next").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnNext;
            Select(RootTransformCache, transform, "btn_Previous").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnPrevious;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // Starts hidden with the character scaled out and the page at 0/0.
            HideCanvas();
            
            foreach (var item in _spinRecordItems)
            {
                item.Reset();
            }

            foreach (var item in _character.FindModules<CharacterScale>())
            {
                item.DoScaleOut(null);
            }

            _nowPage = 0;
            _maxPage = 0;
        }

        private void SetPage()
        {
            _txtPage.text = $"{_nowPage}/{_maxPage}";
        }

        private void OnClose()
        {
            ResetRecord();
        }

        private void ResetRecord()
        {
            foreach (var item in _spinRecordItems)
            {
                item.Reset();
            }

            // Zeroing the page makes later paging show no rows until new records arrive.
            _nowPage = 0;
            _maxPage = 0;

            OnQuitCanvas().Forget();
        }

        private void OnNext()
        {
            _nowPage++;
            // Stays on the last page; with no records the maximum is 1.
            if (_nowPage > _maxPage) _nowPage = _maxPage;
            SetPage();
            SetPageData();
        }

        private void OnPrevious()
        {
            _nowPage--;
            if (_nowPage < 1) _nowPage = 1;
            SetPage();
            SetPageData();
        }

        private void SetPageData()
        {
            foreach (var item in _spinRecordItems)
            {
                item.Reset();
            }

            // Page 0 means no data is loaded, as after a close, so the rows stay cleared.
            if (_nowPage < 1) return;

            // Ten rows per page. With 23 records, page 3 covers indices 20 to 29, and the end is
            // clamped to 23.
            var limitMax = _nowPage * 10;
            var limitMin = limitMax - 10;
            var smallestIndex = limitMax;
            if (smallestIndex > _listData.Count)
            {
                var minus = smallestIndex - _listData.Count;
                smallestIndex -= minus;
            }

            var excuteData = new List<GachaRecordDataList>();

            for (var i = limitMin; i < smallestIndex; i++)
            {
                excuteData.Add(_listData[i]);
            }

            for (var j = 0; j < excuteData.Count; j++)
            {
                // Rows are filled by position, so RecordLayout needs at least ten SpinRecordItem
                // children or a full page indexes past the end.
                _spinRecordItems[j].SetData(excuteData[j].SkinName, excuteData[j].Rarity, excuteData[j].Count, excuteData[j].DateTime);
            }
        }
    }

    /// <summary>
    /// One display row; DateTime is already formatted for the row.
    /// </summary>
    [Serializable]
    public class GachaRecordDataList
    {
        public string SkinName;
        public string Rarity;
        public int Count;
        public string DateTime;
    }
}
