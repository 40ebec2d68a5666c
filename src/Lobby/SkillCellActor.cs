/*
 * Drives one skill cell in the lobby UI. On first use it looks up its child nodes by path and
 * caches them along with their original colors; SetData then tints the cell for locked or unlocked
 * state, fills the shard bar and text, and starts asynchronous loads for icon, SSR background and
 * type badge, each callback dropping its result if the cell has since been given another skill.
 * Separate setters toggle the selection outline, the equipped mark and the replace glow, whose
 * looping scale tween is stopped on disable. Subclasses can change the node path prefix, icon
 * scales, shard visibility and replace animation through virtual members.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;
using Utility.Localization;

namespace Lobby
{
    /// <summary>
    /// 技能格子控制器
    /// 只控制 UI 顯示
    /// </summary>
    public class SkillCellActor : MonoBehaviour
    {
        /// <summary>灰階 / 鎖定變暗的顏色（全格一致）。</summary>
        private static readonly Color LOCKED_TINT = new Color(0.7f, 0.7f, 0.7f, 1f);

        public static readonly Vector2 ICON_SIZE = new Vector2(268f, 252f);

        // 元件尋址（相對路徑）
        private const string UI_FRAME = "img_Frame";
        private const string UI_ICON = "img_SkillIcon";
        private const string UI_TYPE_BADGE = "img_TypeBadge";
        private const string UI_HINT = "img_SkillMask/img_Hint";
        private const string UI_BK = "img_SkillMask/img_SkillBk";
        private const string UI_LEVEL = "txt_Level";
        private const string UI_EXP_FILL_MASK = "bar_Exp/img_ExpFillMask";
        private const string UI_EXP_FILL = "bar_Exp/img_ExpFillMask/img_ExpFill";
        private const string UI_EXP_VALUE = "txt_ExpValue";
        private const string UI_EXP_BAR = "bar_Exp";
        private const string UI_SELECT = "img_SelectOutline";
        private const string UI_EQUIPPED = "img_EquippedCheck";
        private const string UI_EQUIPPED_TEXT = "img_EquippedCheck/txt_Using";
        private const string LOC_KEY_USING = "8399";
        private const string FALLBACK_USING = "使用中";
        private const string UI_LOCK = "img_Lock";
        private const string UI_REPLACE_GLOW = "img_ReplaceGlow";

        private const string LEVEL_FORMAT = "Lv.{0}";

        [SerializeField]
        private Sprite _spriteExpFillCollecting;   // 碎片蒐集中（未達升級所需）的填色圖

        private Image _imgFrame;
        private Image _imgIcon;
        private Image _imgTypeBadge;
        private Image _imgHint;
        private Image _imgBk;
        private Image _imgExpFillMask;
        private Image _imgExpFill;
        /// <summary>
        /// Not serialized: taken from the fill image's sprite when nodes are cached, so the
        /// prefab's own fill sprite serves as the can-upgrade look.
        /// </summary>
        private Sprite _spriteExpFillCanUpgrade;   // 可升級碎片顏色
        private Image _imgSelect;
        private Image _imgEquipped;
        private Graphic[] _equippedGraphics;       // 已裝備標記圖與其子元件
        /// <summary>
        /// Captured once at cache time; ApplyLockedTint multiplies these originals rather than
        /// current colors, so locking twice does not darken twice.
        /// </summary>
        private Color[] _equippedOriginColors;     // 與 _equippedGraphics 一一對應的原始顏色
        private Text _txtUsing;
        private Image _imgLock;
        private Image _imgReplaceGlow;
        private Text _txtLevel;
        private Text _txtExpValue;
        private Graphic[] _levelExpGraphics;       // 等級/經驗條圖/碎片數/經驗文字節點
        private Color[] _levelExpOriginColors;     // 與 _levelExpGraphics 一一對應的原始顏色

        // 經驗條節點
        private Transform _barExp;

        private Button _button;

        /// <summary>
        /// Set at the start of caching, so lookups run only once even when some nodes are missing.
        /// </summary>
        private bool _isInitialized;
        private int _skillID;

        public int SkillID => _skillID;

        /// <summary>
        /// Caching runs first because the button is found there; without a Button component no
        /// listener is added. Removing old listeners keeps a re-initialized cell from firing twice,
        /// and the click reads the skill id at click time, so it follows later SetData calls.
        /// </summary>
        public void Initialize(System.Action<int> onClick)
        {
            CacheNodes();

            if (_button == null)
            {
                return;
            }

            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(() =>
            {
                // 選取音效僅在玩家點格時發出，不掛在 SetData
                PlaySelectSound();
                onClick?.Invoke(_skillID);
            });
        }

        public void SetData(int characterID, int skillID, int level, bool isUnlocked, bool isMax, int shardOwned, int shardNeed, string rarity)
        {
            CacheNodes();

            // Stored before any load starts; each load callback compares its own skill id with
            // this to drop stale results.
            _skillID = skillID;

            // 格子內元件只受解鎖狀態影響（灰階）
            Color tint = isUnlocked ? Color.white : LOCKED_TINT;

            if (_imgFrame != null) _imgFrame.color = tint;
            if (_imgIcon != null) _imgIcon.color = tint;
            if (_imgTypeBadge != null) _imgTypeBadge.color = tint;
            if (_imgHint != null) _imgHint.color = tint;
            if (_imgBk != null) _imgBk.color = tint;

            // Equipped mark and level/shard graphics get the same tint but as a multiply of their
            // cached original colors.
            ApplyEquippedTint(isUnlocked);
            ApplyLockedTint(_levelExpGraphics, _levelExpOriginColors, isUnlocked);

            // 等級（狀態）
            if (_txtLevel != null) _txtLevel.text = string.Format(LEVEL_FORMAT, level);

            // 碎片（狀態）
            ApplyShard(isMax, shardOwned, shardNeed);

            // 解鎖（狀態） 
            SetActive(_imgLock, isUnlocked == false);

            // 技能 圖示 / 背景 / 類型圖示
            ApplyIconScale(rarity);
            // Scale is applied before loading; the icon stays hidden until its sprite arrives.
            LoadIcon(characterID, skillID, rarity);
            LoadBk(characterID, skillID, rarity);
            LoadTypeBadge(skillID, level);

            // 紅色小提示角色狀態圖示
            ApplyHint(characterID, skillID, level);
        }

        private static void PlaySelectSound()
        {
            SoundEvent.Trigger(SoundEventType.UI, SceneType.Lobby, SoundStateType.Default, "select_button", false, false, 0f, 0f, false, null, false, null, true);
        }

        public void SetSelected(bool value)
        {
            SetActive(_imgSelect, value);
        }

        public void SetEquipped(bool value)
        {
            if (value && _txtUsing != null)
            {
                // When the localized lookup returns null or empty, the built-in text is shown
                // instead.
                var text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_USING);
                _txtUsing.text = string.IsNullOrEmpty(text) ? FALLBACK_USING : text;
            }

            SetActive(_imgEquipped, value);
        }

        /// <summary>
        /// The wave index is only passed on to CreateReplaceHintTween; the base tween ignores it.
        /// </summary>
        public void SetReplaceGlow(bool value, int waveIndex = 0)
        {
            SetActive(_imgReplaceGlow, value);

            if (!value)
            {
                StopReplaceHint();
                return;
            }

            // 已在播就不重播：重複呼叫 SetReplaceGlow(true) 時，
            // 重 kill 重建會把縮放動畫反覆重置（看起來閃爍）
            if (_replaceHintTween != null && _replaceHintTween.IsActive())
            {
                return;
            }

            _replaceHintTween = CreateReplaceHintTween(waveIndex);
        }

        public void SetSourceHighlight(bool value)
        {
            // 共用模式：被替換來源與目標外框共用 img_ReplaceGlow 節點；
            // 外高亮走 SetSourceLift（預設 no-op）。
            SetActive(_imgReplaceGlow, value);

            SetSourceLift(value);
        }

        /// <summary>被替換來源外高亮的掛接 hook；基底預設 no-op。
        /// true 須幂等（反覆呼叫不可累積放大），false 須完整還原。</summary>
        protected virtual void SetSourceLift(bool value) { }

        /// <summary>
        /// Resets the skill id and hides overlays, lock, badge, hint and background; icon, level
        /// text and shard bar are left as they are.
        /// </summary>
        public void Clear()
        {
            CacheNodes();

            _skillID = 0;
            SetSelected(false);
            SetEquipped(false);
            SetReplaceGlow(false, 0);
            // Runs after SetReplaceGlow(false), which already hid the shared glow node, so its
            // remaining effect is letting subclasses undo the source lift.
            SetSourceHighlight(false);

            SetActive(_imgLock, false);

            SetActive(_imgTypeBadge, false);
            SetActive(_imgHint, false);

            SetActive(_imgBk, false);
        }

        /// <summary>是否顯示碎片升級區；子類可覆寫以隱藏。</summary>
        protected virtual bool ShowShard => true;

        // 圖示等比縮放倍率（原生圖 268×252 進格位框 208×208，等比縮放後裁圖填滿；子類可 override 改倍率）
        public const float ICON_SCALE_R = 1.4f;
        public const float ICON_SCALE_SR = 1.32f;
        public const float ICON_SCALE_SSR = 0.93f;
        protected virtual float IconScaleR => ICON_SCALE_R;
        protected virtual float IconScaleSr => ICON_SCALE_SR;
        protected virtual float IconScaleSsr => ICON_SCALE_SSR;

        public const string RARITY_SR = "SR";
        public const string RARITY_SSR = "SSR";

        public const float POOL_FRAME_INNER_WIDTH = 208f;

        private const string MAX_TEXT = "— MAX —";
        private const string SHARD_FORMAT = "{0}/{1}";

        /// <summary>技能替換浮動標：scale 1.06 / 0.6s yoyo loop。</summary>
        private const float BREATH_SCALE = 1.06f;
        private const float BREATH_HALF_DURATION = 0.6f;

        private Tween _replaceHintTween;
        private Vector3 _hintBaseScale;

        protected virtual Tween CreateReplaceHintTween(int waveIndex)
        {
            // The starting scale is captured here so RestoreReplaceHint can return to it; with
            // scale 1 the cell swings between 1 and 1.06, each half taking 0.6s, forever, and the
            // tween dies with the GameObject.
            _hintBaseScale = transform.localScale;
            return transform.DOScale(_hintBaseScale * BREATH_SCALE, BREATH_HALF_DURATION)
                            .SetEase(Ease.InOutSine)
                            .SetLoops(-1, LoopType.Yoyo)
                            .SetLink(gameObject);
        }

        /// <summary>被替換格還原時還原浮動起始 scale。</summary>
        protected virtual void RestoreReplaceHint()
        {
            transform.localScale = _hintBaseScale;
        }

        private void StopReplaceHint()
        {
            if (_replaceHintTween == null) return;
            // Kill(false) stops without snapping to the end value, so the scale is restored
            // explicitly afterwards.
            _replaceHintTween.Kill(false);
            _replaceHintTween = null;
            RestoreReplaceHint();
        }

        private void OnDisable()
        {
            // Disabling stops the tween and restores scale so the cell is not left part-way
            // through the animation.
            StopReplaceHint();
        }

        // 節點樹首次進入時依路徑尋址一次並快取：
        // 路徑 = 前綴（NodeRoot）+ 基底路徑
        private void CacheNodes()
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;

            _imgFrame = FindImage(UI_FRAME);
            _imgIcon = FindImage(UI_ICON);
            _imgTypeBadge = FindImage(UI_TYPE_BADGE);
            _imgHint = FindImage(UI_HINT);
            _imgBk = FindImage(UI_BK);
            _imgExpFillMask = FindImage(UI_EXP_FILL_MASK);

            _imgSelect = FindImage(UI_SELECT);
            _imgEquipped = FindImage(UI_EQUIPPED);
            CacheEquippedGraphics();
            _txtUsing = FindText(UI_EQUIPPED_TEXT);
            _imgLock = FindImage(UI_LOCK);
            _imgReplaceGlow = FindImage(UI_REPLACE_GLOW);
            _txtLevel = FindText(UI_LEVEL);
            _barExp = FindNode(UI_EXP_BAR);
            _button = GetComponent<Button>();

            // 不顯示碎片區時直接隱藏經驗條
            if (ShowShard)
            {
                _txtExpValue = FindText(UI_EXP_VALUE);
                _imgExpFill = FindImage(UI_EXP_FILL);
                if (_imgExpFill != null)
                {
                    _spriteExpFillCanUpgrade = _imgExpFill.sprite;
                }
            }
            else
            {
                SetActive(_barExp, false);
            }

            // Runs after the shard nodes are found so the value text is included; the Contains
            // check avoids adding it twice when it sits under the bar.
            CacheLevelExpGraphics();
        }

        /// <summary>
        /// 基底路徑的前綴（null 表直掛 Prefab 根下）。
        /// 供「嵌套結構」的後代格覆寫
        /// </summary>
        protected virtual string NodeRoot => null;

        /// <summary>
        /// 依節點路徑尋址；找不到時退回同名遍尋
        /// 路徑 = NodeRoot + path
        /// </summary>
        private Transform FindNode(string path)
        {
            // The prefix applies only to the direct path; the fallback searches the whole subtree
            // for the last path segment, so "img_SkillMask/img_Hint" falls back to the first node
            // named "img_Hint".
            var root = NodeRoot;
            var fullPath = string.IsNullOrEmpty(root) ? path : root + "/" + path;

            var node = transform.Find(fullPath);
            if (node != null)
            {
                return node;
            }

            var lastSlash = path.LastIndexOf('/');
            var nodeName = lastSlash >= 0 ? path.Substring(lastSlash + 1) : path;
            node = FindByName(transform, nodeName);

            return node;
        }

        /// <summary>
        /// Depth-first, checking each child before its descendants; returns the first match or
        /// null.
        /// </summary>
        private static Transform FindByName(Transform root, string nodeName)
        {
            var childCount = root.childCount;
            for (int i = 0; i < childCount; i++)
            {
                var child = root.GetChild(i);
                if (child.name == nodeName)
                {
                    return child;
                }

                var found = FindByName(child, nodeName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
        private Image FindImage(string path)
        {
            var node = FindNode(path);
            return node == null ? null : node.GetComponent<Image>();
        }

        private Text FindText(string path)
        {
            var node = FindNode(path);
            return node == null ? null : node.GetComponent<Text>();
        }

        private void CacheEquippedGraphics()
        {
            if (_imgEquipped == null)
            {
                return;
            }

            // Includes inactive children, so hidden parts of the mark are tinted too.
            _equippedGraphics = _imgEquipped.GetComponentsInChildren<Graphic>(true);
            _equippedOriginColors = new Color[_equippedGraphics.Length];
            for (int i = 0; i < _equippedGraphics.Length; i++)
            {
                _equippedOriginColors[i] = _equippedGraphics[i].color;
            }
        }

        private void ApplyEquippedTint(bool isUnlocked)
        {
            ApplyLockedTint(_equippedGraphics, _equippedOriginColors, isUnlocked);
        }

        private void CacheLevelExpGraphics()
        {
            var list = new System.Collections.Generic.List<Graphic>();
            if (_txtLevel != null)
            {
                list.Add(_txtLevel);
            }
            if (_barExp != null)
            {
                list.AddRange(_barExp.GetComponentsInChildren<Graphic>(true));
            }
            if (_txtExpValue != null && !list.Contains(_txtExpValue))
            {
                list.Add(_txtExpValue);
            }

            _levelExpGraphics = list.ToArray();
            _levelExpOriginColors = new Color[_levelExpGraphics.Length];
            for (int i = 0; i < _levelExpGraphics.Length; i++)
            {
                _levelExpOriginColors[i] = _levelExpGraphics[i].color;
            }
        }

        /// <summary>
        /// Both arrays come from the same cache pass, so index i in each refers to the same
        /// graphic; null entries are skipped.
        /// </summary>
        private static void ApplyLockedTint(Graphic[] graphics, Color[] originColors, bool isUnlocked)
        {
            if (graphics == null)
            {
                return;
            }

            for (int i = 0; i < graphics.Length; i++)
            {
                if (graphics[i] == null)
                {
                    continue;
                }

                // An original (1, 0.5, 0.2, 1) becomes (0.7, 0.35, 0.14, 1) when locked; alpha is
                // kept.
                graphics[i].color = isUnlocked ? originColors[i] : originColors[i] * LOCKED_TINT;
            }
        }
        private void LoadIcon(int characterID, int skillID, string rarity)
        {
            if (_imgIcon == null)
            {
                return;
            }

            // Hidden while loading so the previous skill's sprite is not shown.
            _imgIcon.enabled = false;

            System.Action<Sprite> onLoaded = (Sprite sprite) =>
            {
                // Drops the result if the cell was destroyed or SetData has since been called with
                // another skill.
                if (this == null || _imgIcon == null || _skillID != skillID)
                {
                    return;
                }

                _imgIcon.sprite = sprite;
                _imgIcon.enabled = (sprite != null);
            };

            // SSR 用前景圖，其餘用左側單圖
            if (rarity == RARITY_SSR)
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillFgSprite(characterID, skillID, onLoaded);
            }
            else
            {
                Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterID, skillID, onLoaded);
            }
        }

        // 等比縮放倍率依稀有度取自可覆寫的 IconScale 屬性
        private void ApplyIconScale(string rarity)
        {
            // Any rarity other than SR or SSR, including null, uses the R scale; the overridable
            // properties let subclasses change each value.
            var scale = rarity == RARITY_SSR ? IconScaleSsr
                      : rarity == RARITY_SR ? IconScaleSr
                      : IconScaleR;
            var scaleVec = new Vector3(scale, scale, 1f);

            // 圖示與背景同倍率
            if (_imgIcon != null)
            {
                _imgIcon.rectTransform.localScale = scaleVec;
            }
            if (_imgBk != null)
            {
                _imgBk.rectTransform.localScale = scaleVec;
            }
        }

        /// <summary>公開查表：稀有度 → 預設等比縮放倍率。</summary>
        public static float PoolIconScale(string rarity)
        {
            // Uses the constants, not the overridable properties, so subclass overrides do not
            // affect this result.
            return rarity == RARITY_SSR ? ICON_SCALE_SSR :
                   rarity == RARITY_SR ? ICON_SCALE_SR : ICON_SCALE_R;
        }

        // SSR 背景圖
        private void LoadBk(int characterID, int skillID, string rarity)
        {
            // 格子背景層
            if (_imgBk == null)
            {
                return;
            }

            // Hidden before any request, so SR and R cells and failed loads leave no old
            // background visible.
            SetActive(_imgBk, false);

            // 只有 SSR 有 Bk 圖；SR/R 保持隱藏
            if (rarity != RARITY_SSR)
            {
                return;
            }

            Singleton<SkillTextureCacheData>.Inst.LoadSkillBkSprite(characterID, skillID, (Sprite sprite) =>
            {
                if (this == null || _imgBk == null || _skillID != skillID)
                {
                    return;
                }

                _imgBk.sprite = sprite;
                SetActive(_imgBk, sprite != null);
            });
        }

        private void LoadTypeBadge(int skillID, int level)
        {
            // 格子右下類型圖示
            if (_imgTypeBadge == null)
            {
                return;
            }

            // 用 SkillTable 的 MARK 欄位查表；level 至少取 1
            var typeTag = Singleton<SkillTable>.Inst.FindMarkByIDLevel(skillID, Mathf.Max(level, 1));
            if (string.IsNullOrWhiteSpace(typeTag))
            {
                SetActive(_imgTypeBadge, false);
                return;
            }

            // 先隱藏等需要時再顯示
            SetActive(_imgTypeBadge, false);

            // Captured id the callback compares with the cell's current skill.
            var skillIDOwner = skillID;

            Singleton<SkillTextureCacheData>.Inst.LoadTagSprite(typeTag, (Sprite sprite) =>
            {
                if (this == null || _imgTypeBadge == null || _skillID != skillIDOwner)
                {
                    return;
                }

                _imgTypeBadge.sprite = sprite;
                SetActive(_imgTypeBadge, sprite != null);
            });
        }

        //碎片路線
        private void ApplyShard(bool isMax, int shardOwned, int shardNeed)
        {
            if (!ShowShard)
            {
                return;
            }

            // MAX：經驗條隱藏
            SetActive(_barExp, !isMax);

            if (!isMax)
            {
                if (_imgExpFillMask != null)
                {
                    // 遮罩 fill：現碎片 / 升級所需碎片（防除零）
                    _imgExpFillMask.fillAmount = shardNeed <= 0
                        ? 0f
                        : Mathf.Clamp01((float)shardOwned / shardNeed);
                }

                ApplyShardColor(shardOwned, shardNeed);
            }

            if (_txtExpValue == null)
            {
                return;
            }

            // MAX 顯示 MAX 文字；未滿級但需求無效（0）時隱藏
            var showTxt = isMax || shardNeed > 0;
            SetActive(_txtExpValue, showTxt);

            if (!showTxt)
            {
                return;
            }

            _txtExpValue.text = isMax
                ? MAX_TEXT
                : string.Format(SHARD_FORMAT, shardOwned, shardNeed);
        }

        // 技能碎片填色：碎片不足時用蒐集中圖，否則用可升級圖
        private void ApplyShardColor(int shardOwned, int shardNeed)
        {
            ApplyShardFillSprite(_imgExpFill, shardOwned, shardNeed, _spriteExpFillCanUpgrade, _spriteExpFillCollecting);
        }

        // 技能碎片填色的共用入口：
        // 碎片未達升級所需且有蒐集中圖時用 collectingSprite，否則用 canUpgradeSprite。
        public static void ApplyShardFillSprite(Image fill, int shardOwned, int shardNeed, Sprite canUpgradeSprite, Sprite collectingSprite)
        {
            if (fill == null)
            {
                return;
            }

            // Need 10, owned 7 and a collecting sprite set picks collecting; owned 10 or a need of
            // 0 picks can-upgrade. A null choice leaves the fill's sprite unchanged.
            var sprite = shardNeed > 0 && shardOwned < shardNeed && collectingSprite != null ? collectingSprite : canUpgradeSprite;
            if (sprite != null && fill.sprite != sprite)
            {
                fill.sprite = sprite;
            }
        }

        //紅色小提示角色狀態圖示
        private void ApplyHint(int characterID, int skillID, int level)
        {
            if (_imgHint == null)
            {
                return;
            }

            var characterItem = Singleton<ResourceService>.Inst.GetCharacterItem(characterID);
            if (characterItem == null)
            {
                // With no character item there is no sprite to use, so the hint is hidden.
                SetActive(_imgHint, false);
                return;
            }

            // 以 SKILL_TYPE 判定攻擊 / 防禦圖示
            var skillClass = Singleton<SkillTable>.Inst.FindDataByIDLevel(skillID, Mathf.Max(level, 1));
            // Skill type 10 takes the attack sprite; missing skill data or any other type takes
            // the defense sprite.
            var hintSprite = (skillClass != null && skillClass.SKILL_TYPE == 10)
                ? characterItem.Sprite_Skill_Attack
                : characterItem.Sprite_Skill_Defense;

            _imgHint.sprite = hintSprite;
            SetActive(_imgHint, hintSprite != null);
        }

        private static void SetActive(Component target, bool value)
        {
            if (target == null)
            {
                return;
            }

            // Skips the call when the active state already matches.
            if (target.gameObject.activeSelf != value)
            {
                target.gameObject.SetActive(value);
            }
        }

    } // class SkillCellActor


} // namespace Lobby
