/*
 * A reusable cell in a recycled scroll list that shows one club's summary and turns taps into
 * events. ConfigureCell stores the incoming SocietiesInfo in _info and fills the flag, texts, join
 * chip, action button, invite controls and card tint from it. Because the list reuses the same
 * instance for different rows, listeners are rebuilt on every configure. Update and the three
 * click handlers read that same _info. Update refreshes the invite countdown about once per
 * second, and the handlers raise SocietiesEvent or TipEvent requests rather than acting directly.
 */
using DG.Tweening;
using PolyAndCode.UI;
using SuperScrollView;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using Utility.Other;

using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    public class SocietiesRecommendItemActor : MonoBehaviour, PolyAndCode.UI.ICell
    {

        /// <summary>
        /// Every serialized reference below may be left unassigned in the prefab; each use checks
        /// for null first, so a missing widget only skips its part of the display.
        /// </summary>
        [SerializeField] private Image _imgBg;
        [SerializeField] private Image _imgFlag;
        [SerializeField] private Text _txtName;
        [SerializeField] private Text _txtLevel;
        [SerializeField] private Text _txtBossName;
        [SerializeField] private Image _imgJoinChip;
        [SerializeField] private Text _txtJoinChip;
        [SerializeField] private Button _btnCard;
        [SerializeField] private Image _imgApplyBtn;
        [SerializeField] private Text _txtApply;
        [SerializeField] private Button _btnApply;
        [SerializeField] private Text _txtCount;
        [SerializeField] private Text _txtScore;
        [SerializeField] private Text _txtGrade;

        /// <summary>
        /// Bound to _imgFlag once per instance, on the first ConfigureCell, with _flagBound as the
        /// guard; later configures only call Apply with the new flag.
        /// </summary>
        private readonly SocietiesFlagImage _flag = new SocietiesFlagImage();
        private bool _flagBound;

        [SerializeField] private Button _btnDecline;
        [SerializeField] private Image _imgDeclineBtn;
        [SerializeField] private Text _txtDecline;
        [SerializeField] private Text _txtRemain;

        [SerializeField] private Sprite _spriteOn;
        [SerializeField] private Sprite _spriteOff;

        [SerializeField] private GameObject[] _hideOnInvite;

        /// <summary>
        /// The data from the last ConfigureCell call. Update, UpdateRemainText and all click
        /// handlers do nothing while it is null.
        /// </summary>
        private SocietiesInfo _info;
        /// <summary>
        /// Accumulated unscaled seconds since the countdown text was last written; ApplyInviteState
        /// and Update reset it to zero.
        /// </summary>
        private float _remainTick;


        private static readonly Color ChipFreeBg = new Color32(0xE6, 0xF7, 0xEC, 0xFF);
        private static readonly Color ChipFreeTxt = new Color32(0x1A, 0x7A, 0x45, 0xFF);
        private static readonly Color ChipReviewBg = new Color32(0xFF, 0xF5, 0xD6, 0xFF);
        private static readonly Color ChipReviewTxt = new Color32(0x8A, 0x6A, 0x00, 0xFF);
        private static readonly Color ChipClosedBg = new Color32(0xF1, 0xF1, 0xF4, 0xFF);
        private static readonly Color ChipClosedTxt = new Color32(0x8C, 0x8C, 0x98, 0xFF);

        private static readonly Color BtnEnableBg = new Color32(0x12, 0x12, 0x12, 0xFF);
        private static readonly Color BtnEnableTxt = new Color32(0xFF, 0xD4, 0x00, 0xFF);
        private static readonly Color BtnDisableBg = new Color32(0xE2, 0xE2, 0xE8, 0xFF);
        private static readonly Color BtnDisableTxt = new Color32(0xA0, 0xA0, 0xAB, 0xFF);

        private static readonly Color BtnTintOn = Color.white;
        private static readonly Color BtnTintOff = new Color32(0xC8, 0xC8, 0xC8, 0xFF);
        private static readonly Color CardNormal = Color.white;
        private static readonly Color CardDim = new Color32(0xF4, 0xF4, 0xF6, 0xFF);
        /// <summary>
        /// These getters look the string up on every access rather than caching it, so the text
        /// follows the current language of LocalizationMGR.
        /// </summary>
        private static string TxtJoinFree { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("637"); } }
        private static string TxtJoinReview { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("638"); } }
        private static string TxtJoinClosed { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("639"); } }
        private static string TxtApply { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("635"); } }
        private static string TxtJoin { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("637"); } }
        private static string TxtFull { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("768"); } }

        private static string TxtMemberFullTip { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("649"); } }
        private static string TxtInviteAccept { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("839"); } }
        private static string TxtInviteDecline { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("840"); } }
        private static string TxtInviteRemainFormat { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("869"); } }
        private static string TxtPresident { get { return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("659"); } }



        /// <summary>
        /// Kept empty; the cell needs nothing from the scroll rect, but the list controller calls
        /// it before every ConfigureCell.
        /// </summary>
        public void Initialize(LoopScrollRect parentScrollRect) { }

        /// <summary>
        /// _info is assigned before the null check, so a null info disarms Update and the click
        /// handlers but leaves the previous row's visuals on screen.
        /// </summary>
        public void ConfigureCell(SocietiesInfo info, int cellIndex)
        {
            _info = info;
            if (info == null) return;

            if (!_flagBound)
            {
                _flag.Bind(_imgFlag, null);
                _flagBound = true;
            }
            _flag.Apply(info.Flag);

            if (_txtName != null)
                _txtName.text = info.Name;

            if (_txtLevel != null)
                _txtLevel.text = string.Format("Lv.{0}", info.Level);

            if (_txtBossName != null)
                _txtBossName.text = TxtPresident + " " + info.PresidentName;

            // Shown as current over limit, for example 18 members with a limit of 30 gives
            // "18/30".
            if (_txtCount != null)
                _txtCount.text = string.Format("{0}/{1}", info.MemberCount, info.MemberLimit);

            if (_txtScore != null)
                _txtScore.text = SocietiesPowerText.Abbrev(info.ClubPower);

            // Cleared to empty when there is no last review, so a reused cell does not keep the
            // previous club's grade.
            if (_txtGrade != null)
                _txtGrade.text = info.HasLastReview ? info.LastReviewGrade : string.Empty;

            // ApplyActionButton and ApplyInviteState both branch on IsMyInvite; ApplyInviteState
            // also restarts the countdown, so it must follow the _info assignment above.
            ApplyJoinChip(info.JoinType);
            ApplyActionButton(info);
            ApplyInviteState(info);

            // The card is dimmed exactly when the action button is shown disabled, using the same
            // IsSelectable test.
            if (_imgBg != null)
                _imgBg.color = IsSelectable(info) ? CardNormal : CardDim;

            if (_btnCard != null)
            {
                // Removing first matters because the cell is reused; otherwise each reconfigure
                // would add another listener, and one tap would fire the handler several times.
                _btnCard.onClick.RemoveAllListeners();
                _btnCard.onClick.AddListener(OnClickCard);
            }
            if (_btnApply != null)
            {
                _btnApply.onClick.RemoveAllListeners();
                _btnApply.onClick.AddListener(OnClickApply);
            }
            if (_btnDecline != null)
            {
                _btnDecline.onClick.RemoveAllListeners();
                _btnDecline.onClick.AddListener(OnClickDecline);
            }
        }

        /// <summary>
        /// Only invite rows with a countdown text do work here. The tick resets to zero instead of
        /// subtracting one second, so a long frame drops its excess rather than causing catch-up
        /// updates.
        /// </summary>
        private void Update()
        {
            if (_txtRemain == null || _info == null) return;
            if (!_info.IsMyInvite) return;

            _remainTick += Time.unscaledDeltaTime;
            if (_remainTick < 1f) return;
            _remainTick = 0f;

            UpdateRemainText();
        }


        /// <summary>
        /// A club counts as selectable if the player may apply or has already applied. An applied
        /// row stays active so the cancel action remains usable.
        /// </summary>
        private static bool IsSelectable(SocietiesInfo info)
        {
            return info.CanApply || info.IsApplied;
        }

        /// <summary>
        /// Returns empty when the time converter yields nothing; otherwise inserts the converted
        /// time into the named-placeholder format.
        /// </summary>
        private static string ApplyTimeText(long applyTime)
        {
            string time = SocietiesTimeText.ToDateTimeText(applyTime);
            if (string.IsNullOrEmpty(time)) return string.Empty;
            return LocalizationMGR.FormatNamed(SocietiesDefine.TxtApplyTimeFormat, time);
        }



        /// <summary>
        /// Any join type other than Free or Review, including values outside the enum, shows the
        /// closed label. Only the chip's text is set here.
        /// </summary>
        private void ApplyJoinChip(SocietiesJoinType joinType)
        {
            string text;
            switch (joinType)
            {
                case SocietiesJoinType.Free:
                    text = TxtJoinFree;
                    break;
                case SocietiesJoinType.Review:
                    text = TxtJoinReview;
                    break;
                default:
                    text = TxtJoinClosed;
                    break;
            }

            if (_txtJoinChip != null)
                _txtJoinChip.text = text;
        }

        /// <summary>
        /// An invite row always shows the "on" sprite and the accept label, whatever its ApplyState
        /// or IsSelectable says.
        /// </summary>
        private void ApplyActionButton(SocietiesInfo info)
        {
            if (info.IsMyInvite)
            {
                if (_imgApplyBtn != null)
                {
                    _imgApplyBtn.sprite = _spriteOn;
                    _imgApplyBtn.color = BtnTintOn;
                }
                if (_txtApply != null)
                    _txtApply.text = TxtInviteAccept;
                return;
            }
            // The button's look comes from IsSelectable, while its label comes from ApplyState, so
            // the two are decided separately. For example, Applied with IsApplied true gives an
            // enabled button labelled for cancelling.
            bool enable = IsSelectable(info);
            string text;
            switch (info.ApplyState)
            {
                case SocietiesApplyState.Applied:
                    text = SocietiesDefine.TxtCancelApply;
                    break;
                case SocietiesApplyState.MemberFull:
                    text = TxtFull;
                    break;
                case SocietiesApplyState.Closed:
                    text = TxtJoinClosed;
                    break;
                // A player who lacks the required score still sees the apply label; whether it
                // looks disabled depends only on CanApply and IsApplied.
                case SocietiesApplyState.ScoreNotEnough:
                    text = TxtApply;
                    break;
                default:
                    // With no special state, a Free club offers the join label and any other join
                    // type offers the apply label.
                    text = info.JoinType == SocietiesJoinType.Free ? TxtJoin : TxtApply;
                    break;
            }

            if (_imgApplyBtn != null)
            {
                _imgApplyBtn.sprite = enable ? _spriteOn : _spriteOff;
                _imgApplyBtn.color = enable ? BtnTintOn : BtnTintOff;
            }
            if (_txtApply != null)
                _txtApply.text = text;
        }

        /// <summary>
        /// During an invite, the decline button and countdown appear and every _hideOnInvite object
        /// is hidden. Outside an invite this reverses, so the objects are restored when the cell is
        /// reused for an ordinary row.
        /// </summary>
        private void ApplyInviteState(SocietiesInfo info)
        {
            bool isInvite = info.IsMyInvite;

            if (_btnDecline != null)
                _btnDecline.gameObject.SetActive(isInvite);
            if (_txtDecline != null && isInvite)
                _txtDecline.text = TxtInviteDecline;

            if (_imgDeclineBtn != null && isInvite)
            {
                // Decline is styled with the "off" sprite and tint so it reads as the secondary
                // choice next to the accept button.
                _imgDeclineBtn.sprite = _spriteOff;
                _imgDeclineBtn.color = BtnTintOff;
            }

            if (_hideOnInvite != null)
            {
                for (int i = 0; i < _hideOnInvite.Length; ++i)
                    if (_hideOnInvite[i] != null)
                        _hideOnInvite[i].SetActive(!isInvite);
            }

            if (_txtRemain != null)
            {
                _txtRemain.gameObject.SetActive(isInvite);
                // Resetting the tick and writing the text at once shows the countdown immediately
                // after configuration, instead of leaving it stale or blank until Update's first
                // full second.
                _remainTick = 0f;
                if (isInvite) UpdateRemainText();
            }
        }

        /// <summary>
        /// Both times are epoch milliseconds. When the server clock reports zero or less, the
        /// device's UTC clock is used instead. For example, expiry 1,000,000 and now 940,000 passes
        /// 60,000 ms to FormatCountdown. A non-positive expiry clears the text.
        /// </summary>
        private void UpdateRemainText()
        {
            if (_txtRemain == null || _info == null) return;

            long expireMs = _info.InviteExpireTime;
            if (expireMs <= 0) { _txtRemain.text = string.Empty; return; }

            long nowMs = SocietiesBossDefine.ServerNowMs();
            if (nowMs <= 0) nowMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            string remain = SocietiesTimeText.FormatCountdown(expireMs - nowMs);
            string fmt = TxtInviteRemainFormat;
            // The localized format is used only if it contains "{0}"; otherwise the bare countdown
            // is shown, so a missing or malformed string cannot make string.Format throw.
            _txtRemain.text = (!string.IsNullOrEmpty(fmt) && fmt.Contains("{0}"))
                ? string.Format(fmt, remain) : remain;
        }


        /// <summary>
        /// Tapping the card always asks for the club's detail view, whatever the apply or invite
        /// state.
        /// </summary>
        private void OnClickCard()
        {
            if (_info == null) return;

            SocietiesEvent.Trigger(SocietiesEventType.ShowDetail, societies: _info);
        }

        /// <summary>
        /// Ignored unless the row is an invite. It sends the same reply event as accepting, but
        /// without the accept argument that OnClickApply passes as true.
        /// </summary>
        private void OnClickDecline()
        {
            if (_info == null || !_info.IsMyInvite) return;

            SocietiesEvent.Trigger(SocietiesEventType.RequestInviteReply,
                societies: _info);
        }

        /// <summary>
        /// The checks run in priority order: accept an invite, cancel the player's own application,
        /// show a fade tip for a full club, and otherwise open the detail view. An ordinary apply
        /// tap therefore never sends an application directly.
        /// </summary>
        private void OnClickApply()
        {
            if (_info == null) return;

            if (_info.IsMyInvite)
            {
                SocietiesEvent.Trigger(SocietiesEventType.RequestInviteReply,
                    societies: _info, accept: true);
                return;
            }

            // This branch tests IsMyApply, not ApplyState, so a pending application is cancelled
            // even if ApplyState reports something else.
            if (_info.IsMyApply)
            {
                SocietiesEvent.Trigger(SocietiesEventType.RequestCancelApply, societies: _info);
                return;
            }

            if (_info.ApplyState == SocietiesApplyState.MemberFull)
            {
                TipEvent.Trigger(TipEventType.Fade, TxtMemberFullTip);
                return;
            }

            SocietiesEvent.Trigger(SocietiesEventType.ShowDetail, societies: _info);
        }

    }
}
