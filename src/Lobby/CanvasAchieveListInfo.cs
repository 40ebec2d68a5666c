/*
 * Drives a collection-achievement list page with three tabs (skins, textures, skills), each
 * showing the items in `_allItems` whose category string matches that tab. Callers load items with
 * ShowWithItems or SetItems. Every refresh then runs the same steps: hide checkbox animations,
 * rebuild the current tab's list through ApplyFilter, and re-evaluate the per-tab red points. Skin
 * and texture items go to loop-scroll initializers. Skill items are grouped by skill rank into
 * pre-placed cells inside a plain ScrollRect. Achievement events mark claimed items locally, and a
 * failed claim triggers one resync from the next server progress message.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.UI;
using Utility.Event;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 成就清單頁（收藏外觀／貼圖／技能）。
    /// 行為：
    ///   進場預設停在第 1 個頁籤（SwitchTab(1) 顯示 SkinLoopVerticalScroll）；
    ///   點 btn_Type_2 切到 TextureLoopVerticalScroll，點 btn_Type_3 切到 SkillLoopVerticalScroll。
    /// </summary>
    public class CanvasAchieveListInfo : BaseUIController,
        IEventListener<AchievementEvent>,
        IEventListener<BaseService.BaseServiceEvent>,
        IEventListener<LobbyEvent>
    {
        #region 參數
        /// <summary>
        /// Master list shared by every tab; ApplyFilter, the red-point check and claim-all all read
        /// it, and the event handlers change isGeted and currentQuantity on its items in place.
        /// </summary>
        private readonly List<AchieveItemInfo> _allItems = new List<AchieveItemInfo>();

        private Text _txtProcess;
        private RectTransform _collectedLabelRt;
        private Text _txtCharacterName;
        private Text _txtPageTitle;
        private int _characterId;

        /// <summary>
        /// Set by a failed claim and cleared by the first SetAchievementProgressInfo event that
        /// follows, so exactly one later progress message is applied through SyncFromServer.
        /// </summary>
        private bool _resyncOnNextProgressInfo;

        private SkinAchieveLoopScrollInitialize _skinScrollInitializer;
        private GameObject _skinScrollRoot;
        private TextureAchieveLoopScrollInitialize _textureScrollInitializer;
        private GameObject _textureScrollRoot;

        private GameObject _skillScrollRoot;
        private ScrollRect _skillScrollRect;
        /// <summary>
        /// Skill rank arrays have five slots so a rank (1..4) can index them directly; slot 0 is
        /// never filled.
        /// </summary>
        private readonly GameObject[] _skillRankBanners = new GameObject[5];
        private readonly Transform[] _skillRankCellRoots = new Transform[5];
        private readonly List<AchievementInfoActor>[] _skillRankCells = new List<AchievementInfoActor>[5];

        private int _currentTab = 1;  // 進場預設停在第 1 個頁籤（Skin）
        private RectTransform _tabLineRt;
        private RectTransform _tabLineExtraRt;
        private readonly GameObject[] _tabOnImages = new GameObject[TabCount];
        private readonly GameObject[] _tabOffImages = new GameObject[TabCount];
        private readonly GameObject[] _tabRedPoints = new GameObject[TabCount];  // 各頁籤右上角紅點（索引 1..3）；ApplyTabRedPoints 依 HasClaimableInCategory 切換
        /// <summary>
        /// X of the TypeLayout row in the same space as the tab line; stays 0 when TypeLayout is
        /// missing, and ApplyTabLine measures all tab edges from it.
        /// </summary>
        private float _tabRowCenterX;
        /// <summary>
        /// Pixel width of the tab-line sprite, used by SetTabLineVisibleSpan to scale the
        /// transparent side padding; CacheTabLine replaces the fallback only with a sprite wider
        /// than twice the padding.
        /// </summary>
        private float _tabLineSpriteWidth = TabLineSpriteWidthFallback;

        // 分頁文字
        private Text txt_skin_off, txt_skin_on;
        private Text txt_texture_off, txt_texture_on;
        private Text txt_skill_off, txt_skill_on;

        private const int TabCount = 4;
        private const int DefaultTab = 1;

        // 文字／圖片查表 key（走 stringTable）
        private const string CardKeyCollected = "03_ui_home_txt_collection_span_0039";  // 「收藏」label
        /// <summary>
        /// Rich-text progress, e.g. done 3 and total 10 gives "3&lt;size=37&gt;/ 10&lt;/size&gt;",
        /// so the slash and total render smaller than the count.
        /// </summary>
        private const string ProgressFormat = "{0}<size=37>/ {1}</size>";

        private const int SkinTab = 1;        // btn_Type_1 = Skin
        private const int TextureTab = 2;     // btn_Type_2 = Texture
        private const int SkillTab = 3;       // btn_Type_3 = Skill

        // 分頁與底線尺寸
        private const float TabWidth = 376f;
        private const float TabOverlap = 16f;
        private const float TabFrameInset = 8f;
        private const float TabLineSpritePadding = 8f;
        private const float TabLineSpriteWidthFallback = 736f;
        private const float TabLineJoinOverlap = 2f;

        // 標題列排版
        private const float CollectedLabelGap = 0f;
        private const float CollectedLabelWidthCjk = 97f;
        private const float CollectedLabelWidthEn = 132f;
        private const float IdentityLineWidth = 986f;
        private const float NameLabelGap = 24f;
        private const int MinNameFontSize = 36;
        private const int NameFontSizeCjk = 60;
        private const int NameFontSizeEn = 53;
        private const int TabFontSizeCjk = 44;
        private const int TabFontSizeEn = 38;
        private const int PageTitleFontSizeCjk = 88;
        private const int PageTitleFontSizeEn = 72;

        private static string TxtSkinTab => LocalizationMGR.Inst.GetLocalizedString("184");
        private static string TxtTextureTab => LocalizationMGR.Inst.GetLocalizedString("7159");
        private static string TxtSkillTab => LocalizationMGR.Inst.GetLocalizedString("7110");
        private static string TxtPageTitle => LocalizationMGR.Inst.GetLocalizedString("8200");  // 「收藏成就」頁面標題

        /// <summary>
        /// Indexed by tab number, and compared by exact string equality against
        /// AchieveItemInfo.category; slot 0 has no tab button, because BindTabButtons and
        /// CacheTabVisualNodes start at 1.
        /// </summary>
        private static readonly string[] CategoryByTab =
        {
            "收藏角色",
            "收藏外觀",
            "收藏貼圖",
            "收藏技能",
        };

        /// <summary>
        /// One resolved skill-tab row: the skill and owning character parsed from the item table,
        /// the player's level for that skill, and the source item for progress checks.
        /// </summary>
        private struct SkillRow
        {
            public int SkillId;
            public int CharacterId;
            public int Level;
            public AchieveItemInfo Info;
        }
        #endregion

        #region 界面名稱 + 狀態
        /// <summary>
        /// Runs before RegisterEvent and InitializeData are relevant to this page; it caches every
        /// node that later refreshes touch, and each optional node is left null when not found, so
        /// later methods null-check them.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            txt_skin_off    = Utilities.Select(RootTransformCache, transform, "txt_skin_off").GetComponent<Text>();
            txt_skin_on     = Utilities.Select(RootTransformCache, transform, "txt_skin_on").GetComponent<Text>();
            txt_texture_off = Utilities.Select(RootTransformCache, transform, "txt_texture_off").GetComponent<Text>();
            txt_texture_on  = Utilities.Select(RootTransformCache, transform, "txt_texture_on").GetComponent<Text>();
            txt_skill_off   = Utilities.Select(RootTransformCache, transform, "txt_skill_off").GetComponent<Text>();
            txt_skill_on    = Utilities.Select(RootTransformCache, transform, "txt_skill_on").GetComponent<Text>();

            // The initializer is set up once here; ApplyFilter later only feeds it a filtered list
            // through SetListBank.
            GameObject skinScrollObj = Utilities.Select(RootTransformCache, transform, "SkinLoopVerticalScroll");
            if (skinScrollObj != null)
            {
                _skinScrollRoot = skinScrollObj;
                _skinScrollInitializer = skinScrollObj.GetComponent<SkinAchieveLoopScrollInitialize>();
                if (_skinScrollInitializer != null)
                {
                    _skinScrollInitializer.Initialize();
                }
            }

            GameObject textureScrollObj = Utilities.Select(RootTransformCache, transform, "TextureLoopVerticalScroll");
            if (textureScrollObj != null)
            {
                _textureScrollRoot = textureScrollObj;
                _textureScrollInitializer = textureScrollObj.GetComponent<TextureAchieveLoopScrollInitialize>();
                if (_textureScrollInitializer != null)
                {
                    _textureScrollInitializer.Initialize();
                }
            }

            // The skill tab has no loop-scroll initializer; its rank banners and cells are cached
            // once and reused, so the cell count per rank is fixed by the prefab.
            GameObject skillScrollObj = Utilities.Select(RootTransformCache, transform, "SkillLoopVerticalScroll");
            if (skillScrollObj != null)
            {
                _skillScrollRoot = skillScrollObj;
                _skillScrollRect = skillScrollObj.GetComponent<ScrollRect>();
                CacheSkillRankNodes();
            }

            // 绑定返回响应函数
            ExtensionMethods.GetOrAddComponent<ClickEventWithSound>(Utilities.Select(RootTransformCache, transform, "btn_CloseView")).OnClickCall = OnBackClicked;
            // GetOrAddComponent returns the component added by the previous line, so both settings
            // land on the same click handler.
            ExtensionMethods.GetOrAddComponent<ClickEventWithSound>(Utilities.Select(RootTransformCache, transform, "btn_CloseView")).SoundType = SoundType.Cancel;

            GameObject txtProcessObj = Utilities.Select(RootTransformCache, transform, "txt_Process");
            if (txtProcessObj != null)
            {
                _txtProcess = txtProcessObj.GetComponent<Text>();
            }

            GameObject collectedLabelObj = Utilities.Select(RootTransformCache, transform, "img_CollectedLabel");
            if (collectedLabelObj != null)
            {
                _collectedLabelRt = collectedLabelObj.GetComponent<RectTransform>();
            }

            GameObject nameObj = Utilities.Select(RootTransformCache, transform, "txt_CharacterName");
            if (nameObj != null)
            {
                _txtCharacterName = nameObj.GetComponent<Text>();
            }

            GameObject pageTitleObj = Utilities.Select(RootTransformCache, transform, "txt_PageTitle");
            if (pageTitleObj != null)
            {
                _txtPageTitle = pageTitleObj.GetComponent<Text>();
            }

            // 分頁切換顯示：快取三個 Img_XxxOn／Img_XxxOff 節點，SwitchTab() 依當前分頁切 SetActive
            CacheTabVisualNodes();

            // 分頁底線 img_tab 與其複製體 img_tabExtra
            CacheTabLine();

            // 綁定三個 tab 按鈕（btn_Type_1／2／3）點擊
            BindTabButtons();
        }

        /// <summary>
        /// 快取分頁底線 img_tab，並在其下建立一條預設隱藏的複製底線 img_tabExtra，
        /// 讓選中中間分頁時左右兩側都能顯示底線。
        /// </summary>
        private void CacheTabLine()
        {
            // Without img_tab the page keeps working but ApplyTabLine exits early, since
            // _tabLineRt stays null.
            GameObject imgTabObj = FindDescendantGO("img_tab");
            if (imgTabObj == null)
            {
                return;
            }

            _tabLineRt = imgTabObj.GetComponent<RectTransform>();
            Image tabLineImage = imgTabObj.GetComponent<Image>();
            if (_tabLineRt == null || tabLineImage == null)
            {
                return;
            }

            // A sprite no wider than 16 pixels would make the divisor in SetTabLineVisibleSpan
            // zero or negative, so such sprites keep the 736 fallback.
            if (tabLineImage.sprite != null)
            {
                if (tabLineImage.sprite.rect.width > 2f * TabLineSpritePadding)
                {
                    _tabLineSpriteWidth = tabLineImage.sprite.rect.width;
                }
            }

            GameObject typeLayoutObj = FindDescendantGO("TypeLayout");
            if (typeLayoutObj != null)
            {
                _tabRowCenterX = typeLayoutObj.GetComponent<RectTransform>().anchoredPosition.x;
            }

            // The extra line is built in code rather than found in the hierarchy, which is why it
            // copies layer, sprite and color from img_tab and turns off raycasts so it never
            // blocks tab clicks.
            GameObject duplicateObj = new GameObject("img_tabExtra", new System.Type[]
            {
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image)
            });
            duplicateObj.layer = imgTabObj.layer;
            _tabLineExtraRt = duplicateObj.GetComponent<RectTransform>();
            // Parented under img_tab with centered anchors and pivot, so its position is relative
            // to img_tab; ApplyTabLine compensates by passing img_tab's anchoredPosition.x as
            // originX.
            _tabLineExtraRt.SetParent(_tabLineRt, false);
            _tabLineExtraRt.anchorMin = new Vector2(0.5f, 0.5f);
            _tabLineExtraRt.anchorMax = new Vector2(0.5f, 0.5f);
            _tabLineExtraRt.pivot = new Vector2(0.5f, 0.5f);
            _tabLineExtraRt.anchoredPosition = Vector2.zero;
            _tabLineExtraRt.sizeDelta = _tabLineRt.sizeDelta;

            Image image = duplicateObj.GetComponent<Image>();
            image.sprite = tabLineImage.sprite;
            image.color = tabLineImage.color;
            image.raycastTarget = false;

            // Starts hidden; only ApplyTabLine turns it on, when the selected tab has free space
            // on both sides.
            duplicateObj.SetActive(false);
        }

        /// <summary>
        /// 將三個 tab 的 Img_XxxOn／Img_XxxOff 掛到陣列索引 1..3
        /// （索引 0 不用，讓索引直接對應 _currentTab），並快取各 btn_Type_* 下的 Img_RedPoint，預設關閉。
        /// </summary>
        private void CacheTabVisualNodes()
        {
            _tabOnImages[SkinTab] = FindDescendantGO("Img_SkinOn");
            _tabOffImages[SkinTab] = FindDescendantGO("Img_SkinOff");

            _tabOnImages[TextureTab] = FindDescendantGO("Img_TextureOn");
            _tabOffImages[TextureTab] = FindDescendantGO("Img_TextureOff");

            _tabOnImages[SkillTab] = FindDescendantGO("Img_SkillOn");
            _tabOffImages[SkillTab] = FindDescendantGO("Img_SkillOff");

            // Looks for Img_RedPoint only under each btn_Type_N, so the three red points with the
            // same name are told apart; any that start active in the prefab are switched off until
            // ApplyTabRedPoints decides.
            for (int tab = 1; tab < TabCount; tab++)
            {
                Transform button = FindFirstDescendantNamed(transform, string.Format("btn_Type_{0}", tab));
                Transform redPoint = button != null ? FindFirstDescendantNamed(button, "Img_RedPoint") : null;
                _tabRedPoints[tab] = redPoint != null ? redPoint.gameObject : null;
                if (_tabRedPoints[tab] != null && _tabRedPoints[tab].activeSelf)
                {
                    _tabRedPoints[tab].SetActive(false);
                }
            }
        }

        private GameObject FindDescendantGO(string targetName)
        {
            Transform _targetTransform = FindFirstDescendantNamed(transform, targetName);
            return _targetTransform != null ? _targetTransform.gameObject : null;
        }

        /// <summary>
        /// 在 <paramref name="root"/> 下面用 DFS 找第一個名為 <paramref name="targetName"/> 的節點（含 root 本身）。
        /// </summary>
        private static Transform FindFirstDescendantNamed(Transform root, string targetName)
        {
            // Null root or an empty name returns null immediately, which also ends the recursion
            // on empty input.
            if (root == null || string.IsNullOrEmpty(targetName))
            {
                return null;
            }

            if (root.name == targetName)
            {
                return root;
            }

            // Pre-order depth-first search in child order: the whole subtree of an earlier child
            // is searched before a later sibling, so with duplicate names the first one in that
            // order wins.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindFirstDescendantNamed(root.GetChild(i), targetName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private void BindTabButtons()
        {
            for (int i = 1; i < TabCount; i++)
            {
                // Copied into a per-iteration local because the lambda below captures variables,
                // not values; capturing i directly would make every button switch to tab 4 after
                // the loop ends.
                int tabIndex = i;
                GameObject button = Utilities.Select(RootTransformCache, transform, string.Format("btn_Type_{0}", tabIndex));
                if (button == null)
                {
                    continue;
                }

                // Each tab button plays the select sound and calls SwitchTab; clicking the tab
                // already shown still resets the checkboxes and rebuilds that tab's list.
                ExtensionMethods.GetOrAddComponent<ClickEvent>(button).OnClickCall = () =>
                {
                    SoundEvent.Trigger(SoundEventType.PlayOneShot, SceneType.Lobby, SoundStateType.UI, "select_button", false, false, 0f, 0f, false, null, false, null, true);
                    SwitchTab(tabIndex);
                };
            }
        }
        #endregion

        #region 事件
        protected override void InitializeData()
        {
            base.InitializeData();
            // The page starts hidden; it appears only through ShowWithItems or another direct
            // ShowCanvas call.
            HideCanvas();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscriptions match the three UnSubscribe calls below one to one, so a page that is
            // torn down stops getting achievement, lobby and logout events.
            EventMGR.Subscribe<AchievementEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<AchievementEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.HideAllCanvas)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(BaseService.BaseServiceEvent events)
        {
            if (events.Type == BaseService.BaseServiceEventType.TriggerLogOut)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Routes achievement results: a successful claim marks items locally, while a failed claim
        /// restores the UI and waits for the server's next progress list to correct item state.
        /// </summary>
        public void OnEventTrigger(AchievementEvent events)
        {
            switch (events.Type)
            {
                case AchievementEventType.MissionRewardClaimed:
                    ApplyClaimedMissions(events.ClaimedMissionIDs);
                    break;
                case AchievementEventType.MissionRewardClaimFailed:
                    // 領取失敗：還原畫面，下一次進度資訊回來時以伺服器資料重新同步
                    _resyncOnNextProgressInfo = true;
                    RestoreAfterClaimFailed();
                    break;
                case AchievementEventType.SetAchievementProgressInfo:
                    // Progress messages are ignored unless a claim has failed since the last
                    // resync.
                    if (_resyncOnNextProgressInfo)
                    {
                        _resyncOnNextProgressInfo = false;
                        SyncFromServer(events.MissionCollectInfoList);
                    }
                    break;
            }
        }
        #endregion

        // ===== 對外介面 =====

        /// <summary>
        /// 帶入角色與成就資料後顯示本頁。
        /// </summary>
        public void ShowWithItems(int characterId, List<AchieveItemInfo> items)
        {
            // A null list keeps the previous items, so reopening for another character without
            // data shows the old entries under the new name.
            _characterId = characterId;
            if (items != null)
            {
                _allItems.Clear();
                _allItems.AddRange(items);
            }
            ShowCanvas();
        }

        /// <summary>
        /// 直接塞一批成就資料進來（不重置 Canvas 顯示狀態）。
        /// </summary>
        public void SetItems(List<AchieveItemInfo> items)
        {
            // Unlike ShowWithItems, a null list here empties the page, and the refresh runs
            // whether or not the canvas is visible.
            _allItems.Clear();
            if (items != null)
            {
                _allItems.AddRange(items);
            }
            ResetAllCheckBoxes();
            ApplyFilter();
            ApplyTabRedPoints();
        }

        public override void ShowCanvas()
        {
            // Tab labels and the page title are re-read from localization on every show, so a
            // language change takes effect the next time the page opens.
            txt_skin_off.text = TxtSkinTab;
            txt_skin_on.text = TxtSkinTab;
            txt_texture_off.text = TxtTextureTab;
            txt_texture_on.text = TxtTextureTab;
            txt_skill_off.text = TxtSkillTab;
            txt_skill_on.text = TxtSkillTab;
            ApplyTabFontSize();

            if (_txtPageTitle != null)
            {
                _txtPageTitle.text = TxtPageTitle;
                _txtPageTitle.fontSize = LocalizationMGR.IsCjkLocale ? PageTitleFontSizeCjk : PageTitleFontSizeEn;
            }

            ApplyLocalizedSpriteNativeSize("img_CollectedLabel", CardKeyCollected);
            ApplyCharacterName();

            // Texts and the character name are set before the base show, and the tab switch comes
            // after it, because SwitchTab sets the progress text and positions the collected label
            // and name from their current sizes.
            base.ShowCanvas();

            // Every show resets to the skin tab, whatever tab was open when the page was last
            // closed.
            SwitchTab(DefaultTab);
            ApplyTabRedPoints();       // 進場各頁籤紅點：依目前 _allItems 更新（之後 SetItems 會再重評）
        }

        private void ApplyClaimedMissions(List<int> claimedIds)
        {
            if (claimedIds == null || claimedIds.Count == 0)
            {
                return;
            }

            // A set makes the lookup per item constant-time; duplicate ids in the claim result are
            // harmless.
            HashSet<int> claimedSet = new HashSet<int>(claimedIds);
            bool changed = false;
            for (int i = 0; i < _allItems.Count; i++)
            {
                AchieveItemInfo item = _allItems[i];
                // Only flips false to true, so already-claimed or unmatched items do not count as
                // a change and cause no redraw.
                if (item != null && claimedSet.Contains(item.realMissionId) && !item.isGeted)
                {
                    item.isGeted = true;
                    changed = true;
                }
            }

            // Checkbox animations are not reset on this path, unlike the failure and resync paths.
            if (changed)
            {
                ApplyFilter();
                ApplyTabRedPoints();
            }
        }

        /// <summary>
        /// 依各頁籤分類是否有可領取的成就，切換 btn_Type_* 下的 Img_RedPoint。
        /// </summary>
        private void ApplyTabRedPoints()
        {
            // Checks every tab, not just the shown one, so a tab can show a red point while
            // another tab is open; activeSelf is compared first to avoid redundant SetActive
            // calls.
            for (int tab = 1; tab < TabCount; tab++)
            {
                GameObject redPoint = _tabRedPoints[tab];
                if (redPoint == null)
                {
                    continue;
                }

                string category = CategoryByTab[tab];
                bool hasClaimable = HasClaimableInCategory(category);
                if (redPoint.activeSelf != hasClaimable)
                {
                    redPoint.SetActive(hasClaimable);
                }
                AchievementItemActor.HideRedPointVisual(redPoint);
            }
        }

        private bool HasClaimableInCategory(string category)
        {
            if (string.IsNullOrEmpty(category))
            {
                return false;
            }

            // Claimable means not yet claimed, with a positive target that the current count has
            // reached; e.g. current 5, target 5, isGeted false returns true, while target 0 is
            // never claimable.
            for (int i = 0; i < _allItems.Count; i++)
            {
                AchieveItemInfo item = _allItems[i];
                if (item == null || item.category != category) continue;
                if (item.isGeted) continue;                            // item has already claimed
                if (item.achievedQuantity <= 0) continue;                 // never achieved
                if (item.currentQuantity < item.achievedQuantity) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 一次領取該分類下所有可領取的成就；沒有可領取的回傳 false。
        /// </summary>
        public bool ClaimAllClaimable(string category)
        {
            if (string.IsNullOrEmpty(category))
            {
                return false;
            }

            // Same claimable test as HasClaimableInCategory, but it collects every matching
            // mission instead of stopping at the first.
            List<int> missionIds = new List<int>();
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < _allItems.Count; i++)
            {
                AchieveItemInfo item = _allItems[i];
                if (item == null || item.category != category || item.isGeted) continue;
                if (item.achievedQuantity <= 0 || item.currentQuantity < item.achievedQuantity) continue;
                // Ids of zero or less are skipped, and the seen set sends each mission id only
                // once even when several items share it.
                if (item.realMissionId > 0 && seen.Add(item.realMissionId))
                {
                    missionIds.Add(item.realMissionId);
                }
            }

            if (missionIds.Count == 0)
            {
                return false;
            }

            // Nothing here changes item state; items update only when MissionRewardClaimed or a
            // resync later reaches OnEventTrigger.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            Singleton<ClientSend>.Inst.MissionCollectRewardget(missionIds);
            return true;
        }

        private void RestoreAfterClaimFailed()
        {
            ResetAllCheckBoxes();
            ApplyFilter();
            ApplyTabRedPoints();
        }

        private void SyncFromServer(List<MissionCollectInfo> missions)
        {
            // An empty or null list leaves items as they are; the resync flag has already been
            // cleared by the caller, so this failed-claim cycle gets no further resync.
            if (missions == null || missions.Count == 0)
            {
                return;
            }

            // When the list repeats a MissionID, the later entry overwrites the earlier one.
            Dictionary<int, MissionCollectInfo> byMissionId = new Dictionary<int, MissionCollectInfo>(missions.Count);
            for (int i = 0; i < missions.Count; i++)
            {
                MissionCollectInfo mission = missions[i];
                if (mission != null)
                {
                    byMissionId[mission.MissionID] = mission;
                }
            }

            bool changed = false;
            for (int i = 0; i < _allItems.Count; i++)
            {
                AchieveItemInfo item = _allItems[i];
                MissionCollectInfo mission;
                // Items with no matching mission keep their local values.
                if (item == null || !byMissionId.TryGetValue(item.realMissionId, out mission)) continue;
                // Server values replace local ones in both directions, so an item wrongly marked
                // claimed by a local update is set back to unclaimed.
                if (item.isGeted != mission.Geted || item.currentQuantity != mission.Amount)
                {
                    item.isGeted = mission.Geted;
                    item.currentQuantity = mission.Amount;
                    changed = true;
                }
            }

            if (!changed)
            {
                return;
            }

            // A full refresh runs only when at least one item differed from the server.
            ResetAllCheckBoxes();
            ApplyFilter();
            ApplyTabRedPoints();
        }

        private void OnBackClicked()
        {
            // The page hides itself first, then asks the achievement canvas to reappear while
            // keeping its grid scroll position; if that service is not registered, the user is
            // left on neither page.
            HideCanvas();
            CanvasAchievement canvasAchievement = MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasAchievement>();
            if (canvasAchievement != null)
            {
                canvasAchievement.ShowCanvasKeepGridScroll();
            }
        }

        private void SwitchTab(int tab)
        {
            // Rejects indices outside the arrays sized TabCount, leaving the current tab and lists
            // unchanged.
            if (tab < 0 || tab >= TabCount)
            {
                return;
            }

            _currentTab = tab;
            // _currentTab must be set before ApplyFilter, which reads it to pick the category and
            // target list.
            ResetAllCheckBoxes();
            ApplyTabVisuals(tab);
            ApplyFilter();
        }

        private void ResetAllCheckBoxes()
        {
            ResetCheckBoxesUnder(_skinScrollRoot);
            ResetCheckBoxesUnder(_textureScrollRoot);
            ResetCheckBoxesUnder(_skillScrollRoot);
        }

        private static void ResetCheckBoxesUnder(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            // The true argument includes inactive children, so checkboxes inside hidden tabs and
            // hidden skill cells are also reset.
            AchieveCheckBoxSpine[] checkBoxes = root.GetComponentsInChildren<AchieveCheckBoxSpine>(true);
            for (int i = 0; i < checkBoxes.Length; i++)
            {
                if (checkBoxes[i] != null)
                {
                    checkBoxes[i].Hide();
                }
            }
        }

        /// <summary>
        /// 依目前頁籤篩出該分類的成就，交給對應的清單並更新進度。
        /// </summary>
        private void ApplyFilter()
        {
            // Builds this tab's list in _allItems order and counts completed items (positive
            // target reached) whether or not they were claimed; e.g. targets 3, 3 and 0 with
            // counts 3, 1 and 5 give done 1, total 3.
            string category = CategoryByTab[_currentTab];
            List<AchieveItemInfo> filtered = new List<AchieveItemInfo>(_allItems.Count);
            int achievedCount = 0;
            for (int i = 0; i < _allItems.Count; i++)
            {
                AchieveItemInfo item = _allItems[i];
                if (item == null || item.category != category) continue;
                filtered.Add(item);
                if (item.achievedQuantity > 0 && item.currentQuantity >= item.achievedQuantity)
                {
                    achievedCount++;
                }
            }

            // The matching scroll root is activated before its list is filled, and the other two
            // are hidden.
            ApplyScrollVisibility(_currentTab);

            // Skin and texture progress uses the counts above, while the skill tab overwrites
            // both.
            int done = achievedCount;
            int total = filtered.Count;
            if (_currentTab == SkinTab)
            {
                if (_skinScrollInitializer != null)
                {
                    _skinScrollInitializer.SetListBank(filtered);
                }
            }
            else if (_currentTab == TextureTab)
            {
                if (_textureScrollInitializer != null)
                {
                    _textureScrollInitializer.SetListBank(filtered);
                }
            }
            else if (_currentTab == SkillTab)
            {
                // Skill totals count only rows that resolved to a skill of rank 1..4, so items
                // that fail parsing or lookup are left out of both numbers.
                ApplySkillTab(filtered, out done, out total);
            }

            ApplyCategoryProgress(done, total);
        }

        private void ApplySkillTab(List<AchieveItemInfo> filtered, out int done, out int total)
        {
            // Each rank is handled independently: its banner and cell container show only when the
            // bucket has rows, and ranks with no rows add nothing to done or total.
            List<SkillRow>[] rowsByRank = BuildSkillRowsByRank(filtered);
            done = 0;
            total = 0;
            for (int rank = 1; rank < _skillRankBanners.Length; rank++)
            {
                List<SkillRow> bucket = rowsByRank[rank];
                bool hasRows = bucket != null && bucket.Count > 0;
                GameObject banner = _skillRankBanners[rank];
                Transform cellRoot = _skillRankCellRoots[rank];
                if (banner != null && banner.activeSelf != hasRows)
                {
                    banner.SetActive(hasRows);
                }
                if (cellRoot != null && cellRoot.gameObject.activeSelf != hasRows)
                {
                    cellRoot.gameObject.SetActive(hasRows);
                }

                if (!hasRows)
                {
                    continue;
                }

                // Total adds the whole bucket even if FillRankCells has fewer cells than rows, so
                // the progress can count rows that are not displayed.
                total += bucket.Count;
                for (int i = 0; i < bucket.Count; i++)
                {
                    AchieveItemInfo info = bucket[i].Info;
                    if (info != null && info.achievedQuantity > 0 && info.currentQuantity >= info.achievedQuantity)
                    {
                        done++;
                    }
                }
                FillRankCells(rank, bucket);
            }

            // Runs after every rank toggle, so a tab switch or refresh always shows the skill list
            // from the top.
            ResetSkillScrollToTop();
        }

        private void ResetSkillScrollToTop()
        {
            if (_skillScrollRect == null)
            {
                return;
            }

            // The layout is rebuilt first so the content size reflects the banners and cells just
            // shown or hidden; otherwise the normalized position would be based on the old height.
            RectTransform content = _skillScrollRect.content;
            if (content != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            }
            // Clearing velocity stops leftover inertia from moving the list after it is placed at
            // the top (normalized 1).
            _skillScrollRect.velocity = Vector2.zero;
            _skillScrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// 依技能 SKILL_RANK（1..4）把收藏技能分桶。
        /// </summary>
        private static List<SkillRow>[] BuildSkillRowsByRank(List<AchieveItemInfo> filtered)
        {
            // All five buckets are created up front, so callers can index any rank without a null
            // check even for empty or null input.
            List<SkillRow>[] rowsByRank = new List<SkillRow>[5];
            for (int i = 0; i < rowsByRank.Length; i++)
            {
                rowsByRank[i] = new List<SkillRow>();
            }

            if (filtered == null)
            {
                return rowsByRank;
            }

            for (int i = 0; i < filtered.Count; i++)
            {
                AchieveItemInfo item = filtered[i];
                if (item == null)
                {
                    Debug.LogWarning(string.Format("[AchieveListInfo][Skill] 收藏技能第 {0} 筆 row 為 null，已略過", i));
                    continue;
                }

                int skillId, characterId;
                if (!TryResolveSkillAndCharacter(item.content, out skillId, out characterId))
                {
                    Debug.LogWarning(string.Format("[AchieveListInfo][Skill] 收藏技能第 {0} 筆解析失敗：content='{1}'、itemName='{2}'、realMissionId={3}（ItemTable 查無或 TARGET_ID 不是 'skillId-characterId' 格式）", i, item.content, item.itemName, item.realMissionId));
                    continue;
                }

                SkillClass skill = Singleton<SkillTable>.Inst.FindDataByID(skillId);
                if (skill == null)
                {
                    Debug.LogWarning(string.Format("[AchieveListInfo][Skill] 收藏技能第 {0} 筆 SkillTable 查無 skillId={1}（content='{2}'、realMissionId={3}）", i, skillId, item.content, item.realMissionId));
                    continue;
                }

                int rank = skill.SKILL_RANK;
                // Ranks outside 1..4 have no banner or cell container, so those rows are logged
                // and dropped.
                if (rank < 1 || rank > 4)
                {
                    Debug.LogWarning(string.Format("[AchieveListInfo][Skill] 收藏技能第 {0} 筆 skillId={1} 的 SKILL_RANK={2} 不在 1..4，已略過（content='{3}'、realMissionId={4}）", i, skillId, rank, item.content, item.realMissionId));
                    continue;
                }

                // The level comes from the player's cached skills for the parsed character, not
                // from the item.
                int level = ResolveOwnedLevel(characterId, skillId);
                rowsByRank[rank].Add(new SkillRow { SkillId = skillId, CharacterId = characterId, Level = level, Info = item });
            }
            return rowsByRank;
        }

        /// <summary>
        /// 由 ItemTable 的 TARGET_ID（格式 skillId-characterId）解析技能與角色。
        /// </summary>
        private static bool TryResolveSkillAndCharacter(string content, out int skillId, out int characterId)
        {
            // Outputs are zeroed first, so they are defined even when the method returns false.
            skillId = 0;
            characterId = 0;
            if (string.IsNullOrEmpty(content))
            {
                return false;
            }

            ItemClass itemData = Singleton<ItemTable>.Inst.FindDataByName(content);
            if (itemData == null || string.IsNullOrEmpty(itemData.TARGET_ID))
            {
                return false;
            }

            // The item's TARGET_ID must read skillId-characterId; e.g. "1203-15" gives skill 1203
            // and character 15, while extra segments such as "1-2-3" are ignored.
            string[] parts = itemData.TARGET_ID.Split('-');
            if (parts.Length < 2)
            {
                return false;
            }

            if (!int.TryParse(parts[0], out skillId))
            {
                return false;
            }

            // A non-numeric second part returns false after skillId has already been parsed.
            return int.TryParse(parts[1], out characterId);
        }

        private static int ResolveOwnedLevel(int characterId, int skillId)
        {
            // Every missing case falls back to level 1: no character id, no cached skill data, or
            // the skill not among that character's skills.
            if (characterId <= 0)
            {
                return 1;
            }

            SkillsObj skills = Singleton<CacheData>.Inst.GetSkillObj(characterId);
            if (skills == null || skills.Datas == null)
            {
                return 1;
            }

            // Returns the level of the first entry with this id.
            for (int i = 0; i < skills.Datas.Count; i++)
            {
                SkillsInfo info = skills.Datas[i];
                if (info != null && info.ID == skillId)
                {
                    return info.Level;
                }
            }
            return 1;
        }

        private void FillRankCells(int rank, List<SkillRow> bucket)
        {
            // Cells exist only as children already placed under RankNContent, so this method never
            // creates cells; rows beyond the cell count are logged and not shown.
            List<AchievementInfoActor> cells = _skillRankCells[rank];
            if (cells == null)
            {
                return;
            }

            if (bucket.Count > cells.Count)
            {
                Debug.LogWarning(string.Format("[AchieveListInfo][Skill] Rank{0} bucket={1} > cells={2}，多餘 {3} 筆無 cell 可放（Rank{4}Content 下有 AchievementInfoActor 的子節點不足）", rank, bucket.Count, cells.Count, bucket.Count - cells.Count, rank));
            }

            // Walks the cells rather than the rows so that cells left over from a larger earlier
            // list are hidden.
            for (int i = 0; i < cells.Count; i++)
            {
                AchievementInfoActor cell = cells[i];
                if (cell == null)
                {
                    continue;
                }

                bool used = i < bucket.Count;
                GameObject cellObj = cell.gameObject;
                if (cellObj.activeSelf != used)
                {
                    cellObj.SetActive(used);
                }

                if (used)
                {
                    SkillRow row = bucket[i];
                    // Each reused cell is initialized again before it is configured, so data from
                    // its previous row does not carry over.
                    cell.Initialize(null);
                    cell.ConfigureSkill(row.CharacterId, row.SkillId, row.Level, row.Info);
                }
            }
        }

        /// <summary>
        /// 快取技能頁各 rank 的橫幅（rankN）與 cell 容器（RankNContent）下的 AchievementInfoActor。
        /// </summary>
        private void CacheSkillRankNodes()
        {
            // Searches inside the skill scroll when it exists, so rank nodes with the same names
            // elsewhere in the page are not picked up.
            Transform searchRoot = _skillScrollRoot != null ? _skillScrollRoot.transform : transform;
            for (int rank = 1; rank < _skillRankBanners.Length; rank++)
            {
                // Banner and container names are case-sensitive, e.g. rank 2 looks for rank2 and
                // Rank2Content.
                Transform banner = FindFirstDescendantNamed(searchRoot, string.Format("rank{0}", rank));
                _skillRankBanners[rank] = banner != null ? banner.gameObject : null;

                Transform cellRoot = FindFirstDescendantNamed(searchRoot, string.Format("Rank{0}Content", rank));
                _skillRankCellRoots[rank] = cellRoot;
                _skillRankCells[rank] = new List<AchievementInfoActor>();

                if (cellRoot == null)
                {
                    Debug.LogWarning(string.Format("[AchieveListInfo][Skill] CacheSkillRankNodes 找不到 Rank{0}Content 容器，rank{1} 不會有 cell 可顯示", rank, rank));
                    continue;
                }

                // Only direct children with AchievementInfoActor become cells, in sibling order,
                // which sets the order rows fill them.
                int childCount = cellRoot.childCount;
                for (int i = 0; i < childCount; i++)
                {
                    AchievementInfoActor cell = cellRoot.GetChild(i).GetComponent<AchievementInfoActor>();
                    if (cell != null)
                    {
                        _skillRankCells[rank].Add(cell);
                    }
                }
            }
        }

        private void ApplyScrollVisibility(int activeTab)
        {
            // At most one scroll root is shown; a tab index other than 1..3 hides all three.
            bool showSkin = activeTab == SkinTab;
            bool showTexture = activeTab == TextureTab;
            bool showSkill = activeTab == SkillTab;

            if (_skinScrollRoot != null && _skinScrollRoot.activeSelf != showSkin)
            {
                _skinScrollRoot.SetActive(showSkin);
            }
            if (_textureScrollRoot != null && _textureScrollRoot.activeSelf != showTexture)
            {
                _textureScrollRoot.SetActive(showTexture);
            }
            if (_skillScrollRoot != null && _skillScrollRoot.activeSelf != showSkill)
            {
                _skillScrollRoot.SetActive(showSkill);
            }
        }

        // 依 activeTab 切換三套 Img_XxxOn／Img_XxxOff 節點的 SetActive。
        private void ApplyTabVisuals(int activeTab)
        {
            // Each tab's On node shows only for the selected tab and its Off node shows for all
            // others; nodes already in the right state are left alone.
            for (int i = 1; i < TabCount; i++)
            {
                bool active = i == activeTab;

                GameObject onGO  = _tabOnImages[i];
                GameObject offGO = _tabOffImages[i];

                if (onGO  != null && onGO.activeSelf  != active) onGO.SetActive(active);
                if (offGO != null && offGO.activeSelf != !active) offGO.SetActive(!active);
            }

            // 更新分頁小線
            ApplyTabLine(activeTab);
        }

        /// <summary>
        /// 底線顯示在選中分頁以外的區段：選中最左／最右分頁時只用 img_tab，
        /// 選中中間分頁時 img_tab 畫左段、img_tabExtra 畫右段。
        /// </summary>
        private void ApplyTabLine(int activeTab)
        {
            // Tabs are laid out as three 376-wide frames stepping 360 apart, so the row spans 1096
            // units centered on _tabRowCenterX; with center 0 that is -548 to 548.
            if (_tabLineRt == null || activeTab < 1 || activeTab >= TabCount)
            {
                return;
            }

            float tabStep = TabWidth - TabOverlap;                                        // 376 - 16 = 360
            // Left edge = center - (376 + 720) / 2, and the right edge mirrors it around the
            // center.
            float tabLeft = _tabRowCenterX - (TabWidth + tabStep * 2f) * 0.5f;
            float tabRight = 2f * _tabRowCenterX - tabLeft;

            // With center 0: tab 1 spans -548..-172, tab 2 spans -188..188, and tab 3 spans
            // 172..548.
            float activeLeft = tabLeft + tabStep * (activeTab - 1);
            float activeRight = activeLeft + TabWidth;
            bool hasSpaceLeft = activeLeft > tabLeft;
            bool hasSpaceRight = activeRight < tabRight;

            float frameLeft = tabLeft + TabFrameInset;
            float frameRight = tabRight - TabFrameInset;
            float joinLeft = activeLeft + TabFrameInset + TabLineJoinOverlap;
            float joinRight = activeRight - TabFrameInset - TabLineJoinOverlap;

            // The line covers the row outside the selected tab, trimmed 8 units from the outer
            // frame and 10 units inside the tab's edges so it joins the tab's border.
            if (hasSpaceLeft)
            {
                SetTabLineVisibleSpan(_tabLineRt, frameLeft, joinLeft, 0f);
            }
            else
            {
                // Only tab 1 has no space on its left; with center 0 the line then runs from -182
                // to 540.
                SetTabLineVisibleSpan(_tabLineRt, joinRight, frameRight, 0f);
            }

            if (_tabLineExtraRt == null)
            {
                return;
            }

            // Only the middle tab has space on both sides; for tab 2 with center 0, img_tab covers
            // -540..-178 and the extra line covers 178..540.
            bool showExtra = hasSpaceLeft && hasSpaceRight;
            if (showExtra)
            {
                // The extra line is a child of img_tab, so img_tab's own x is subtracted to place
                // it in the same row coordinates.
                SetTabLineVisibleSpan(_tabLineExtraRt, joinRight, frameRight, _tabLineRt.anchoredPosition.x);
            }

            if (_tabLineExtraRt.gameObject.activeSelf != showExtra)
            {
                _tabLineExtraRt.gameObject.SetActive(showExtra);
            }
        }

        // 依 sprite 左右透明邊距放寬，讓可見部分正好落在 [visibleLeft, visibleRight]
        private void SetTabLineVisibleSpan(RectTransform rt, float visibleLeft, float visibleRight, float originX)
        {
            // The sprite has 8 transparent pixels on each side that stretch with the rect, so the
            // rect is widened by span*8/(spriteWidth-16) per side; with the 736 fallback, a 362
            // span gets about 4.02 extra on each side.
            float padding = (visibleRight - visibleLeft) * TabLineSpritePadding / (_tabLineSpriteWidth - 2f * TabLineSpritePadding);
            SetTabLineSpan(rt, visibleLeft - padding, visibleRight + padding, originX);
        }

        private void SetTabLineSpan(RectTransform rt, float left, float right, float originX)
        {
            // Sets center and width together, so left and right are kept exactly; the height and y
            // position are unchanged.
            rt.anchoredPosition = new Vector2((left + right) * 0.5f - originX, rt.anchoredPosition.y);
            rt.sizeDelta = new Vector2(right - left, rt.sizeDelta.y);
        }

        private void ApplyCategoryProgress(int done, int total)
        {
            if (_txtProcess == null)
            {
                return;
            }

            // The text is set before the label and name are laid out, because both read the new
            // preferred width of this text.
            _txtProcess.text = string.Format(ProgressFormat, done, total);
            ApplyCollectedLabel();
            FitCharacterName();
        }

        // 「收藏」label 貼在進度文字左側
        private void ApplyCollectedLabel()
        {
            if (_collectedLabelRt == null)
            {
                return;
            }

            // Places the label's anchor at the left end of the progress text by subtracting the
            // text's preferred width from its x; the gap is 0, so they touch.
            float x = _txtProcess.rectTransform.anchoredPosition.x - _txtProcess.preferredWidth - CollectedLabelGap;
            _collectedLabelRt.anchoredPosition = new Vector2(x, _collectedLabelRt.anchoredPosition.y);
        }

        private void ApplyTabFontSize()
        {
            // One size for all six tab labels, so the on and off versions of a tab render at the
            // same width.
            int fontSize = LocalizationMGR.IsCjkLocale ? TabFontSizeCjk : TabFontSizeEn;
            txt_skin_off.fontSize = fontSize;
            txt_skin_on.fontSize = fontSize;
            txt_texture_off.fontSize = fontSize;
            txt_texture_on.fontSize = fontSize;
            txt_skill_off.fontSize = fontSize;
            txt_skill_on.fontSize = fontSize;
        }

        private void ApplyCharacterName()
        {
            if (_txtCharacterName == null)
            {
                return;
            }

            _txtCharacterName.fontSize = LocalizationMGR.IsCjkLocale ? NameFontSizeCjk : NameFontSizeEn;
            // An unknown character or a name id of zero or less leaves the name empty rather than
            // showing a key.
            CharacterClass character = _characterId > 0 ? Singleton<CharacterTable>.Inst.FindDataByID(_characterId) : null;
            _txtCharacterName.text = character != null && character.CHARACTERS_NAME_ID > 0
                ? LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", character.CHARACTERS_NAME_ID))
                : string.Empty;
        }

        // 角色名稱與「收藏」label 之間空間不足時縮小字級（不低於 MinNameFontSize）
        private void FitCharacterName()
        {
            if (_txtCharacterName == null || _collectedLabelRt == null)
            {
                return;
            }

            int baseFontSize = LocalizationMGR.IsCjkLocale ? NameFontSizeCjk : NameFontSizeEn;
            // The base size is restored before measuring, so preferredWidth is measured at full
            // size and repeated refreshes do not keep shrinking the name.
            _txtCharacterName.fontSize = baseFontSize;

            float labelWidth = LocalizationMGR.IsCjkLocale ? CollectedLabelWidthCjk : CollectedLabelWidthEn;
            // Space is measured from the name's x to the label's left edge, offset by half the 986
            // identity line, minus a 24 gap; e.g. CJK, label x 100, name x -400 gives 493 + 100 -
            // 97 + 400 - 24 = 872.
            float available = IdentityLineWidth * 0.5f + _collectedLabelRt.anchoredPosition.x - labelWidth - _txtCharacterName.rectTransform.anchoredPosition.x - NameLabelGap;
            float preferred = _txtCharacterName.preferredWidth;
            if (available <= 0f || preferred <= available)
            {
                return;
            }

            // The font scales in proportion to the shortfall; e.g. preferred 1000 at size 60 with
            // 872 available gives floor(52.32) = 52, and it never goes below 36.
            _txtCharacterName.fontSize = Mathf.Max(MinNameFontSize, Mathf.FloorToInt(baseFontSize * available / preferred));
        }
    }
}
