/*
 * Fills one recycled list cell with a qualifying match record: up to three round rows, each side's
 * score total, score change and rank icon, the time since the match, and a share and replay
 * control per round. ConfigureCell stores the record, resolves child nodes by name once through
 * EnsureRefs, then pushes each field into the UI. Click handlers capture only a row index and read
 * the round ID from the stored record at click time, so they act on whichever record the cell
 * holds now. Replay subscribes to BackEvent while its confirm box is open, and avatar loads use
 * per-slot request counters to drop callbacks from earlier configures.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Public.Tools;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    #region Data

    /// <summary>
    /// One match record; Rounds[i] feeds the Round(i+1) row, and a missing or null entry hides that
    /// row's items.
    /// </summary>
    [Serializable]
    public class QualifyingRecordList
    {
        public int RoundID;
        /// <summary>
        /// Unix time in milliseconds, converted with DateTimeOffset.FromUnixTimeMilliseconds when
        /// formatted.
        /// </summary>
        public long CreateTime;
        public int SeasonID;
        /// <summary>
        /// overall 赛果：1 = 胜，0 = 输。
        /// </summary>
        public int OverallResultType;
        /// <summary>
        /// Either summary may be null; the point text is then cleared and the add-point text
        /// hidden.
        /// </summary>
        public QualifyingScoreSummary SelfScore;
        public QualifyingScoreSummary EnemyScore;
        /// <summary>
        /// Only the first RoundCount entries are drawn, and a count below RoundCount collapses the
        /// cell to the two-round height.
        /// </summary>
        public List<QualifyingRoundInfo> Rounds = new List<QualifyingRoundInfo>();
    }

    /// <summary>
    /// AfterScore drives both the point text and the rank-icon lookup; the sign of AddScore picks
    /// the prefix and colour.
    /// </summary>
    [Serializable]
    public class QualifyingScoreSummary
    {
        public int AfterScore;
        public int AddScore;
        public int ResultType;
    }

    [Serializable]
    public class QualifyingRoundInfo
    {
        /// <summary>
        /// A RoundID of 0 is treated as no round, so share and replay ignore it.
        /// </summary>
        public int RoundID;
        public UserRecordPlayerInfo Self;
        public UserRecordPlayerInfo Enemy;
    }

    #endregion

    /// <summary>
    /// 积分赛战报条：最多 3 场对局，左右两侧总积分 + 本场加分 + 排位图标。
    /// 节点：
    ///   Round1/2/3                    — 单个对局行（index 2 为第 3 场）
    ///   Round*/User / Enemy           — RecordItem
    ///   userInfo/ enemyInfo           — 结算侧
    ///   userInfo/txt_Point            — AfterScore
    ///   userInfo/txt_AddPoint         — "+N" / "-N"
    ///   userInfo/img_pointType        — RankTable icon 反查
    /// </summary>
    public class QualifyingRoundRecordActor : MonoBehaviour, ICell, IEventListener<BackEvent>
    {
        /// <summary>
        /// Sizes the per-row arrays and loops; the last index is the Round3 row, the only one the
        /// layout shows or hides.
        /// </summary>
        private const int RoundCount = 3;
        /// <summary>
        /// Any result value other than these two leaves both the win and the lose image hidden.
        /// </summary>
        private const int ResultTypeWin = 1;
        private const int ResultTypeLose = 0;

        private const string NodeRoundPrefix = "Round";
        private const string NodeUser = "User";
        private const string NodeEnemy = "Enemy";
        private const string NodeImgWin = "img_win";
        private const string NodeImgLose = "img_lose";
        private const string NodeTxtDate = "txt_Date";
        private const string NodeUserInfo = "userInfo";
        private const string NodeEnemyInfo = "enemyInfo";
        private const string NodeTxtPoint = "txt_Point";
        private const string NodeTxtAddPoint = "txt_AddPoint";
        private const string NodeImgPointType = "img_pointType";
        private const string NodePlayIconTip = "img_playIconTip";
        private const string NodeImgRoundRecordActor = "img_RoundRecordActor";
        private const string NodeBackground2 = "img_background2";
        private const string NodeBtnShare = "btn_Share";
        private const string NodeTxtShare = "txt_Share";
        /// <summary>
        /// Applied to the actor image, the second background, the root rect and the LayoutElement,
        /// so the scroll list sizes the cell to match.
        /// </summary>
        private const float TwoRoundHeight = 1185f;
        private const float ThreeRoundHeight = 1638f;
        private const string NodeTxtRound = "txt_Round";
        private const string NodeImgAvatar = "img_Avatar";

        private static readonly Color32 AddPointPositiveColor = new Color32(16, 222, 0, 255);
        private static readonly Color32 AddPointNegativeColor = new Color32(255, 0, 0, 255);

        /// <summary>
        /// Formatted with the 1-based row number into each txt_Round, once, inside EnsureRefs.
        /// </summary>
        private const string LOC_KEY_ROUND = "8485";
        /// <summary>
        /// Looked up again on every access rather than cached.
        /// </summary>
        private static string ReplayConfirmContent => LocalizationMGR.Inst.GetLocalizedString("458");

        private RecordItem[] _userItems;
        private RecordItem[] _enemyItems;
        private GameObject _imgWin;
        private GameObject _imgLose;
        private Text[] _txtDates;
        private Text _userTxtPoint;
        private Text _userTxtAddPoint;
        private Text _enemyTxtPoint;
        private Text _enemyTxtAddPoint;
        private Image _userImgPointType;
        private Image _enemyImgPointType;
        private GameObject _round3Object;
        private RectTransform _imgRoundRecordActorRect;
        private RectTransform _background2Rect;
        private RectTransform _rootRect;
        private LayoutElement _layoutElement;
        /// <summary>
        /// Set only at the end of EnsureRefs; once true, the name lookups never run again for this
        /// cell.
        /// </summary>
        private bool _refsReady;
        /// <summary>
        /// Last record passed in; GetRoundID reads it when a button is clicked.
        /// </summary>
        private QualifyingRecordList _record;

        #region Unity

        private GameObject[] _btnShares;
        private Text[] _txtShares;
        /// <summary>
        /// Slot 0 is the user avatar and slot 1 the enemy; each SetAvatar call bumps its slot's
        /// counter.
        /// </summary>
        private readonly int[] _avatarReqIds = new int[2];

        /// <summary>
        /// Subscribing only while enabled keeps pooled, inactive cells from reacting; the immediate
        /// refresh catches changes missed while disabled, and does nothing before EnsureRefs has
        /// filled _btnShares.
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

        #endregion

        #region Init

        /// <summary>
        /// Only stores the record and resolves references; nothing is drawn until ConfigureCell.
        /// </summary>
        public void Initialize(QualifyingRecordList info, LoopScrollRect parentScrollRect)
        {
            _record = info;
            EnsureRefs();
        }

        /// <summary>
        /// A null info still draws: time 0 reaches the elapsed-text day cap, result 0 shows the
        /// lose image, and every row item is hidden.
        /// </summary>
        public void ConfigureCell(QualifyingRecordList info, int cellIndex)
        {
            _record = info;
            EnsureRefs();

            SetDate(info != null ? info.CreateTime : 0);
            SetOverallResult(info != null ? info.OverallResultType : 0);

            // 没放就收起；放了就展开
            // Round3 配 1638，否则收回 1185；背景 / Actor 同步保持行高一致
            ApplyRoundLayout(info);

            // Each side of each row is set separately, so a round with only one side present hides
            // just the other side's item.
            for (int i = 0; i < RoundCount; i++)
            {
                var round = info != null && info.Rounds != null && i < info.Rounds.Count
                    ? info.Rounds[i]
                    : null;

                SetRoundItem(_userItems[i], round?.Self);
                SetRoundItem(_enemyItems[i], round?.Enemy);
            }

            // 左右上方头像从首个对局的对应侧取（自己 / 敌方）
            var firstUser = FindFirstPlayer(info, true);
            var firstEnemy = FindFirstPlayer(info, false);
            // Separate slots give the two sides separate counters, so loading one avatar never
            // discards the other's callback.
            SetAvatar(_userImgAvatar, firstUser, 0);
            SetAvatar(_enemyImgAvatar, firstEnemy, 1);

            // RankTable lookups are per season; both summaries use the record's season, or 0
            // without a record.
            int seasonID = info != null ? info.SeasonID : 0;
            SetScoreSummary(_userTxtPoint, _userTxtAddPoint, _userImgPointType, info?.SelfScore, seasonID);
            SetScoreSummary(_enemyTxtPoint, _enemyTxtAddPoint, _enemyImgPointType, info?.EnemyScore, seasonID);

            // Share buttons depend on round IDs, so they are refreshed after the record changes.
            RefreshShareButton();
        }

        /// <summary>
        /// The ID is resolved now from the current record, so a recycled cell shares its new
        /// record's round; index 2 on a two-round record gives 0 and returns.
        /// </summary>
        private void OnClickShare(int roundIndex)
        {
            int roundID = GetRoundID(roundIndex);
            if (roundID == 0)
                return;
            SocietiesReportShareState.Send(roundID);
        }

        /// <summary>
        /// Each button gets its txt_Share text (or null) and the current round ID, 0 for an absent
        /// round.
        /// </summary>
        private void RefreshShareButton()
        {
            if (_btnShares == null)
                return;
            for (int i = 0; i < _btnShares.Length; i++)
            {
                SocietiesReportShareButton.Apply(
                    _btnShares[i],
                    _txtShares != null && i < _txtShares.Length ? _txtShares[i] : null,
                    GetRoundID(i));
            }
        }

        /// <inheritdoc />
        public void OnEventTrigger(BackEvent events)
        {
            // Only CloseMessageBox is handled; it restores the same state as the Cancel path and
            // removes the listener.
            if (events.Type == BackEventType.CloseMessageBox)
            {
                CacheData.Inst.EnterRecord = false;
                CacheData.Inst.SetNowPosition(NowPosition.BattleRecord);
                EventMGR.UnSubscribe(this);
            }
        }

        /// <summary>
        /// Click callbacks are synchronous, so the async flow is started and not awaited.
        /// </summary>
        private void OnCheckRoundRecord(int roundIndex)
        {
            OnCheckRoundRecordAsync(roundIndex).Forget();
        }

        /// <summary>
        /// 策划需求：点击对局图标即弹出此窗口（含取消）。
        /// </summary>
        private async UniTaskVoid OnCheckRoundRecordAsync(int roundIndex)
        {
            // Returning before Subscribe means an empty row never leaves a listener registered.
            var roundID = GetRoundID(roundIndex);
            if (roundID == 0)
            {
                return;
            }
            // Subscribing before the box opens lets a back-triggered close reach OnEventTrigger.
            EventMGR.Subscribe(this);
            CacheData.Inst.SetNowPosition(NowPosition.MessageBox);

            var result = await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowSubmitWindowResult(
                "", ReplayConfirmContent,
                LocalizationMGR.Inst.GetLocalizedString("14"),
                LocalizationMGR.Inst.GetLocalizedString("71"), true);

            switch (result)
            {
                // Confirm keeps EnterRecord unchanged, starts the waiting indicator and requests
                // review detail for this single round.
                case MessageBox.BoxResult.Confirm:
                    CacheData.Inst.SetNowPosition(NowPosition.BattleRecord);
                    WaitingEvent.Trigger(WaitingEventType.StartWaiting, true);
                    ClientSend.Inst.BattleReviewDetail(new List<int> { roundID });
                    EventMGR.UnSubscribe(this);
                    break;
                case MessageBox.BoxResult.Cancel:
                    CacheData.Inst.EnterRecord = false;
                    CacheData.Inst.SetNowPosition(NowPosition.BattleRecord);
                    EventMGR.UnSubscribe(this);
                    break;
            }
        }

        /// <summary>
        /// Returns 0 for a null record, null list, out-of-range index or null entry; with two
        /// rounds, index 2 yields 0.
        /// </summary>
        private int GetRoundID(int roundIndex)
        {
            if (_record == null || _record.Rounds == null || roundIndex < 0 || roundIndex >= _record.Rounds.Count)
                return 0;
            QualifyingRoundInfo round = _record.Rounds[roundIndex];
            return round == null ? 0 : round.RoundID;
        }

        #endregion

        #region Internals

        /// <summary>
        /// All lookups match names and include inactive children; a missing RoundN node leaves null
        /// slots that later setters skip.
        /// </summary>
        private void EnsureRefs()
        {
            if (_refsReady)
                return;

            _userItems = new RecordItem[RoundCount];
            _enemyItems = new RecordItem[RoundCount];
            _btnShares = new GameObject[RoundCount];
            _txtShares = new Text[RoundCount];

            for (int i = 0; i < RoundCount; i++)
            {
                var roundTf = FindDescendant(NodeRoundPrefix + (i + 1));
                if (roundTf == null)
                    continue;

                // Kept so ApplyRoundLayout can hide the third row.
                if (i == RoundCount - 1)
                    _round3Object = roundTf.gameObject;

                _userItems[i] = FindChildComponent<RecordItem>(roundTf, NodeUser);
                _enemyItems[i] = FindChildComponent<RecordItem>(roundTf, NodeEnemy);

                var txtRound = FindChildComponent<Text>(roundTf, NodeTxtRound);
                if (txtRound != null)
                    txtRound.text = LocalizationMGR.Inst.GetLocalizedStringFormat(LOC_KEY_ROUND, i + 1);

                var playTipTf = FindChildComponent<Transform>(roundTf, NodePlayIconTip);
                if (playTipTf != null)
                {
                    // The for-loop variable is shared by every closure; this per-iteration copy
                    // gives each handler its own row index instead of the final value 3.
                    int capture = i;
                    // OnClickCall is assigned, not added to, so the handler replaces any earlier
                    // one on the component.
                    var click = playTipTf.gameObject.GetOrAddComponent<ClickEventWithSound>();
                    click.OnClickCall = () => OnCheckRoundRecord(capture);
                }

                var btnShare = FindChildComponent<Transform>(roundTf, NodeBtnShare);
                if (btnShare != null)
                {
                    _btnShares[i] = btnShare.gameObject;
                    _txtShares[i] = FindChildComponent<Text>(btnShare, NodeTxtShare);
                    int capture = i;
                    var click = btnShare.gameObject.GetOrAddComponent<ClickEventWithSound>();
                    click.OnClickCall = () => OnClickShare(capture);
                }

            }

            var winTf = FindDescendant(NodeImgWin);
            var loseTf = FindDescendant(NodeImgLose);
            _imgWin = winTf != null ? winTf.gameObject : null;
            _imgLose = loseTf != null ? loseTf.gameObject : null;

            // Every txt_Date node is collected, and SetDate writes the same text to all of them.
            _txtDates = this.FindDescendantComponents<Text>(NodeTxtDate);
            var rrArTf = FindDescendant(NodeImgRoundRecordActor);
            _imgRoundRecordActorRect = rrArTf != null ? rrArTf.GetComponent<RectTransform>() : null;

            var bg2Tf = FindDescendant(NodeBackground2);
            _background2Rect = bg2Tf != null ? bg2Tf.GetComponent<RectTransform>() : null;

            // Stays null if the root is not a RectTransform; SetRectHeight skips null.
            _rootRect = transform as RectTransform;
            _layoutElement = GetComponent<LayoutElement>();

            var userInfoTf = FindDescendant(NodeUserInfo);
            if (userInfoTf != null)
            {
                _userTxtPoint = FindChildComponent<Text>(userInfoTf, NodeTxtPoint);
                _userTxtAddPoint = FindChildComponent<Text>(userInfoTf, NodeTxtAddPoint);
                _userImgPointType = FindChildComponent<Image>(userInfoTf, NodeImgPointType);
                // Avatars are searched at any depth under the info node, while the point nodes
                // must be direct children.
                _userImgAvatar = FindDescendantUnder<Image>(userInfoTf, NodeImgAvatar);
            }

            var enemyInfoTf = FindDescendant(NodeEnemyInfo);
            if (enemyInfoTf != null)
            {
                _enemyTxtPoint = FindChildComponent<Text>(enemyInfoTf, NodeTxtPoint);
                _enemyTxtAddPoint = FindChildComponent<Text>(enemyInfoTf, NodeTxtAddPoint);
                _enemyImgPointType = FindChildComponent<Image>(enemyInfoTf, NodeImgPointType);
                _enemyImgAvatar = FindDescendantUnder<Image>(enemyInfoTf, NodeImgAvatar);
            }

            _refsReady = true;
        }

        private Image _userImgAvatar;
        private Image _enemyImgAvatar;

        /// <summary>
        /// Returns the first name match in GetComponentsInChildren order, which includes root
        /// itself and inactive objects.
        /// </summary>
        private static T FindDescendantUnder<T>(Transform root, string name) where T : Component
        {
            var all = root.GetComponentsInChildren<T>(true);
            foreach (var c in all)
            {
                if (c.name == name)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Scans rounds in order, skipping null rounds and null sides; for Rounds [null, {Self=A}]
        /// with self true, returns A.
        /// </summary>
        private static UserRecordPlayerInfo FindFirstPlayer(QualifyingRecordList info, bool self)
        {
            if (info == null || info.Rounds == null)
                return null;
            foreach (var r in info.Rounds)
            {
                if (r == null) continue;
                var p = self ? r.Self : r.Enemy;
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>
        /// The image stays hidden until a sprite arrives; the icon is Icon if positive, else
        /// CharacterSkinID, else the default skin for CharacterID.
        /// </summary>
        private void SetAvatar(Image img, UserRecordPlayerInfo info, int slot)
        {
            if (img == null)
                return;

            // Configuring twice makes the counter 1 then 2; the first load's callback sees 2, not
            // 1, and returns without touching the image.
            int reqId = ++_avatarReqIds[slot];
            img.enabled = false;
            if (info == null)
                return;
            int icon = info.Icon > 0 ? info.Icon
                : info.CharacterSkinID > 0 ? info.CharacterSkinID
                : RecordItem.GetDefaultSkinID(info.CharacterID);
            if (icon <= 0)
                return;

            ResourceService.Inst.GetAvatarSprite(icon.ToString(), sprite =>
            {
                // Unity's equality makes a destroyed Image compare equal to null here.
                if (img == null || _avatarReqIds[slot] != reqId)
                    return;
                if (sprite == null)
                    return;
                img.sprite = sprite;
                img.enabled = true;
            });
        }

        private void SetRoundItem(RecordItem item, UserRecordPlayerInfo info)
        {
            if (item == null)
                return;
            if (info == null)
            {
                item.gameObject.SetActive(false);
                return;
            }
            item.gameObject.SetActive(true);
            item.SetPlayerInfo(info);
        }

        private void ApplyRoundLayout(QualifyingRecordList info)
        {
            // A null record or null Rounds counts as RoundCount and expands; two rounds give 1185,
            // three or more 1638.
            bool show = (info != null && info.Rounds != null ? info.Rounds.Count : RoundCount) >= RoundCount;
            float targetHeight = show ? ThreeRoundHeight : TwoRoundHeight;
            if (_round3Object != null)
                _round3Object.SetActive(show);

            SetRectHeight(_imgRoundRecordActorRect, targetHeight);
            SetRectHeight(_background2Rect, targetHeight);
            SetRectHeight(_rootRect, targetHeight);

            if (_layoutElement != null)
                _layoutElement.preferredHeight = targetHeight;
        }

        /// <summary>
        /// Only the height changes; the width in sizeDelta is kept.
        /// </summary>
        private static void SetRectHeight(RectTransform rect, float height)
        {
            if (rect == null)
                return;
            Vector2 size = rect.sizeDelta;
            size.y = height;
            rect.sizeDelta = size;
        }

        private void SetOverallResult(int resultType)
        {
            if (_imgWin != null) _imgWin.SetActive(resultType == ResultTypeWin);
            if (_imgLose != null) _imgLose.SetActive(resultType == ResultTypeLose);
        }

        /// <summary>
        /// Example: AddScore 12 shows green "+12", -5 shows red "-5" from ToString, 0 hides the
        /// text; the rank icon is left untouched when the summary is null.
        /// </summary>
        private void SetScoreSummary(Text txtPoint, Text txtAddPoint, Image imgPointType, QualifyingScoreSummary score, int seasonID)
        {
            if (txtPoint != null)
                txtPoint.text = score != null ? ScoreFormatter.Format(score.AfterScore) : string.Empty;

            if (score != null)
                SetPointTypeIcon(imgPointType, score.AfterScore, seasonID);

            if (txtAddPoint == null)
                return;

            int delta = score != null ? score.AddScore : 0;
            if (delta == 0)
            {
                txtAddPoint.gameObject.SetActive(false);
                return;
            }

            txtAddPoint.gameObject.SetActive(true);
            txtAddPoint.text = delta > 0 ? string.Format("+{0}", delta) : delta.ToString();
            txtAddPoint.color = delta > 0 ? AddPointPositiveColor : AddPointNegativeColor;
        }

        private void SetPointTypeIcon(Image img, int score, int seasonID)
        {
            if (img == null)
                return;
            // A null lookup becomes an empty icon name, and the image is disabled whenever no
            // sprite comes back.
            var data = Singleton<RankTable>.Inst.FindDataByScore(seasonID, score);
            string icon = data != null ? data.RANK_ICON : string.Empty;
            img.sprite = Singleton<ResourceService>.Inst.GetRankIcon(icon);
            img.enabled = img.sprite != null;
        }

        /// <summary>
        /// 战报距现在的多久（以服务器时间为准）：
        /// - ≥1 天 → "X天前"，最多显示 7 天
        /// - ≥1 小时 → 小时 + 分钟
        /// - 其余 → 分钟（至少 1 分钟）
        /// </summary>
        private void SetDate(long createTime)
        {
            // The text is formatted once and shared by every date node.
            if (_txtDates == null || _txtDates.Length == 0)
                return;
            string text = FormatElapsed(createTime);
            for (int i = 0; i < _txtDates.Length; i++)
            {
                if (_txtDates[i] != null)
                    _txtDates[i].text = text;
            }
        }

        private static string FormatElapsed(long createTimeMs)
        {
            return BattleRecordElapsedText.Format(createTimeMs);
        }

        /// <summary>
        /// Scans the whole hierarchy, including this object and inactive ones, on each call; it
        /// runs only during EnsureRefs.
        /// </summary>
        private Transform FindDescendant(string name)
        {
            var all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == name) return all[i];
            }
            return null;
        }

        /// <summary>
        /// Nodes with the name but without a T component are skipped rather than added as null.
        /// </summary>
        private T[] FindDescendantComponents<T>(string name) where T : Component
        {
            var list = new List<T>();
            var all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name != name) continue;
                var c = all[i].GetComponent<T>();
                if (c != null) list.Add(c);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Direct children only; the first child with the name decides, returning null if it lacks
        /// T without checking later siblings.
        /// </summary>
        private static T FindChildComponent<T>(Transform parent, string childName) where T : Component
        {
            foreach (Transform child in parent)
            {
                if (child.name == childName)
                    return child.GetComponent<T>();
            }
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Turns a creation time into a localized "time ago" string with day, hour-and-minute or minute
    /// granularity.
    /// </summary>
    internal static class BattleRecordElapsedText
    {
        private const int MaxDisplayDays = 7;

        private const string LOC_KEY_DAYS_AGO = "7232";
        private const string LOC_KEY_HOURS_MINUTES_AGO = "7233";
        private const string LOC_KEY_MINUTES_AGO = "7234";

        public static string Format(long createTimeMs)
        {
            // Server time is used when positive; otherwise the local UTC clock.
            long serverMs = MonoSingleton<GeneralServiceLocator>.Inst.GetService<ServerTimeStamp>()?.GetTimeStamp() ?? 0L;
            var now = serverMs > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(serverMs)
                : DateTimeOffset.UtcNow;
            var record = DateTimeOffset.FromUnixTimeMilliseconds(createTimeMs);
            var delta = now - record;
            // A creation time in the future clamps to zero and shows as 1 minute.
            if (delta.Ticks < 0) delta = TimeSpan.Zero;

            // Uses the whole-day component; 2 days 3 hours shows 2, and 10 days is capped at 7.
            if (delta.Days > 0)
            {
                int days = Math.Min(delta.Days, MaxDisplayDays);
                return LocalizationMGR.Inst.GetLocalizedStringFormat(LOC_KEY_DAYS_AGO, days);
            }

            // Hours here is 0 to 23 with minutes alongside; 1 hour 5 minutes passes (1, 5).
            if (delta.Hours > 0)
                return LocalizationMGR.Inst.GetLocalizedStringFormat(LOC_KEY_HOURS_MINUTES_AGO, delta.Hours, delta.Minutes);

            // Under an hour, minutes are shown with a floor of 1, so 30 seconds shows 1.
            return LocalizationMGR.Inst.GetLocalizedStringFormat(LOC_KEY_MINUTES_AGO, Math.Max(1, delta.Minutes));
        }
    }
}
