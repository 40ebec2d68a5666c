/*
 * Drives a lobby level-info panel. SetData fills the title, name and HP text and loads a chapter
 * banner. SetSkillIcon fills four rows of skill icons and picks a boss picture. SetAward shows
 * merged rewards in a looping scroll list, and the enter button starts the battle plot. Initialize
 * must run first: it looks up child widgets, records the icon's base rect and sets up the award
 * scroll and click handlers. Async loads compare a captured version counter with the current one
 * and drop stale results; the boss picture falls back from NPC portrait to full-body sprite to
 * Spine skeleton.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Spine.Unity;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    public class LevelInfoActor : MonoBehaviour
    {
        /// <summary>
        /// True while the unscaled clock is before the time stored by the last accepted enter;
        /// unscaled time keeps the cooldown running even when Time.timeScale is zero, and the
        /// field's initial 0 means the first click is never blocked.
        /// </summary>
        public bool IsEnterCoolingDown => Time.unscaledTime < _enterCooldownUntil;

        #region
        [SerializeField] private GameObject AwardItemPrefab;
        [SerializeField] private RectTransform content;
        /// <summary>
        /// Passed to every Utilities.Select lookup made in InitializeUI and InitializeUIClickEvent.
        /// </summary>
        protected readonly Dictionary<string, GameObject> RootTransformCache = new();
        [SerializeField] private Text txt_Title;
        [SerializeField] private Text txt_Name;
        [SerializeField] private Text txt_Hp;
        [SerializeField] private Image img_Character_Icon;        
        [SerializeField] private Image img_Character_IconShadow;
        [SerializeField] private Image img_Banner;
        [SerializeField] private Image[] img_skill_R1;
        [SerializeField] private Image[] img_skill_R2;
        [SerializeField] private Image[] img_skill_R3;
        [SerializeField] private Image[] img_skill_R4;
        AwardLoopVerticalScrollInitialize _awardScroll;
        LoopScrollRect _scrollViewTerms;
        MainStoryData _mainStoryData;
        /// <summary>
        /// Incremented by each SetData; a banner callback applies its sprite only while its
        /// captured value still matches, so a slow load for an earlier level cannot overwrite a
        /// newer banner.
        /// </summary>
        int _bannerVersion;
        /// <summary>
        /// The sprite the banner image had when InitializeUI ran; restored when the chapter key has
        /// no season/chapter pattern or the banner load returns null.
        /// </summary>
        Sprite _defaultBanner;
        /// <summary>
        /// Bumped by SetSkillIcon and shared by the skill icon, portrait, full-body and Spine
        /// callbacks, so one bump invalidates all of them at once.
        /// </summary>
        int _iconVersion;
        const float EnterCooldownSeconds = 3f;
        float _enterCooldownUntil;
        SkeletonGraphic _bossSpine;
        /// <summary>
        /// Captured once in InitializeUI; SetBossPortrait restores the icon to these before each
        /// new picture, and all portrait layout math is measured from them.
        /// </summary>
        Vector2 _bossSpineBasePosition;
        Vector2 _iconBasePosition;
        Vector2 _iconBaseSize;
        Vector2 _iconShadowBasePosition;

        const string BossIdleAnimation = "2p_wait01";
        const string DefaultSkinName = "default";
        const float BossSpineFill = 0.9f;
        const float BossSpineMaxScale = 1.6f;
        /// <summary>
        /// Skin IDs whose integer quotient by 10000 equals 10 (for example 100101 / 10000 = 10) try
        /// a full-body sprite first; any other ID goes straight to the Spine skeleton.
        /// </summary>
        const int CharacterSkinPrefixDivisor = 10000;
        const int CharacterSkinPrefix = 10;
        const float PortraitHeadTopRow = 22f;
        const float PortraitFaceColumn = 415f;
        const float DefaultFullBodyHeadTopRow = 450f;
        const float BannerTopMargin = 10f;
        /// <summary>
        /// Per-skin overrides for full-body layout: x becomes headTopRow and y becomes
        /// contentTopRow in GetAlignedPortraitPosition.
        /// </summary>
        static readonly Dictionary<int, Vector2> BossFullBodyTopRows = new() {
            { 100101, new Vector2(443f, 443f) },
            { 100201, new Vector2(240f, 240f) },
            { 100901, new Vector2(640f, 382f) },
            { 101201, new Vector2(241f, 241f) },
            { 101301, new Vector2(447f, 400f) },
        };
        /// <summary>
        /// Per-skin NPC portrait layout: x and y give the portrait size, z is used as both head-top
        /// and content-top row, and w is the face column.
        /// </summary>
        static readonly Dictionary<int, Vector4> BossNpcPortraitLayouts = new() {
            { 190202, new Vector4(848f, 1264f, 32f, 422f) }
        };
        /// <summary>
        /// Reused scratch array handed by ref to Skeleton.GetBounds in FitBossSpine.
        /// </summary>
        float[] _bossSpineBoundsBuffer = new float[8];
        /// <summary>關卡補充面板沿用共用關閉提示。</summary>
        RectTransform _closeHintRoot;
        /// <summary>
        /// Set in InitializeUI only when a CloseHintRoot child exists; otherwise both stay null and
        /// FitCloseHintRoot returns at once.
        /// </summary>
        CloseHintFlash _closeHint;
        #endregion
        #region
        public void ShowCanvas()
        {
            gameObject.SetActive(true);
            // Refitted on every show so the hint covers the parent's current size.
            FitCloseHintRoot();
        }

        public void HideCanvas()
        {
            gameObject.SetActive(false);
            // Clear drops the level data and empties the award list, so a hidden panel cannot
            // enter the previous level or show its rewards next time.
            Clear();
        }

        public void Initialize()
        {
            // Ensures a GraphicRaycaster so pointer clicks reach the graphics under this object,
            // which both click handlers rely on.
            gameObject.GetOrAddComponent<GraphicRaycaster>();
            InitializeUI();
            InitializeUIClickEvent();
        }

        public void SetData(MainStoryData data, string title, string name, string hp)
        {
            _mainStoryData = data;
            // Captured before the async load; the bump also invalidates any banner load still
            // pending from an earlier call.
            int version = ++_bannerVersion;
            txt_Title.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(title ?? "");
            txt_Name.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(name ?? "");
            txt_Hp.text = hp;

            // A null or non-matching chapter key yields a null key, so the default banner is shown
            // and no load starts.
            string bannerKey = GetBannerKey(_mainStoryData?.ChapterMainKey);
            if (bannerKey == null)
            {
                img_Banner.sprite = _defaultBanner;
                return;
            }

            Singleton<TextureCacheData>.Inst.LoadData(bannerKey, sprite =>
            {
                // this == null uses Unity's overloaded equality and is true once the component has
                // been destroyed.
                if (version != _bannerVersion || this == null) return;
                img_Banner.sprite = sprite != null ? sprite : _defaultBanner;
            }, false);
        }

        public void SetSkillIcon(int characterID, int skinID, int[] R1, int[] R2, int[] R3, int[] R4)
        {
            // bump版本 → 飛行中舊技能/Boss圖回呼會自動過期,免再引用.
            _iconVersion++;
            // Each row shows as many slots as it has IDs and hides the rest.
            ApplySkillIcons(img_skill_R1, R1, skinID);
            ApplySkillIcons(img_skill_R2, R2, skinID);
            ApplySkillIcons(img_skill_R3, R3, skinID);
            ApplySkillIcons(img_skill_R4, R4, skinID);

            // Previous boss visuals are cleared before the new load: Spine hidden, and a null
            // sprite disables both icon images and resets their rect to the base values.
            HideBossSpine();
            SetBossPortrait(null);

            MonsterClass monster = Singleton<MonsterTable>.Inst.FindDataByID(characterID);
            if (monster != null)
            {
                // Copied into locals so the callback compares against this call's version and
                // skin.
                int version = _iconVersion, monsterSkinID = monster.SKIN_ID;
                Singleton<TextureCacheData>.Inst.LoadData(
                    $"img_npc{monsterSkinID}_normal",
                    sprite =>
                    {
                        if (version != _iconVersion || this == null) return;
                        if (sprite != null)
                        {
                            SetBossPortrait(sprite);
                            // Only skins listed in BossNpcPortraitLayouts get a custom rect; other
                            // portraits keep the base rect set by SetBossPortrait.
                            if (BossNpcPortraitLayouts.TryGetValue(monsterSkinID, out Vector4 l))
                            {
                                Vector2 size = new(l.x, l.y);
                                SetBossIconRect(GetAlignedPortraitPosition(size, l.z, l.z, l.w), size);
                            }
                        }
                        else LoadBossFullBody(monsterSkinID, version);
                    },
                    false);
            }
        }

        /// <summary>
        /// Runs the same unlock check and cooldown as the enter button, without the panel needing
        /// to be shown.
        /// </summary>
        public void EnterLevel(MainStoryData data)
        {
            _mainStoryData = data;
            OnClickEnter();
        }

        public void SetAward(List<int> prizeIDs, bool isDone)
        {
            // An empty list returns early and leaves whatever award list was shown before.
            if (prizeIDs.Count == 0) return;

            List<PrizeInfo> priceList = new List<PrizeInfo>();
            for (int i = 0; i < prizeIDs.Count; i++)
            {
                PrizeInfo prizeInfo = Singleton<PrizeTable>.Inst.FindDataByID(prizeIDs[i]);
                priceList.Add(prizeInfo);
            }

            // 直接使用完整的PrizeSetting對象
            List<List<PrizeSetting>> list = new List<List<PrizeSetting>>();
            for (int i = 0; i < priceList.Count; i++)
            {
                // Each prize's PRIZE_SETTING list is collected as one group; MergePrizeByItemName
                // flattens the groups and sums by item name.
                list.Add(priceList[i].PRIZE_SETTING);
            }

            // 按ITEM_NAME合併獎勵.
            List<PrizeSetting> mergedPrizes = MergePrizeByItemName(list);

            _awardScroll.SetListBank(mergedPrizes, isDone);
        }

        /// <summary>Story 主線獎勵項使用 [itemName,quantity]。</summary>
        public void SetAward(List<List<string>> reward, bool isDone)
        {
            // Keyed by item name; a repeated name adds to the first entry. Example:
            // [["gold","5"],["gold","x"],["gem","2"]] gives gold 5 (the unparsable "x" counts as
            // 0) and gem 2.
            Dictionary<string, PrizeSetting> merged = new Dictionary<string, PrizeSetting>();
            if (reward != null)
            {
                foreach (List<string> entry in reward)
                {
                    // Entries shorter than two elements or with an empty item name are skipped.
                    if (entry == null || entry.Count < 2) continue;
                    string itemName = entry[0];
                    if (string.IsNullOrEmpty(itemName)) continue;
                    int quantity = int.TryParse(entry[1], out int n) ? n : 0;

                    if (merged.TryGetValue(itemName, out PrizeSetting existing))
                    {
                        existing.QUANTITY += quantity;
                    }
                    else
                    {
                        // Only ITEM_NAME and QUANTITY are set; every other PrizeSetting field
                        // keeps its default.
                        merged[itemName] = new PrizeSetting { ITEM_NAME = itemName, QUANTITY = quantity };
                    }
                }
            }

            _awardScroll.SetListBank(new List<PrizeSetting>(merged.Values), isDone);
        }

        private void InitializeUI()
        {
            // These lookups by child name replace the serialized references; img_Banner and
            // img_Character_IconShadow keep their serialized values.
            txt_Title = Utilities.Select(RootTransformCache, transform, "txt_Title").GetComponent<Text>();
            txt_Name = Utilities.Select(RootTransformCache, transform, "txt_Name").GetComponent<Text>();
            txt_Hp = Utilities.Select(RootTransformCache, transform, "txt_Hp").GetComponent<Text>();
            img_Character_Icon = Utilities.Select(RootTransformCache, transform, "img_Character_Icon").GetComponent<Image>();
            // GetComponentsInChildren(true) also returns inactive children, so slot order follows
            // the hierarchy order under each rank object.
            img_skill_R1 = Utilities.Select(RootTransformCache, transform, "rank1").GetComponentsInChildren<Image>(true);
            img_skill_R2 = Utilities.Select(RootTransformCache, transform, "rank2").GetComponentsInChildren<Image>(true);
            img_skill_R3 = Utilities.Select(RootTransformCache, transform, "rank3").GetComponentsInChildren<Image>(true);
            img_skill_R4 = Utilities.Select(RootTransformCache, transform, "rank4").GetComponentsInChildren<Image>(true);
            content = Utilities.Select(RootTransformCache, transform, "awardinfo").GetComponent<RectTransform>();
            // Must be captured before any SetData changes the banner sprite.
            _defaultBanner = img_Banner != null ? img_Banner.sprite : null;
            // Captured before any boss layout moves or resizes the icon, so these are the
            // untouched base values.
            _iconBasePosition = img_Character_Icon.rectTransform.anchoredPosition;
            _iconBaseSize = img_Character_Icon.rectTransform.sizeDelta;
            _iconShadowBasePosition = img_Character_IconShadow.rectTransform.anchoredPosition;
            _bossSpine = Utilities.Select(RootTransformCache, transform, "spine_Boss").GetOrAddComponent<SkeletonGraphic>();
            // The Spine graphic must not take raycasts, so it cannot block clicks, and it stays
            // hidden until a Spine load succeeds.
            _bossSpine.raycastTarget = false;
            _bossSpineBasePosition = _bossSpine.rectTransform.anchoredPosition;
            _bossSpine.gameObject.SetActive(false);

            _scrollViewTerms = Utilities.Select(RootTransformCache, transform, "AwardLoopVerticalScroll").GetOrAddComponent<LoopScrollRect>();
            _awardScroll = _scrollViewTerms.GetComponent<AwardLoopVerticalScrollInitialize>();
            _awardScroll.Initialize();
            // Clearing first keeps a repeated Initialize from registering UpdateSliderValue twice.
            _scrollViewTerms.onValueChanged.RemoveAllListeners();
            _scrollViewTerms.onValueChanged.AddListener(UpdateSliderValue);

            GameObject closeRootObj = Utilities.Select(RootTransformCache, transform, "CloseHintRoot");
            if (closeRootObj != null)
            {
                _closeHintRoot = closeRootObj.GetComponent<RectTransform>();
                _closeHint = CloseHintFlash.AttachIn(_closeHintRoot);
            }
        }

        /// <summary>
        /// 把閃爍根撐滿父節點的大小並置中，再刷新關閉提示。
        /// </summary>
        void FitCloseHintRoot()
        {
            // Does nothing unless the panel's parent is a RectTransform to size against.
            if (_closeHintRoot == null || !(transform.parent is RectTransform parent)) return;
            _closeHintRoot.sizeDelta = parent.rect.size;
            _closeHintRoot.anchoredPosition = Vector2.zero;
            CloseHintFlash.RefreshHint(_closeHint);
        }

        private void InitializeUIClickEvent()
        {
            GameObject EnterBtn = Utilities.Select(RootTransformCache, transform, "btn_Enter");
            EnterBtn.AddComponent<ClickEventWithSound>().OnClickCall = OnClickEnter;

            // A click on the panel root itself hides the panel.
            gameObject.AddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
        }

        private void OnClickEnter()
        {
            // The cooldown is checked first, then the chapter unlock; the cooldown only starts
            // once both pass, so clicking a locked chapter does not start it.
            if (IsEnterCoolingDown) return;

            // With null data the unlock check is skipped.
            if (_mainStoryData != null
                && !MainChapterUnlock.CheckOpenBeforeEnter(_mainStoryData.ChapterMainKey))
            {
                return;
            }

            _enterCooldownUntil = Time.unscaledTime + EnterCooldownSeconds;

            Singleton<CacheData>.Inst.SetCardGameType(4);
            Singleton<CharacterRemarkTool>.Inst.GetRemarkSkillList();
            var fightingCharacterID = Singleton<UserEditorHandler>.Inst.FightCharacterID;

            string chapterMainKey = _mainStoryData.ChapterMainKey;
            int selectedSceneIndex = _mainStoryData.Index;
            // Only the current level (IsNow) is remembered as the last main-story chapter and
            // scene.
            if (_mainStoryData.IsNow)
            {
                Singleton<CacheData>.Inst.LastMainStoryChapterKey = chapterMainKey;
                Singleton<CacheData>.Inst.LastMainStorySceneIndex = selectedSceneIndex;
            }

            // The plot is set with the chapter key and scene index before the enter-condition
            // event is triggered.
            BattlePlotEvent.Trigger(BattlePlotEventType.SetPlot, null, 0, 0, null, null, null, chapterMainKey, null, selectedSceneIndex);
            BattlePlotEvent.Trigger(BattlePlotEventType.CheckEnterCondition);

            // Hiding also runs Clear, which resets _mainStoryData to null after the plot events
            // have already used it.
            HideCanvas();
        }

        private void Clear()
        {
            _mainStoryData = null;
            List<PrizeSetting> prizes = new List<PrizeSetting>();

            // 清空捲動項目
            var scroll = _scrollViewTerms.GetComponent<AwardLoopVerticalScrollInitialize>();
            scroll.SetListBank(prizes, false);
        }


        /// <summary>
        /// The first occurrence of each ITEM_NAME keeps its PRIZE_TYPE and TARGET_ID, and later
        /// quantities are added to it. Example: groups [[A×2],[A×3,B×1]] give A×5 and B×1. Each
        /// entry is a new PrizeSetting, so the summing never changes the table's objects.
        /// </summary>
        private List<PrizeSetting> MergePrizeByItemName(List<List<PrizeSetting>> prizeSettings)
        {
            Dictionary<string, PrizeSetting> itemPrizeMap = new Dictionary<string, PrizeSetting>();

            foreach (var prizeGroup in prizeSettings)
            {
                foreach (var prize in prizeGroup)
                {
                    string itemName = prize.ITEM_NAME;
                    if (itemPrizeMap.ContainsKey(itemName))
                    {
                        itemPrizeMap[itemName].QUANTITY += prize.QUANTITY;
                    }
                    else
                    {
                        itemPrizeMap[itemName] = new PrizeSetting
                        {
                            ITEM_NAME = prize.ITEM_NAME,
                            PRIZE_TYPE = prize.PRIZE_TYPE,
                            TARGET_ID = prize.TARGET_ID,
                            QUANTITY = prize.QUANTITY
                        };
                    }
                }
            }

            return new List<PrizeSetting>(itemPrizeMap.Values);
        }

        private void ApplySkillIcons(Image[] slots, int[] skills, int skinID)
        {
            if (slots == null) return;
            // A null skills array gives count 0, hiding every slot in the row.
            int count = skills != null ? Mathf.Min(skills.Length, slots.Length) : 0;

            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null) continue;
                slots[i].gameObject.SetActive(i < count);
            }

            // One version is captured for the whole row, matching the bump in SetSkillIcon.
            int version = _iconVersion;
            for (int i = 0; i < count; i++)
            {
                // Per-iteration copy, because a C# for-loop variable is shared by all lambdas
                // created in the loop.
                int index = i;
                Singleton<SkillTextureCacheData>.Inst.LoadSkillIcon(skinID, skills[index], sprite =>
                {
                    if (this == null || version != _iconVersion || slots[index] == null) return;
                    slots[index].sprite = sprite;
                });
            }
        }

        private void SetBossPortrait(Sprite sprite)
        {
            // Resetting the rect first keeps a previous boss's custom layout from sticking to the
            // new picture.
            SetBossIconRect(_iconBasePosition, _iconBaseSize);
            img_Character_Icon.sprite = sprite;
            img_Character_IconShadow.sprite = sprite;
            img_Character_Icon.enabled = sprite != null;
            img_Character_IconShadow.enabled = sprite != null;
        }

        void LoadBossFullBody(int skinID, int version)
        {
            if (skinID / CharacterSkinPrefixDivisor != CharacterSkinPrefix)
            {
                ShowBossSpine(skinID, version);
                return;
            }

            Singleton<ResourceService>.Inst.GetSkinFullBodySprite($"{skinID}", sprite =>
            {
                // Checked on arrival because another SetSkillIcon may have bumped the version
                // while the sprite was loading.
                if (version != _iconVersion || this == null) return;
                if (sprite == null)
                {
                    ShowBossSpine(skinID, version);
                    return;
                }

                SetBossPortrait(sprite);
                SetBossIconRect(GetFullBodyPosition(skinID), new Vector2(1282f, 2002f));
            });
        }

        /// <summary>
        /// Falls back to the classic skin ID only when the skin has no override and no
        /// FullBodyHeadTop row but a classic ID exists; the rows and face column then come from
        /// that classic ID.
        /// </summary>
        Vector2 GetFullBodyPosition(int skinID)
        {
            int monsterSkinID = skinID;
            if (!BossFullBodyTopRows.ContainsKey(skinID)
                && !FullBodyHeadTop.TryGetRow(skinID, out _)
                && ResourceService.TryGetClassicSkinID(skinID, out int classicSkinID))
            {
                monsterSkinID = classicSkinID;
            }

            GetBossTopRows(monsterSkinID, out float headTopRow, out float contentTopRow);

            return GetAlignedPortraitPosition(
                new Vector2(1282f, 2002f),
                headTopRow,
                contentTopRow,
                FullBodyHeadTop.GetFaceColumn(monsterSkinID));
        }

        Vector2 GetAlignedPortraitPosition(Vector2 sourceSize, float headTopRow, float contentTopRow, float faceColumn)
        {
            // 共用 icon 的舊高度是 socket 錨點
            float socketTopY = _iconBasePosition.y + _iconBaseSize.y * 0.5f - PortraitHeadTopRow;
            float faceCenterX = _iconBasePosition.x - _iconBaseSize.x * 0.5f + PortraitFaceColumn;
            // The formulas treat anchoredPosition as the rect centre. Example: base (0,0) size
            // 830×1000 gives socketTopY 478 and faceCenterX 0; a 1282×2002 source with head and
            // content rows 450 gives y = 478+450-1001 = -73; contentTopToBanner = -73+1001-450 =
            // 478.
            float y = socketTopY + headTopRow - sourceSize.y * 0.5f;

            // banner 頂緣就是最上安全線
            float contentTopToBanner = y + sourceSize.y * 0.5f - contentTopRow;
            float bannerTopY = GetBannerTopInIconParent() - BannerTopMargin;
            // Continuing the example with the banner top at 400: bannerTopY is 390, and 478 > 390
            // moves y down by 88 to -161, so the content top sits just under the banner.
            if (contentTopToBanner > bannerTopY)
                y -= contentTopToBanner - bannerTopY;

            // Shifts the rect so the source's faceColumn, measured from its left edge, lands on
            // faceCenterX; with faceColumn 641 on a 1282-wide source the x stays 0.
            return new Vector2(faceCenterX - (faceColumn - sourceSize.x * 0.5f), y);
        }

        static void GetBossTopRows(int skinID, out float headTopRow, out float contentTopRow)
        {
            // Lookup order: override table, then FullBodyHeadTop row, then the 450 default;
            // content top equals head top unless the override table gives both.
            if (BossFullBodyTopRows.TryGetValue(skinID, out Vector2 a))
            {
                headTopRow = a.x;
                contentTopRow = a.y;
                return;
            }

            if (!FullBodyHeadTop.TryGetRow(skinID, out headTopRow))
                headTopRow = DefaultFullBodyHeadTopRow;
            contentTopRow = headTopRow;
        }

        float GetBannerTopInIconParent()
        {
            // With no banner or no RectTransform parent, float.MaxValue disables the clamp in
            // GetAlignedPortraitPosition.
            if (img_Banner == null
                || !(img_Character_Icon.rectTransform.parent is RectTransform iconParent))
                return float.MaxValue;

            RectTransform banner = img_Banner.rectTransform;
            // The banner's top edge is taken through world space into the icon parent's local
            // space, so it can be compared with the icon's layout values.
            Vector3 topWorld = banner.TransformPoint(new Vector3(0f, banner.rect.yMax, 0f));
            return iconParent.InverseTransformPoint(topWorld).y;
        }

        void SetBossIconRect(Vector2 position, Vector2 size)
        {
            RectTransform iconTransform = img_Character_Icon.rectTransform;
            RectTransform shadowTransform = img_Character_IconShadow.rectTransform;
            iconTransform.anchoredPosition = position;
            iconTransform.sizeDelta = size;
            // The shadow keeps the offset it originally had from the icon, whatever position and
            // size the icon gets.
            shadowTransform.anchoredPosition = position + (_iconShadowBasePosition - _iconBasePosition);
            shadowTransform.sizeDelta = size;
        }

        void ShowBossSpine(int skinID, int version)
        {
            if (_bossSpine == null) return;

            string spineKey = $"{Singleton<MonsterSkinConfig>.Inst.ChangedMonsterSkinID(skinID)}_character";
            Singleton<SpineCacheData>.Inst.LoadData(spineKey, asset =>
            {
                if (this == null || _bossSpine == null || version != _iconVersion) return;
                // A null asset or any PlayBossSpine failure hides the skeleton, so a
                // half-initialized Spine is never left showing.
                if (asset == null || !PlayBossSpine(asset, skinID)) HideBossSpine();
            }, true);
        }

        bool PlayBossSpine(SkeletonDataAsset asset, int skinID)
        {
            var data = asset.GetSkeletonData(true);
            // Skeletons without the idle animation are rejected rather than shown static.
            if (data == null || data.FindAnimation(BossIdleAnimation) == null) return false;

            _bossSpine.skeletonDataAsset = asset;
            _bossSpine.initialSkinName = ResolveBossSkin(data, skinID);
            _bossSpine.gameObject.SetActive(true);
            _bossSpine.Initialize(true);
            if (_bossSpine.AnimationState == null) return false;

            _bossSpine.AnimationState.SetAnimation(0, BossIdleAnimation, true);
            _bossSpine.Update(0f);  // 套用第一幀再量 bounds
            FitBossSpine();
            return true;
        }

        /// <summary>
        /// Prefers the configured skin when it is not "default" and exists, then the first skin
        /// other than the default skin, and otherwise "default".
        /// </summary>
        static string ResolveBossSkin(Spine.SkeletonData data, int skinID)
        {
            string wanted = Singleton<MonsterSkinConfig>.Inst.MonsterSkin(skinID);
            if (wanted != DefaultSkinName && data.FindSkin(wanted) != null) return wanted;

            var skins = data.Skins;
            for (int i = 0; i < skins.Count; i++)
            {
                var skin = skins.Items[i];
                if (skin != null && skin != data.DefaultSkin) return skin.Name;
            }

            return DefaultSkinName;
        }

        void FitBossSpine()
        {
            var rt = _bossSpine.rectTransform;
            // Scale and position are reset first, so a previous boss's fit does not affect this
            // one's rect or placement.
            rt.localScale = Vector3.one;
            rt.anchoredPosition = _bossSpineBasePosition;

            var skeleton = _bossSpine.Skeleton;
            if (skeleton == null) return;
            skeleton.GetBounds(out float x, out float y, out float w, out float h, ref _bossSpineBoundsBuffer);
            // Zero or negative bounds leave the skeleton at base scale and position.
            if (w <= 0f || h <= 0f) return;

            // SkeletonGraphic 參考尺寸是放在 Canvas.referencePixelsPerUnit 下的 vertices，
            // 不能直接把世界座標當成 RectTransform UI pixel。
            Canvas canvas = _bossSpine.canvas;
            // Without a canvas, 100 units per unit is assumed.
            float referencePixelsPerUnit = canvas != null ? canvas.referencePixelsPerUnit : 100f;
            x *= referencePixelsPerUnit;
            y *= referencePixelsPerUnit;
            w *= referencePixelsPerUnit;
            h *= referencePixelsPerUnit;

            Rect iconRect = rt.rect;
            // Example: a 400×600 rect and 500×500 scaled bounds give min(0.72, 1.08, 1.6) = 0.72;
            // the 1.6 cap keeps small skeletons from being blown up.
            float scale = Mathf.Min(
                iconRect.width * BossSpineFill / w,
                iconRect.height * BossSpineFill / h,
                BossSpineMaxScale);

            // 身體中心抬高，但仍收斂在共用 icon 容器內，避免不同尺寸首領跑出原區塊。
            float bodyLift = iconRect.height * (1f - BossSpineFill) * 0.5f;
            float bodyMinY = iconRect.yMin + bodyLift;
            rt.localScale = new Vector3(scale, scale, 1f);
            rt.anchoredPosition = _bossSpineBasePosition + new Vector2(
                -(x + w * 0.5f) * scale,
                bodyMinY - y * scale);
        }

        void HideBossSpine()
        {
            // Only deactivates when active.
            if (_bossSpine != null && _bossSpine.gameObject.activeSelf)
                _bossSpine.gameObject.SetActive(false);
        }

        private void UpdateSliderValue(Vector2 scrollPosition)
        {
            // LoopScrollRect 沒有 Slider 進度條，捲動時不需要做任何事
        }

        private static string GetBannerKey(string chapterMainKey)
        {
            // The first "S<digits>C<digits>" anywhere in the key is used; a null key is matched as
            // empty and returns null.
            Match match = Regex.Match(chapterMainKey ?? string.Empty, "S(\\d+)C(\\d+)");
            if (!match.Success) return null;

            int season = int.Parse(match.Groups[1].Value);
            int chapter = int.Parse(match.Groups[2].Value);
            // Season and chapter are concatenated unpadded, then "10" is appended: "S2C13" gives
            // season 2 and chapter 13, so the key ends "21310".
            return $"story_chapter_info_banner_image_{season}{chapter}10";
        }
        #endregion
    }
}
