/*
 * Renders one row of the plan list inside a recycled scroll cell. ConfigureCell is the only method
 * that changes the row: it sets name, awards, cost, lock state, active tag, background and text
 * colours from the plan, the selected level, the manage flag and the click callback it receives.
 * The award row and some child lookups are created on first use and kept while the cell is reused.
 * The activate click reads the current plan and callback when clicked, so a cell rebound to
 * another plan reports the new one.
 */
using PolyAndCode.UI;
using System;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{

    public class SocietiesPlanItemActor : MonoBehaviour, ICell
    {
        private const string IDActivate = "31410";
        private const string IDActiveTag = "31411";
        private const string IDPlanLevelLabel = "31441";
        private const string IDLvFormat = "31025";
        private const string IDWeekLocked = "31448";
        private const string TxtActivate = "啟用";
        private const string TxtActiveTag = "本週啟用中";
        private const string TxtWeekLocked = "本週已選定";

        /// <summary>
        /// Used when SocietiesPlanDefine.Name returns empty; with the fallback formats, level 7
        /// gives the level label, a space and Lv7.
        /// </summary>
        private static string NameFallback(long planLevel)
        {
            return SocietiesPlanDefine.Localized(IDPlanLevelLabel, "計畫等級") + " "
                + string.Format(SocietiesPlanDefine.Localized(IDLvFormat, "Lv{0}"), planLevel);
        }

        /// <summary>
        /// TextNormal is for unlocked rows and TextLocked for locked ones; both apply only to the
        /// name and award texts.
        /// </summary>
        private static readonly Color TextNormal = new Color32(53, 53, 53, 255);
        private static readonly Color TextLocked = new Color32(99, 120, 135, 255);

        [SerializeField] private Image _imgBg;
        [SerializeField] private Text _txtName;
        [SerializeField] private Text _txtDetail;
        [SerializeField] private Text _txtAward;
        [SerializeField] private Text _txtCost;
        [SerializeField] private GameObject _objActivate;
        [SerializeField] private Text _txtActivate;
        [SerializeField] private GameObject _objWeekLocked;
        [SerializeField] private Text _txtWeekLocked;
        [SerializeField] private GameObject _objLock;
        [SerializeField] private Text _txtLock;
        [SerializeField] private GameObject _objLockMask;
        [SerializeField] private GameObject _objActiveTag;
        [SerializeField] private Sprite _spriteRowOpen;
        [SerializeField] private Sprite _spriteRowLocked;
        [SerializeField] private Sprite _spriteRowActive;
        [SerializeField] private Sprite[] _rarityFrames;

        [SerializeField] private SpriteAtlas _frameAtlas;
        /// <summary>
        /// Built on the first ConfigureCell and kept for the life of the cell.
        /// </summary>
        private SocietiesAwardRow _awardRow;
        private Text _txtActiveTag;
        private const string NodeActivateRedPoint = "img_PlanActivateRedPoint";
        private GameObject _objActivateRedPoint;
        /// <summary>
        /// Set once the red-point lookup has run, so a missing node is not searched again.
        /// </summary>
        private bool _activateRedPointBound;

        private SocietiesPlanInfo _info;
        private Action<SocietiesPlanInfo> _onClickActivate;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
        }

        /// <summary>
        /// A null info returns at once and leaves whatever the cell showed before.
        /// </summary>
        public void ConfigureCell(SocietiesPlanInfo info, int cellIndex, long selectedPlanLevel, bool canManage, Action<SocietiesPlanInfo> onClickActivate)
        {
            if (info == null)
            {
                return;
            }

            _info = info;
            _onClickActivate = onClickActivate;
            string localized = SocietiesPlanDefine.Name(info.PlanLevel);
            SetText(_txtName, string.IsNullOrEmpty(localized) ? NameFallback(info.PlanLevel) : localized);
            // Bound once to this cell's own transform; SetRarityFrames is called only when exactly
            // four frames are assigned.
            if (_awardRow == null)
            {
                _awardRow = new SocietiesAwardRow();
                _awardRow.Bind(transform, _frameAtlas);
                _awardRow.UseHexShardIcon();
                if (_rarityFrames != null && _rarityFrames.Length == 4)
                {
                    _awardRow.SetRarityFrames(_rarityFrames);
                }
            }
            _awardRow.Show(SocietiesPlanDefine.AwardsOf(info.PlanPrizeID));
            if (_txtDetail != null)
            {
                SetActive(_txtDetail.gameObject, false);
            }
            SetText(_txtAward, SocietiesPlanDefine.AwardText(info.PlanPrizeID));
            SetText(_txtCost, SocietiesPlanDefine.CostLabel(info.PlanCost));

            // NoSelected is 0, so any nonzero level means a plan was already chosen this week. A
            // row is active when the server flagged it or when its level matches the selected one.
            bool anySelected = selectedPlanLevel != SocietiesPlanDefine.NoSelected;
            bool isActive = info.Selected || info.PlanLevel == selectedPlanLevel;
            SetActive(_objActiveTag, isActive);
            if (isActive)
            {
                if (_txtActiveTag == null && _objActiveTag != null)
                {
                    _txtActiveTag = _objActiveTag.GetComponentInChildren<Text>(true);
                }

                SetText(_txtActiveTag, SocietiesPlanDefine.Localized(IDActiveTag, TxtActiveTag));
            }
            SetActive(_objLock, !info.Unlocked);
            SetActive(_objLockMask, !info.Unlocked);
            if (!info.Unlocked)
            {
                SetText(_txtLock, SocietiesPlanDefine.LockLabel(info.PlanLevel));
            }

            // Only a manager gets an action, and only on an unlocked, inactive row. With nothing
            // selected, the activate button and possibly its red point are shown; otherwise the
            // week-locked object is shown and takes the click binding. Example: selected 2, row 3
            // unlocked, canManage true shows week-locked, and a click still sends level 3's info.
            // When canAct is false, both objects are hidden and keep their earlier bindings.
            bool canAct = canManage && info.Unlocked && !isActive;
            SetActive(_objActivate, canAct && !anySelected);
            SetActive(_objWeekLocked, canAct && anySelected);
            SetActive(ActivateRedPoint, canAct && !anySelected && SocietiesPlanRedDot.ShowOnRow(info));
            if (canAct)
            {
                SetText(_txtActivate, SocietiesPlanDefine.Localized(IDActivate, TxtActivate));
                SetText(_txtWeekLocked, SocietiesPlanDefine.Localized(IDWeekLocked, TxtWeekLocked));
                BindActivate(anySelected ? _objWeekLocked : _objActivate);
            }

            if (_imgBg != null)
            {
                // Active takes precedence over unlocked, and unlocked over locked; a null sprite
                // leaves the current background in place.
                Sprite bg = isActive ? _spriteRowActive : (info.Unlocked ? _spriteRowOpen : _spriteRowLocked);
                if (bg != null)
                {
                    _imgBg.sprite = bg;
                }
            }

            Color textColor = info.Unlocked ? TextNormal : TextLocked;
            SetColor(_txtName, textColor);
            SetColor(_txtAward, textColor);
        }

        private void OnDestroy()
        {
            _awardRow?.Clear();
        }

        /// <summary>
        /// Transform.Find with a plain name matches only a direct child of the activate object. The
        /// flag is set before the search, so the lookup runs once even when it finds nothing.
        /// </summary>
        private GameObject ActivateRedPoint
        {
            get
            {
                if (!_activateRedPointBound && _objActivate != null)
                {
                    _activateRedPointBound = true;
                    Transform match = _objActivate.transform.Find(NodeActivateRedPoint);
                    _objActivateRedPoint = match != null ? match.gameObject : null;
                }
                return _objActivateRedPoint;
            }
        }

        private void BindActivate(GameObject target)
        {
            if (target == null)
            {
                return;
            }

            ClickEventWithSound click = target.GetOrAddComponent<ClickEventWithSound>();
            click.SoundType = SoundType.ButtonClick;
            // The lambda reads _info and _onClickActivate at click time, so it always uses the
            // latest ConfigureCell values, even on a target whose binding was not refreshed.
            click.OnClickCall = () => { _onClickActivate?.Invoke(_info); };
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
            {
                target.text = value;
            }
        }

        private static void SetActive(GameObject target, bool active)
        {
            if (target != null)
            {
                target.SetActive(active);
            }
        }

        private static void SetColor(Graphic target, Color color)
        {
            if (target != null)
            {
                target.color = color;
            }
        }
    }
}
