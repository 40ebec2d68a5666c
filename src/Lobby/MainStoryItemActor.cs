/*
 * Drives one level cell in the main-story list. ConfigureCell binds a MainStoryData, works out the
 * lock, current and cleared visuals and the level label, then clears any reward preview. The
 * caller can then add a preview with SetRewardPreview, SetRewardPreviewItem or
 * SetRewardPreviewSpine, plus SetRewardInfoItem. InitializeUI must run before ConfigureCell,
 * because it looks up the child nodes and attaches the click handlers. Unlock and clear effects
 * play on a Spine statue, and their completion callback waits in one pending slot; rebinding,
 * disabling or starting another effect runs the old callback first. BindVersion rises on each
 * rebind or disable, giving outside code a generation number to compare.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using PolyAndCode.UI;
using Spine.Unity;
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
    public class MainStoryItemActor : MonoBehaviour, ICell
    {
        /// <summary>
        /// Label font size is 25 when the current image suffix equals "_en" and 34 otherwise;
        /// ConfigureCell picks one.
        /// </summary>
        private const int LEVEL_FONT = 34;
        private const int LEVEL_FONT_EN = 25;
        private const string LOCALE_SUFFIX_EN = "_en";

        [SerializeField] private Image img_back;
        [SerializeField] private Image img_color;
        [SerializeField] private Text txt_level;
        [SerializeField] private Text txt_level_Title; // 格子上「{章}-{關}」的數字標題（如 11-5）
        [SerializeField] private GameObject img_lock;
        [SerializeField] private GameObject img_clear;
        /// <summary>
        /// The statue Spine is visible only while an unlock or clear effect plays; ConfigureCell
        /// hides it, and each effect's finish callback hides it again.
        /// </summary>
        [SerializeField] private SkeletonGraphic _spineStatue;
        // cell 右側的獎勵預覽（Prefab 內可選；缺少任一子節點時靜默略過）
        private const string RewardPreviewNodeName = "obj_RewardPreview";
        private const string RewardSpineNodeName = "spine_RewardCharacter";
        /// <summary>
        /// Stays null when the prefab has no preview root, and the preview methods then return
        /// early.
        /// </summary>
        private GameObject _objRewardPreview;
        private Image _imgRewardIcon;            // 道具圖示（img_RewardIcon）
        private Text _txtRewardTitle;            // 上行：預覽小標題
        private Text _txtRewardName;             // 下行：獎勵實際名稱
        private SkeletonGraphic _spineRewardCharacter; // 解鎖角色的 spine

        // 名稱顏色固定 53,53,53（明/暗都一樣）
        private static readonly Color32 LevelNameColor = new Color32(53, 53, 53, 255);
        
        // 每次綁定資料時遞增，讓世代判斷可用
        public int BindVersion { get; private set; }

        // 鎖定狀態
        private bool _isLocked;
        private MainStoryData _data;
        private Action<MainStoryData, Transform> _onLevelClickCallback;
        // unlock/clear 動畫等待中的 Spine Complete 回呼（用來確保動畫一定收尾，見 FinishPendingStatueAnimation）
        private Action _pendingStatueFinish;
        /// <summary>
        /// Kept so FinishPendingStatueAnimation can unsubscribe the exact delegate that
        /// StartStatueAnimation added to AnimationState.Complete.
        /// </summary>
        private global::Spine.AnimationState.TrackEntryDelegate _pendingStatueHandler;

        // cell 停用時把等待中的動畫收尾並遞增世代
        private void OnDisable()
        {
            // A disabled cell stops updating its Spine animation, so the Complete event would not
            // arrive; running the pending finish here keeps the caller's onComplete from waiting
            // forever.
            FinishPendingStatueAnimation();
            BindVersion++;
        }

        // 子節點查找快取
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        // 綁定 UI 檢查點
        public void InitializeUI()
        {
            // Each lookup goes through RootTransformCache by node name, so these names must match
            // the prefab's child nodes exactly.
            img_back = RootTransformCache.Select(transform, "img_back").GetComponent<Image>();
            img_color = RootTransformCache.Select(transform, "img_color").GetComponent<Image>();
            txt_level = RootTransformCache.Select(transform, "txt_level").GetComponent<Text>();
            txt_level_Title = RootTransformCache.Select(transform, "txt_level_Title").GetComponent<Text>();
            img_lock = RootTransformCache.Select(transform, "img_lock");
            img_clear = RootTransformCache.Select(transform, "img_clear");
            
            // Preview nodes are bound before the main click event; the preview root gets its own
            // click handler that forwards to OnClick.
            InitializeRewardPreview();
            InitializeUIClickEvent();
        }

        // 註冊事件檢查點
        public void RegisterEvent(Action<MainStoryData, Transform> onLevelClick)
        {
            _onLevelClickCallback = onLevelClick;
        }

        // 填資料
        public void ConfigureCell(MainStoryData data, int cellIndex)
        {
            // 重綁定時，舊 cell 若仍在等 spine 播完就先把動畫收尾並遞增世代
            FinishPendingStatueAnimation();
            // Incremented only after the old finish callback has run, so anything that callback
            // triggers still sees the previous generation.
            BindVersion++;

            _data = data;
            // A level is locked only when it is neither current nor finished: IsNow=false and
            // IsDone=false gives true, while a current or done level stays clickable.
            _isLocked = (!data.IsNow && !data.IsDone);

            _spineStatue.gameObject.SetActive(false);
            // Order matters. SetLocked sets img_color to white or the dark tint, and SetCleared
            // then overrides it with the alpha-153 tint for a done level, which is never locked
            // here.
            SetLocked(_isLocked);
            SetBackground(data.IsNow);
            SetCleared(data.IsDone);
            
            txt_level.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(data.LevelName);
            txt_level.fontSize = (MonoSingleton<LocalizationMGR>.Inst.CurrentImageSuffix == LOCALE_SUFFIX_EN) ? LEVEL_FONT_EN : LEVEL_FONT;
            // For ChapterMainKey "C1S1_full" and Index 5 the title reads "1-5"; a key with no C
            // followed by digits leaves the title empty.
            txt_level_Title.text = FormatLevelNumber(data.ChapterMainKey, data.Index);
            
            // 獎勵預覽：由呼叫端另外補上，這裡先回收目前這個 cell 的舊狀態
            HideRewardPreview();
        }
        
        // ===== 獎勵預覽（呼叫端自行算好 sprite / 兩行文字；沒有對應子節點就跳過）=====

        /// <summary>
        /// 顯示獎勵預覽。<paramref name="iconSprite"/> 可為 null（只顯示兩行文字並隱藏圖示節點）。
        /// <paramref name="title"/> = 小標題（上行）、<paramref name="itemName"/> = 實際獎勵名稱（下行）。
        /// </summary>
        public void SetRewardPreview(Sprite iconSprite, string title, string itemName)
        {
            // Without a preview root nothing is shown, not even the text lines.
            if (_objRewardPreview == null) return;
            _objRewardPreview.SetActive(true);
            // The item icon and the character Spine are shown one at a time, and this path always
            // uses the icon.
            SetSpineNodeActive(false);

            if (_imgRewardIcon != null)
            {
                // 先取消進行中的圖示載入，再設 sprite，有 sprite 才顯示圖示節點
                ResourceService.Inst.CancelItemIcon(_imgRewardIcon);
                _imgRewardIcon.sprite = iconSprite;
                // A null sprite hides the icon node and leaves only the two text lines.
                SetIconNodeActive(iconSprite != null);
            }

            SetRewardPreviewText(title, itemName);
        }

        /// <summary>
        /// 通用道具獎勵預覽：title + 一般道具 icon + 道具名稱。
        /// 有 skin 的道具再以非同步載入圖示。
        /// </summary>
        public void SetRewardPreviewItem(string prizeType, string targetID, string title, string itemName)
        {
            // Starts with the plain item sprite; only items with a skin ID go on to the async icon
            // load below.
            SetRewardPreview(ResourceService.Inst.GetItem(prizeType, targetID), title, itemName);

            if (_objRewardPreview == null || _imgRewardIcon == null) return;
            // Returns here when TryGetSkinID finds no skin, leaving the synchronous sprite in
            // place.
            if (!ResourceService.TryGetSkinID(prizeType, targetID, out int skinID)) return;

            // Icon visibility is recomputed when the load callback runs, since the sprite may only
            // arrive then.
            ResourceService.Inst.SetItemIcon(_imgRewardIcon, prizeType, targetID, _ =>
            {
                SetIconNodeActive(_imgRewardIcon.sprite != null);
            });
            // Visibility is also recomputed right after the call, covering whatever sprite state
            // SetItemIcon leaves before its callback fires.
            SetIconNodeActive(_imgRewardIcon.sprite != null);
        }

        /// <summary>
        /// 解鎖角色預覽：隱藏道具圖示，改以 SkeletonGraphic spine 顯示角色。
        /// </summary>
        public void SetRewardPreviewSpine(SkeletonDataAsset skeletonData, string animationName, string title, string itemName)
        {
            if (_objRewardPreview == null) return;
            _objRewardPreview.SetActive(true);

            // 標題/名稱兩行文字照舊顯示
            SetRewardPreviewText(title, itemName);

            // 圖示與 spine 互斥：取消圖示載入並隱藏圖示節點
            ResourceService.Inst.CancelItemIcon(_imgRewardIcon);
            SetIconNodeActive(false);

            // 顯示解鎖角色 spine
            if (_spineRewardCharacter == null || skeletonData == null) return;
            SetSpineNodeActive(true);
            _spineRewardCharacter.skeletonDataAsset = skeletonData;
            // Initialize(true) rebuilds the skeleton from the newly assigned asset;
            // PlayRewardSpine reads Skeleton.Data, so it must run after this.
            _spineRewardCharacter.Initialize(true);
            PlayRewardSpine(animationName);
        }

        /// <summary>播放獎勵 spine；animationName 找不到就退回第一個 animation（避免例外）。</summary>
        private void PlayRewardSpine(string animationName)
        {
            if (_spineRewardCharacter == null || _spineRewardCharacter.Skeleton == null) return;
            global::Spine.SkeletonData data = _spineRewardCharacter.Skeleton.Data;
            // FindAnimation returns null for an unknown name. In that case the first animation in
            // the data loops instead, and with no animations at all nothing plays.
            global::Spine.Animation anim = data.FindAnimation(animationName);
            if (anim != null)
            {
                // Plays on track 0 and loops.
                _spineRewardCharacter.AnimationState.SetAnimation(0, anim, true);
            }
            else if (data.Animations.Count > 0)
            {
                _spineRewardCharacter.AnimationState.SetAnimation(0, data.Animations.Items[0], true);
            }
        }

        /// <summary>只在狀態不同時開關節點。</summary>
        private void SetIconNodeActive(bool active)
        {
            if (_imgRewardIcon != null && _imgRewardIcon.gameObject.activeSelf != active)
                _imgRewardIcon.gameObject.SetActive(active);
        }
        private void SetSpineNodeActive(bool active)
        {
            if (_spineRewardCharacter != null && _spineRewardCharacter.gameObject.activeSelf != active)
                _spineRewardCharacter.gameObject.SetActive(active);
        }
        private void SetRewardPreviewText(string title, string itemName)
        {
            // Null text becomes an empty string, so a reused cell never keeps an earlier label.
            if (_txtRewardTitle != null) _txtRewardTitle.text = title ?? string.Empty;
            if (_txtRewardName != null) _txtRewardName.text = itemName ?? string.Empty;
        }

        /// <summary>
        /// 設定點擊預覽圖示時要開啟道具資訊的道具 key。
        /// </summary>
        public void SetRewardInfoItem(string itemName)
        {
            // OnClickRewardInfo reads this key, and HideRewardPreview clears it again.
            _rewardItemName = itemName;
        }

        /// <summary>隱藏獎勵預覽（回收時呼叫）。</summary>
        public void HideRewardPreview()
        {
            _rewardItemName = null;
            ResourceService.Inst.CancelItemIcon(_imgRewardIcon);
            SetSpineNodeActive(false);
            // Deactivates the root only when it is currently active.
            if (_objRewardPreview != null && _objRewardPreview.activeSelf)
                _objRewardPreview.SetActive(false);
        }

        /// <summary>
        /// 把關卡 key（如 "C1S1_full"）的章節編號與關卡 index 組成 "11-5" 顯示。
        /// </summary>
        private static string FormatLevelNumber(string chapterMainKey, int slotIndex)
        {
            // Matches the first "C" followed by digits anywhere in the key; null is treated as
            // empty, which fails the match.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                chapterMainKey ?? string.Empty, @"C(\d+)");
            if (!m.Success) return string.Empty;
            // int.Parse drops leading zeros, so "C03" with slot 2 gives "3-2"; a digit run too
            // large for int throws here.
            return $"{int.Parse(m.Groups[1].Value)}-{slotIndex}";
        }

        // 解鎖動畫
        public void PrepareForUnlockAnimation()
        {
            // Shows the locked visuals ahead of PlayUnlockAnimation. SetLocked changes only
            // visuals, and the click gate _isLocked keeps the value set by ConfigureCell.
            SetLocked(true);
        }

        // 通關動畫
        public void PrepareForClearAnimation()
        {
            // Hides the cleared mark and resets the tint so the clear effect starts from the
            // unlocked look; PlayClearAnimation's finish callback restores both.
            img_clear.SetActive(false);
            img_color.color = Color.white;
        }

        // 通關動畫
        public void PlayClearAnimation(Action onComplete)
        {
            // A previous effect's finish callback runs before this one takes over the single
            // pending slot.
            FinishPendingStatueAnimation();

            _spineStatue.gameObject.SetActive(true);
            // Initialize(true) resets the statue skeleton, so each effect starts from a freshly
            // built skeleton.
            _spineStatue.Initialize(true);
            
            SoundEvent.Trigger(SoundEventType.Play, SceneType.Main, SoundStateType.Main_NoFight, "Clear");

            // The finish callback can run from the Spine Complete event, or earlier from
            // FinishPendingStatueAnimation when the cell is rebound, disabled or starts another
            // effect. It applies the cleared tint and mark, hides the statue, then calls
            // onComplete.
            StartStatueAnimation("clear", () =>
            {
                if (img_color != null) 
                    img_color.color = new Color32(53, 53, 53, 153);
            
                if (img_clear != null) 
                    img_clear.SetActive(true);

                if (_spineStatue != null)
                    _spineStatue.gameObject.SetActive(false);
            
                onComplete?.Invoke();
            });
        }

        // 解鎖動畫
        public void PlayUnlockAnimation(Action onComplete)
        {
            FinishPendingStatueAnimation();

            _spineStatue.gameObject.SetActive(true);
            _spineStatue.Initialize(true);
            
            // 解鎖時立刻隱藏原生鎖頭，避免殘影
            if (img_lock != null)
                img_lock.SetActive(false);
            
            SoundEvent.Trigger(SoundEventType.Play, SceneType.Main, SoundStateType.Main_NoFight, "Unlock");

            // Plays the statue's "lock" animation. On finish the statue is hidden, the unlocked
            // visuals are applied and onComplete is invoked, which can also happen early through
            // FinishPendingStatueAnimation.
            StartStatueAnimation("lock", () =>
            {
                if (_spineStatue != null)
                    _spineStatue.gameObject.SetActive(false);
            
                if (img_color != null && txt_level != null) 
                    SetLocked(false);
            
                onComplete?.Invoke();
            });
        }

        // 播放雕像動畫並註冊 Complete，下次若仍在等待就強制收尾，避免單一 handler 被覆寫而跳不過去。
        private void StartStatueAnimation(string animationName, Action finish)
        {
            // The finish is stored before subscribing, so the Complete handler always finds it.
            _pendingStatueFinish = finish;
            _pendingStatueHandler = _ => FinishPendingStatueAnimation();
            // Complete fires when the non-looping track entry ends, and the handler routes to
            // FinishPendingStatueAnimation, which unsubscribes it.
            _spineStatue.AnimationState.Complete += _pendingStatueHandler;
            _spineStatue.AnimationState.SetAnimation(0, animationName, false);
        }

        // 只執行一次待收尾流程（onComplete + 解除 Complete handler）；Spine 正常播完或 cell 被重置時皆可安全呼叫。
        private void FinishPendingStatueAnimation()
        {
            // The slot is copied and cleared before the callback runs. A second call, or one made
            // from inside the callback, therefore sees null and returns, so each stored callback
            // runs at most once.
            Action finish = _pendingStatueFinish;
            if (finish == null) return;

            _pendingStatueFinish = null;
            // The handler is removed before invoking, so a later animation on the same
            // AnimationState cannot trigger this finish again.
            if (_pendingStatueHandler != null && _spineStatue != null && _spineStatue.AnimationState != null)
                _spineStatue.AnimationState.Complete -= _pendingStatueHandler;
            _pendingStatueHandler = null;

            finish.Invoke();
        }

        // 綁定事件點擊
        private void InitializeUIClickEvent()
        {
            // The back image is the main hit area, and SetBackground keeps its raycastTarget on.
            RootTransformCache.Select(transform, "img_back").AddComponent<ClickEventWithSound>().OnClickCall = OnClick;
        }

        // 點擊事件
        private void OnClick()
        {
            // 鎖定中：跳出提示
            if (_isLocked)
            {
                // A locked cell shows only a localized fade tip and never invokes the level
                // callback.
                TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8352"));
                return;
            }

            // Passes the bound data and this cell's transform; with no callback registered, a
            // click on an unlocked cell does nothing.
            _onLevelClickCallback?.Invoke(_data, transform);
        }
        
        // 獎勵道具資訊（預覽格點擊時打開）
        private string _rewardItemName;

        // 點擊預覽圖示/spine 節點：有道具 key 就開道具資訊，否則當一般點擊處理
        private void OnClickRewardInfo()
        {
            // An empty key falls back to OnClick, so an icon click on a locked cell still shows
            // the lock tip.
            if (string.IsNullOrEmpty(_rewardItemName)) { OnClick(); return; }
            BaseCreate.Inst.ShowItemInfo(0, _rewardItemName);
        }

        // 讓圖示/spine 節點響應點擊，避免這兩個 Graphic 吞掉 PointerClick。
        private void BindRewardInfoClick(Graphic graphic)
        {
            if (graphic == null) return;

            // Turning raycastTarget on lets the graphic receive the click itself.
            // GetOrAddComponent reuses any existing click and scale components instead of adding
            // duplicates.
            graphic.raycastTarget = true;
            graphic.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickRewardInfo;
            graphic.gameObject.GetOrAddComponent<ButtonScaleEffect>();
        }

        // 綁定獎勵預覽的子節點（沒有預覽根節點就略過；缺少的子節點維持 null）
        private void InitializeRewardPreview()
        {
            // Looked up directly by name rather than through RootTransformCache, so the preview
            // root must sit directly under the cell.
            Transform previewTransform = transform.Find(RewardPreviewNodeName);
            if (previewTransform == null) return;
            
            _objRewardPreview = previewTransform.gameObject;
            
            // Missing children stay null, and the setter helpers test for null before touching
            // them.
            _imgRewardIcon =                FindIn<Image>(previewTransform, "img_RewardIcon");
            _txtRewardTitle =               FindIn<Text>(previewTransform,  "txt_RewardTitle");
            _txtRewardName =                FindIn<Text>(previewTransform,  "txt_RewardName");
            _spineRewardCharacter =         FindIn<SkeletonGraphic>(previewTransform, RewardSpineNodeName);
            // 根節點點擊：當一般點擊處理
            ClickEventWithSound rewardClick = _objRewardPreview.AddComponent<ClickEventWithSound>();
            rewardClick.OnClickCall = OnClick;
            BindRewardInfoClick(_imgRewardIcon);
            BindRewardInfoClick(_spineRewardCharacter);
            
            // The preview starts hidden until a caller sets one.
            _objRewardPreview.SetActive(false);
        }
        
        // 找指定子物件上的元件；節點不存在時回傳 null
        private static T FindIn<T>(Transform root, string childName) where T : Component
        {
            // Transform.Find matches a direct child by name, or follows a slash-separated path.
            Transform child = root.Find(childName);
            if (child == null) return null;
            return child.GetComponent<T>();
        }
        
        // 載入背景圖
        public void SetBackground(bool isNow)
        {
            // raycastTarget is forced on so the back image keeps receiving clicks for OnClick.
            img_back.raycastTarget = true;

            // Without a background key, the current sprites are left as they are.
            if (string.IsNullOrEmpty(_data.BackgroundImageKey))
            {
                return;
            }

            // The key is captured now and compared again inside the callback.
            string key = _data.BackgroundImageKey;
            TextureCacheData.Inst.LoadData(key, sprite =>
            {
                // A late load for a level this cell no longer shows is ignored.
                if (key != _data.BackgroundImageKey) return;
                // The same sprite goes on both the back image and the color overlay, so the tint
                // covers the same picture.
                if (img_back != null && sprite != null)
                {
                    img_back.sprite = sprite;
                    img_color.sprite = sprite;
                }
            });
        }

        // 依完成狀態切換圖示
        public void SetCleared(bool isCleared)
        {
            // Only the cleared case sets a color; otherwise img_color keeps what SetLocked set.
            img_clear.SetActive(isCleared);
            
            if (isCleared) img_color.color = new Color32(53, 53, 53, 153);
        }

        // 鎖定與解鎖
        public void SetLocked(bool isLocked)
        {
            if (img_lock != null) img_lock.SetActive(isLocked);
            // The locked tint is 53,53,53 at alpha 204, darker than the cleared tint at alpha 153.
            img_color.color = isLocked ? new Color32(53, 53, 53, 204) : Color.white;

            // Locked text is gray; unlocked, the level name uses LevelNameColor and the title
            // turns white.
            txt_level.color = isLocked ? Color.gray : LevelNameColor;
            if (txt_level_Title != null)
                txt_level_Title.color = isLocked ? Color.gray : Color.white;
        }
    }
}
