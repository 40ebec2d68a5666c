/*
 * Renders one card in a FancyScrollView gacha pool carousel and keeps its countdown label current.
 * UpdateContent chooses the general or activity layout from the pool info. It loads the card
 * picture through the shared texture cache, sets the localized name and tag, and fixes the time
 * style before drawing the time. UpdatePosition scrubs a scroll animation and scales the card by
 * its distance from the center. Between content changes, Update polls the countdown and rewrites
 * the label only when the formatter's token or tip state changes.
 */
using System;
using Cysharp.Threading.Tasks;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class GachaPoolCell : FancyScrollView.FancyCell<GachaPoolItemData, Context>, Event.IEventListener<GachaEvent>
    {
        /// <summary>
        /// Hashes the animator state name once, so StringToHash does not run on every scroll
        /// update.
        /// </summary>
        private static class AnimatorHash
        {
            public static readonly int Scroll = UnityEngine.Animator.StringToHash("scroll");
        }

        private const string PoolTypeGeneral = "常駐池";
        private const string PoolTypeActivity = "活動池";
        private const string LocKeyPoolTimePermanent = "7238";
        private const string SpriteAllOn = "lottery_pool_pic_all";
        private const string SpriteAllOff = "lottery_pool_pic_all";
        private const string SpriteSuffixOn = "_on";
        private const string SpriteSuffixOff = "_off";
        /// <summary>
        /// Scale a card reaches once it is a full cell interval or more from the center (see
        /// ApplyFocus).
        /// </summary>
        private const float SideCardScale = 0.8571429f;
        private const int TimeFontMaxLimited = 22;
        private const int TimeFontMaxPermanent = 22;
        private static readonly UnityEngine.Color32 NameOutlineColor = new UnityEngine.Color32(53, 53, 53, 255);
        private static readonly UnityEngine.Vector2 TimeTextInsetMinLimited = new UnityEngine.Vector2(36f, 4f);
        private static readonly UnityEngine.Vector2 TimeTextInsetMaxLimited = new UnityEngine.Vector2(-12f, -2f);
        private static readonly UnityEngine.Vector2 TimeTextInsetMinPermanent = new UnityEngine.Vector2(8f, 4f);
        private static readonly UnityEngine.Vector2 TimeTextInsetMaxPermanent = new UnityEngine.Vector2(-12f, -2f);

        [UnityEngine.SerializeField] private UnityEngine.Animator animator;
        [UnityEngine.SerializeField] private UnityEngine.UI.Text message;
        [UnityEngine.SerializeField] private UnityEngine.UI.Shadow message_back;
        [UnityEngine.SerializeField] private BoxOutline message_outline;
        [UnityEngine.SerializeField] private UnityEngine.UI.Image image;
        [UnityEngine.SerializeField] private Spine.Unity.SkeletonGraphic image_Light;
        [UnityEngine.SerializeField] private UnityEngine.UI.Image image_Pic;
        [UnityEngine.SerializeField] private UnityEngine.UI.Image image_Tag;
        [UnityEngine.SerializeField] private UnityEngine.Sprite image_Tag_CN;
        [UnityEngine.SerializeField] private UnityEngine.Sprite image_Tag_EN;
        [UnityEngine.SerializeField] private UnityEngine.UI.Button button;
        [UnityEngine.SerializeField] private UnityEngine.RectTransform time;
        [UnityEngine.SerializeField] private UnityEngine.UI.Text txt_time;
        [UnityEngine.SerializeField] private UnityEngine.CanvasGroup canvasGroup;
        [UnityEngine.SerializeField] private UnityEngine.RectTransform card;
        [UnityEngine.SerializeField] private UnityEngine.CanvasGroup image_Selected;
        [UnityEngine.SerializeField] private UnityEngine.UI.Image image_TimeBg;
        [UnityEngine.SerializeField] private UnityEngine.UI.Image image_Clock;
        [UnityEngine.SerializeField] private UnityEngine.Sprite timeBg_Limited;
        [UnityEngine.SerializeField] private UnityEngine.Sprite timeBg_Permanent;

        /// <summary>
        /// Seconds between countdown refreshes in Update.
        /// </summary>
        private const float TimePollInterval = 0.25f;
        private float _currentPosition;
        private bool _isSelected;
        /// <summary>
        /// Key of the most recent LoadPic request. A finished load whose key differs is dropped, so
        /// a reused cell never shows an older picture.
        /// </summary>
        private string _picKey;
        private string _characterID = "";
        private long _startTimeMs;
        private long _endTimeMs;
        /// <summary>
        /// Token last written to the label, compared together with _tipState. It starts at
        /// long.MinValue before any label is built.
        /// </summary>
        private long _timeToken = long.MinValue;
        private GachaTimeFormatter.PoolTipState _tipState;
        private float _timePollTimer;
        /// <summary>
        /// Set by SetTimeStyle. While it is true, Update does nothing and the label shows the
        /// permanent text.
        /// </summary>
        private bool _isPermanent;

        private void OnDestroy()
        {
            Event.EventMGR.UnSubscribe<GachaEvent>(this);
        }

        private void OnEnable()
        {
            // The animator cannot be sampled while the object is inactive, so the last stored
            // position is applied again when the cell comes back.
            UpdatePosition(_currentPosition);
        }

        private void Update()
        {
            if (_isPermanent)
            {
                return;
            }
            // Both times at zero or below means there is no schedule to count, so polling stops.
            if (_endTimeMs <= 0 && _startTimeMs <= 0)
            {
                return;
            }
            _timePollTimer += UnityEngine.Time.deltaTime;
            if (_timePollTimer < TimePollInterval)
            {
                return;
            }
            // The timer resets to zero rather than subtracting the interval, so refreshes happen
            // at least 0.25 s apart.
            _timePollTimer = 0f;
            ApplyTimeDisplay(false);
        }

        public void OnEventTrigger(GachaEvent events)
        {
            switch (events.Type)
            {
                default:
                    break;
            }
        }

        /// <summary>
        /// Subscribes to gacha events, which OnDestroy undoes. Clicks are forwarded to
        /// Context.OnCellClicked as this cell's Index.
        /// </summary>
        public override void Initialize()
        {
            Event.EventMGR.Subscribe<GachaEvent>(this);
            button.onClick.AddListener(() =>
            {
                Context.OnCellClicked?.Invoke(Index);
            });
        }

        public override void UpdateContent(GachaPoolItemData itemData)
        {
            // Selection is read before the branches because UpdateGeneralPool picks its sprite
            // from it.
            _isSelected = Context.SelectedIndex == Index;
            message.text = "";
            // A pool with no character IDs is shown as general whatever its type, which also keeps
            // UpdateActivityPool from indexing an empty list. Any other type with IDs matches
            // neither branch and keeps the picture, tag and time style from the previous data.
            if (itemData.Having.PoolType == PoolTypeGeneral || itemData.Having.CharacterIDs == null || itemData.Having.CharacterIDs.Count == 0)
            {
                UpdateGeneralPool();
            }
            else if (itemData.Having.PoolType == PoolTypeActivity)
            {
                UpdateActivityPool(itemData);
            }
            // Runs after the branches because ApplyTimeDisplay reads the _isPermanent value they
            // set.
            UpdateTimeDisplay(itemData);
            image_Light.gameObject.SetActive(false);
        }

        public override void UpdatePosition(float position)
        {
            _currentPosition = position;
            if (animator.isActiveAndEnabled)
            {
                // Samples the scroll clip at normalized time position and freezes it with speed 0.
                // Update(0) then applies that pose in this frame.
                animator.Play(AnimatorHash.Scroll, -1, position);
                animator.speed = 0;
                animator.Update(0);
            }
            ApplyFocus(position);
        }

        private void UpdateGeneralPool()
        {
            var spriteName = _isSelected ? SpriteAllOn : SpriteAllOff;
            LoadPic(spriteName);
            _characterID = "all";
            message.text = LocalizationMGR.Inst.GetLocalizedString("41") ?? "";
            ApplyNameOutlineColor();
            image_Tag.gameObject.SetActive(false);
            SetTimeStyle(true);
        }

        private void UpdateActivityPool(GachaPoolItemData itemData)
        {
            var characterId = itemData.Having.CharacterIDs[0].ToString();
            // Keeps the last three characters of the first ID: 10123 becomes "123", giving the
            // sprite key lottery_pool_pic_123. An ID string shorter than three characters makes
            // Substring throw.
            _characterID = characterId.Substring(characterId.Length - 3);
            image_Tag.gameObject.SetActive(true);
            ApplyLocalizedTag();
            SetTimeStyle(false);
            var spriteName = $"lottery_pool_pic_{_characterID}";
            LoadPic(spriteName);

            var characterTable = Singleton<CharacterTable>.Inst;

            // Linear search for the first character ID. If nothing matches, the name stays as the
            // empty text set in UpdateContent.
            foreach (var data in characterTable.GetAllCharacters())
            {
                if (data.CHARACTERS_ID == itemData.Having.CharacterIDs[0])
                {
                    message.text = LocalizationMGR.Inst.GetLocalizedString($"{data.CHARACTERS_NAME_ID}") ?? "";
                    ApplyNameOutlineColor();
                    break;
                }
            }
        }

        private void LoadPic(string key)
        {
            _picKey = key;
            var cacheData = Singleton<TextureCacheData>.Inst;

            cacheData.LoadData(key, sprite =>
            {
                // this != null uses Unity's overloaded check, so a callback that arrives after the
                // cell is destroyed writes nothing.
                if (sprite != null && this != null && _picKey == key)
                {
                    image_Pic.sprite = sprite;
                }
            }, true);
        }

        private void ApplyLocalizedTag()
        {
            if (image_Tag == null)
            {
                return;
            }
            var lm = LocalizationMGR.Inst;
            // Any suffix other than "_en" falls back to the CN tag sprite. A null sprite leaves
            // the current one in place.
            var sprite = lm.CurrentImageSuffix == "_en"
                ? image_Tag_EN
                : image_Tag_CN;
            if (sprite != null)
            {
                image_Tag.sprite = sprite;
            }
        }

        private void UpdateTimeDisplay(GachaPoolItemData itemData)
        {
            _startTimeMs = itemData.Having.StartTime;
            _endTimeMs = itemData.Having.EndTime;
            // Resetting the poll timer and forcing the redraw makes new data show at once, instead
            // of waiting for the token to change.
            _timePollTimer = 0f;
            ApplyTimeDisplay(true);
        }

        private void ApplyTimeDisplay(bool force)
        {
            // The permanent label is rewritten on every call with no token check, since Update
            // never reaches this path.
            if (_isPermanent)
            {
                txt_time.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyPoolTimePermanent);
                canvasGroup.alpha = 1;
                return;
            }
            var tipState = GachaTimeFormatter.GetTipState(_startTimeMs, _endTimeMs);
            var targetMs = GachaTimeFormatter.GetCountdownTargetMs(tipState, _startTimeMs, _endTimeMs);
            var remain = GachaTimeFormatter.GetRemain(targetMs);
            var displayToken = GachaTimeFormatter.GetDisplayToken(remain);
            // Non-forced calls skip all UI work, including the layout rebuild, unless the display
            // token or tip state changed.
            if (!force && displayToken == _timeToken && tipState == _tipState)
            {
                return;
            }
            _timeToken = displayToken;
            _tipState = tipState;
            var text = GachaTimeFormatter.BuildRemainText(remain, tipState);
            txt_time.text = text;
            // Empty text hides the time group through its alpha rather than by deactivating it.
            canvasGroup.alpha = string.IsNullOrEmpty(text) ? 0f : 1f;
            // Rebuilds the time container now, so its layout matches the new text length in this
            // frame.
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(time);
        }

        private void SetTimeStyle(bool isPermanent)
        {
            _isPermanent = isPermanent;
            image_TimeBg.sprite = isPermanent ? timeBg_Permanent : timeBg_Limited;
            // Resizes the background to the chosen sprite's own pixel size, so switching styles
            // can change its size.
            image_TimeBg.SetNativeSize();
            image_Clock.gameObject.SetActive(!isPermanent);
            txt_time.rectTransform.offsetMin = isPermanent ? TimeTextInsetMinPermanent : TimeTextInsetMinLimited;
            txt_time.rectTransform.offsetMax = isPermanent ? TimeTextInsetMaxPermanent : TimeTextInsetMaxLimited;
            txt_time.resizeTextMaxSize = isPermanent ? TimeFontMaxPermanent : TimeFontMaxLimited;
        }


        private void ApplyFocus(float position)
        {
            if (Context == null || Context.CellInterval <= 0)
            {
                return;
            }
            // Distance from the center position 0.5, measured in cell intervals and clamped to
            // 0..1. With CellInterval 0.2 and position 0.6, normalized is 0.5: the scale lands
            // halfway between 1 and SideCardScale, and the highlight alpha is 0.5. At 0.5 the card
            // is full size and fully highlighted.
            var normalized = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Abs(position - 0.5f) / Context.CellInterval);
            card.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(1f, SideCardScale, normalized);
            image_Selected.alpha = 1f - normalized;
        }

        private void ApplyNameOutlineColor()
        {
            message_back.effectColor = NameOutlineColor;
            message_outline.effectColor = NameOutlineColor;
        }
    }

    /// <summary>
    /// Immutable pair of a message and the pool info. The cell reads only Having.
    /// </summary>
    public class GachaPoolItemData
    {
        public string Message { get; }
        public GachaInformationPoolInfo Having { get; }

        public GachaPoolItemData(string message,GachaInformationPoolInfo having)
        {
            Message = message;
            Having = having;
        }
    }
}
