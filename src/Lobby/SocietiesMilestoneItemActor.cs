/*
 * Renders one row of the milestone scroll list. ConfigureCell receives a tier plus week-wide flags
 * and fills the tier label, damage progress text and bar, card and bar sprites, pooled award
 * cells, state label and redeem click. The state is derived once per call from
 * info.StateOf(weekCanRedeem) and stored together with the info, sending flag and callback. The
 * click handler bound at the end reads these fields, so it always acts on the latest
 * configuration. Glow tweens returned by award cells are killed on every reconfigure and on
 * destroy, and all text falls back to built-in strings when a localization lookup comes back
 * empty.
 */
using System.Collections.Generic;
using DG.Tweening;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using LoopScrollRect = UnityEngine.UI.LoopScrollRect;

namespace Lobby
{
    public class SocietiesMilestoneItemActor : MonoBehaviour, ICell
    {
        [SerializeField] private Text _txtTier;
        [SerializeField] private Text _txtTarget;
        [SerializeField] private Image _imgBarValue;
        [SerializeField] private RectTransform _awardGrid;
        [SerializeField] private GameObject _awardCellTemplate;
        [SerializeField] private SpriteAtlas _frameAtlas;
        [SerializeField] private Image _imgReached;
        [SerializeField] private Text _txtReached;
        [SerializeField] private Image _imgCard;
        [SerializeField] private Text _txtAwardLabel;
        [SerializeField] private Text _txtSettleTag;
        [SerializeField] private Sprite _cardDone;
        [SerializeField] private Sprite _cardNormal;
        [SerializeField] private Sprite _barDone;
        [SerializeField] private Sprite _barLow;
        [SerializeField] private Sprite _barHigh;
        [SerializeField] private Sprite _barFinal;

        /// <summary>
        /// State label colors chosen by StateColor; Sending overrides Redeemable while a request is
        /// in flight.
        /// </summary>
        private static readonly Color Reached = new Color32(0x20, 0x8F, 0xA6, 0xFF);
        private static readonly Color Doing = new Color32(0x64, 0x7A, 0x85, 0xFF);
        private static readonly Color Redeemable = new Color32(0xF2, 0xA0, 0x2E, 0xFF);
        private static readonly Color Geted = new Color32(0x7A, 0x7A, 0x88, 0xFF);
        private static readonly Color Sending = new Color32(0x9A, 0x9A, 0xA6, 0xFF);

        private const int ReachedFontSize = 32;
        private const int DoingFontSize = 26;
        /// <summary>
        /// Unreached tiers from this number upward use the high bar sprite, unless they are the
        /// final tier.
        /// </summary>
        private const int HighTierFrom = 4;
        private const string AwardCellName = "AwardCell";
        /// <summary>
        /// Localization keys, each paired with a built-in fallback below and resolved through
        /// Localized.
        /// </summary>
        private const string MsgRedeem = "782";
        private const string MsgGeted = "763";
        private const string MsgSending = "771";
        private const string MsgTierFormat = "31090";
        private const string TxtTierFormat = "里程碑 {0}";
        private const string NoDamageText = "—";
        private const string TxtRedeem = "領取獎勵";
        private const string TxtGeted = "已領取";
        private const string TxtSending = "處理中...";
        private static string RedeemText { get { return Localized(MsgRedeem, TxtRedeem); } }
        private static string GetedText { get { return Localized(MsgGeted, TxtGeted); } }
        private static string SendingText { get { return Localized(MsgSending, TxtSending); } }

        /// <summary>
        /// Cached by ConfigureCell so the redeem click closure reads this row's current tier,
        /// state, sending flag and callback.
        /// </summary>
        private SocietiesMilestoneInfo _info;
        private SocietiesMilestoneState _state;
        private bool _sending;
        private System.Action<SocietiesMilestoneInfo> _onClickRedeem;
        /// <summary>
        /// Award cell pool for this row; cells are created on demand and hidden rather than
        /// destroyed when fewer awards are shown.
        /// </summary>
        private readonly List<GameObject> _awardCells = new List<GameObject>();
        /// <summary>
        /// Tweens returned by SocietiesAwardCellView.Fill, kept so KillGlow can stop them before
        /// cells are reused.
        /// </summary>
        private readonly List<Tween> _glowTweens = new List<Tween>();

        public void Initialize(LoopScrollRect parentScrollRect)
        {
        }

        /// <summary>
        /// A null info returns at once and leaves the previous content in place. tierCount marks
        /// which tier is final for the skin, and pendingSettle shows the settle tag only when the
        /// state is Reached.
        /// </summary>
        public void ConfigureCell(
            SocietiesMilestoneInfo info,
            int cellIndex,
            long myDamage,
            bool hasDamage,
            bool weekCanRedeem,
            bool sending,
            System.Action<SocietiesMilestoneInfo> onClickRedeem,
            int tierCount,
            bool pendingSettle)
        {
            if (info == null)
            {
                return;
            }
            _info = info;
            _sending = sending;
            _state = info.StateOf(weekCanRedeem);
            _onClickRedeem = onClickRedeem;

            SetText(_txtTier, TierText(info.Tier));
            SetText(_txtTarget, ProgressText(info, myDamage, hasDamage));
            if (_imgBarValue != null)
            {
                // With damage, the bar fills by ratio (2500 of 10000 gives 0.25); without damage,
                // it is full only for reached tiers.
                _imgBarValue.fillAmount = hasDamage
                    ? SocietiesMilestoneDefine.Rate(myDamage, info.TargetDamage)
                    : (info.Reached ? 1f : 0f);
            }
            ApplySkin(info, tierCount);
            ApplyAwards(info.Awards);
            if (_txtAwardLabel != null)
            {
                _txtAwardLabel.gameObject.SetActive(false);
            }
            if (_txtSettleTag != null)
            {
                // The settle tag appears only while settlement is pending and the tier is in the
                // Reached state, not the Redeemable or Geted state.
                bool showSettle = pendingSettle && _state == SocietiesMilestoneState.Reached;
                _txtSettleTag.gameObject.SetActive(showSettle);
                if (showSettle)
                {
                    _txtSettleTag.text = TxtSettleTag;
                }
            }
            SetText(_txtReached, StateText(info, _state, myDamage, hasDamage, sending));
            if (_txtReached != null)
            {
                _txtReached.color = StateColor(_state, sending);
                _txtReached.fontSize = _state == SocietiesMilestoneState.Reached ? ReachedFontSize : DoingFontSize;
            }
            // Bound last so the closure sees the state and callback stored above.
            BindRedeemClick();
        }

        private void OnDestroy()
        {
            KillGlow();
        }

        /// <summary>
        /// A reached tier always gets the done card and bar. Otherwise, with tierCount 5, tier 5
        /// uses the final bar, tier 4 the high bar and tier 2 the low bar. A missing sprite leaves
        /// the image unchanged.
        /// </summary>
        private void ApplySkin(SocietiesMilestoneInfo info, int tierCount)
        {
            bool final = tierCount > 0 && info.Tier >= tierCount;
            var card = info.Reached ? _cardDone : _cardNormal;
            var bar = info.Reached
                ? _barDone
                : (final ? _barFinal : (info.Tier >= HighTierFrom ? _barHigh : _barLow));
            if (_imgCard != null && card != null)
            {
                _imgCard.sprite = card;
            }
            if (_imgBarValue != null && bar != null)
            {
                _imgBarValue.sprite = bar;
            }
        }

        /// <summary>
        /// The current value is capped at the target, so overshoot reads as target / target.
        /// Without damage it shows the target for reached tiers and a dash otherwise.
        /// </summary>
        private static string ProgressText(SocietiesMilestoneInfo info, long myDamage, bool hasDamage)
        {
            string target = SocietiesBossDefine.DamageText(info.TargetDamage);
            string current = hasDamage
                ? SocietiesBossDefine.DamageText(System.Math.Min(myDamage, info.TargetDamage))
                : (info.Reached ? target : NoDamageText);
            return current + " / " + target;
        }

        /// <summary>
        /// Glows are killed before the early return, so old tweens stop even when the grid or
        /// template is missing. The template is hidden so it never shows as a cell itself. Null
        /// awards give a count of 0, which hides every pooled cell.
        /// </summary>
        private void ApplyAwards(List<SocietiesAwardInfo> awards)
        {
            KillGlow();
            int count = awards?.Count ?? 0;
            if (_awardGrid == null || _awardCellTemplate == null)
            {
                return;
            }
            if (_awardCellTemplate.activeSelf)
            {
                _awardCellTemplate.SetActive(false);
            }

            for (int i = 0; i < count; i++)
            {
                if (i >= _awardCells.Count)
                {
                    var go = Instantiate(_awardCellTemplate, _awardGrid);
                    go.name = AwardCellName;
                    _awardCells.Add(go);
                }

                var cell = _awardCells[i];
                cell.SetActive(true);
                var glow = SocietiesAwardCellView.Fill(cell, awards[i], _frameAtlas, null, false, true, false);
                if (glow != null)
                {
                    _glowTweens.Add(glow);
                }
            }

            for (int i = count; i < _awardCells.Count; i++)
            {
                _awardCells[i].SetActive(false);
            }
        }

        /// <summary>
        /// Kill(false) stops each active tween without jumping to its end; the list is cleared
        /// either way.
        /// </summary>
        private void KillGlow()
        {
            for (int i = 0; i < _glowTweens.Count; i++)
            {
                var tween = _glowTweens[i];
                if (tween != null && tween.IsActive())
                {
                    tween.Kill(false);
                }
            }
            _glowTweens.Clear();
        }

        /// <summary>
        /// GetOrAddComponent reuses one component per row, and assigning OnClickCall replaces the
        /// previous handler instead of stacking another. Clicks do nothing unless the state is
        /// Redeemable and no request is pending.
        /// </summary>
        private void BindRedeemClick()
        {
            if (_imgReached == null)
            {
                return;
            }
            var click = _imgReached.gameObject.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = SoundType.ButtonClick;
            click.OnClickCall = () =>
            {
                if (_sending || _state != SocietiesMilestoneState.Redeemable)
                {
                    return;
                }
                _onClickRedeem?.Invoke(_info);
            };
        }

        /// <summary>
        /// A pending request on a redeemable tier shows the sending text before the normal
        /// per-state text.
        /// </summary>
        private static string StateText(
            SocietiesMilestoneInfo info,
            SocietiesMilestoneState state,
            long myDamage,
            bool hasDamage,
            bool sending)
        {
            if (sending && state == SocietiesMilestoneState.Redeemable)
            {
                return SendingText;
            }
            switch (state)
            {
                case SocietiesMilestoneState.Reached:
                    return TxtReached;
                case SocietiesMilestoneState.Redeemable:
                    return RedeemText;
                case SocietiesMilestoneState.Geted:
                    return GetedText;
                default:
                    return NotReachedText(info, myDamage, hasDamage);
            }
        }

        private static string NotReachedText(SocietiesMilestoneInfo info, long myDamage, bool hasDamage)
        {
            return TxtNotReached;
        }

        private static Color StateColor(SocietiesMilestoneState state, bool sending)
        {
            if (sending && state == SocietiesMilestoneState.Redeemable)
            {
                return Sending;
            }
            switch (state)
            {
                case SocietiesMilestoneState.Reached:
                    return Reached;
                case SocietiesMilestoneState.Redeemable:
                    return Redeemable;
                case SocietiesMilestoneState.Geted:
                    return Geted;
                default:
                    return Doing;
            }
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        /// <summary>
        /// Returns the fallback when the localization manager is absent or the lookup is empty.
        /// </summary>
        private static string Localized(string key, string fallback)
        {
            var value = LocalizationMGR.Inst?.GetLocalizedString(key);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
            return fallback;
        }

        /// <summary>
        /// A localized format that string.Format rejects, such as one with a {1} placeholder, falls
        /// back to the built-in format.
        /// </summary>
        private static string TierText(int tier)
        {
            var format = Localized(MsgTierFormat, TxtTierFormat);
            try
            {
                return string.Format(format, tier);
            }
            catch (System.FormatException)
            {
                return string.Format(TxtTierFormat, tier);
            }
        }

        /// <summary>
        /// These keys are written inline rather than as constants, but resolve through the same
        /// fallback path.
        /// </summary>
        private static string TxtReached { get { return Localized("780", "已達成"); } }
        private static string TxtSettleTag { get { return Localized("31360", "結算後發放"); } }
        private static string TxtNotReached { get { return Localized("31085", "未達成"); } }
    }
}
