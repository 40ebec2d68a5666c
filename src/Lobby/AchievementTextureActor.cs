/*
 * Drives one achievement sticker cell in a scrolling list. ConfigureCell clears the cell, decides
 * completion from the current and achieved quantities, sets the claim button and the grey or
 * bright tint, then loads the sticker sprite by "emoji" plus the item's target id. Clicking the
 * claim object hands the claim to CanvasAchieveListInfo, or sends a single-mission request when
 * that service is absent, and then plays the check box's open animation. Clicking a completed
 * sticker parses its id into a Spine key and animation name, hides the static image, and plays the
 * animation and its voice; the image comes back when the animation ends. Separate counters for
 * sprite and Spine loads are bumped on every reset, so callbacks from earlier requests are dropped
 * once the cell is reused.
 */
using PolyAndCode.UI;
using System;
using UnityEngine;
using UnityEngine.UI;
using Spine;
using Spine.Unity;
using Utility;
using Utility.Extensions;
using Utility.Singleton;
using Utility.UI;
using System.Collections.Generic;

namespace Lobby
{
    public class AchievementTextureActor : MonoBehaviour, ICell
    {
        /// <summary>
        /// Both images get the state tint from ApplyState; a Button on img_Texture, if present,
        /// receives sticker clicks.
        /// </summary>
        public Image img_Texture;
        public Image frame;

        // 「領取」按鈕容器。參考 Play 場景 (chat list emoji/aismile 按鈕) 的做法：
        // 由於容器本身通常在 Hierarchy 上是 inactive，Inspector 有時連 component 都
        // 顯示不出來。這裡改用 GameObject 型別讓 Inspector 比較好接線，內部用
        // GetOrAddComponent<ClickEventWithSound> 處理點擊與 click 音效。
        public GameObject btn_Check;

        public SkeletonGraphic spineTexture;

        // 圖樣未達成時的灰色；達成後 (領取中、已領取) 一律保持亮色
        private static readonly Color UnReceivedColor = new Color32(140, 140, 140, 255);
        private static readonly Color ReceivedColor   = new Color32(255, 255, 255, 255);

        private AchieveItemInfo _info;
        // 圖片 / Spine 非同步請求的版本號，cell 被 ConfigureCell 重新呼叫或 Reset 時遞增，
        // 舊回呼會 mismatch 而丟棄，避免 cell 被回收後貼錯圖或播舊動作。
        private int _currentSpriteRequestId;
        private AchieveCheckBoxSpine _checkBox;

        // 點擊圖樣觸發表情動畫與語音，需記住當前貼圖對應的原始 id
        private string _stickerId;
        /// <summary>
        /// Same discard scheme as the sprite counter, but for SkeletonDataAsset loads; ResetSpine
        /// bumps it and OnTextureClicked bumps it again to take its own id.
        /// </summary>
        private int _currentSpineRequestId;
        /// <summary>
        /// Kept so ResetSpine can unsubscribe the Complete handler, which stops a finished earlier
        /// entry from firing OnSpineComplete during a later playback.
        /// </summary>
        private Spine.TrackEntry _spineEntry;

        /// <summary>
        /// RemoveAllListeners before AddListener, and plain assignment of OnClickCall, keep
        /// repeated calls from stacking handlers; the row calls this on every configure.
        /// </summary>
        public void Initialize(UnityEngine.UI.LoopScrollRectBase parentScrollRect)
        {
           
            if (btn_Check != null)
            {
                var clickSound = btn_Check.GetOrAddComponent<ClickEventWithSound>();
                clickSound.OnClickCall = OnCheckClicked;
            }

            Button button;
            if (img_Texture != null && img_Texture.TryGetComponent(out button))
            {
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(OnTextureClicked);
            }
        }

        public void ConfigureCell(AchieveItemInfo info, int cellIndex)
        {
            // Reset runs first, so the previous sprite, claim button and Spine playback are
            // cleared even when info turns out null.
            Reset();

            if (info == null)
                return;

            _info = info;

            // 類型4 圖樣：達成判斷與文字類型一致（curr >= achieved 且 achieved > 0）
            bool isCompleted = info.currentQuantity >= info.achievedQuantity && info.achievedQuantity > 0;
            ApplyState(isCompleted);

            ApplyTextureAsync(info);
        }

        /// <summary>
        /// The button is hidden first and shown again only for a completed entry not yet claimed,
        /// while the tint stays bright for any completed entry, claimed or not.
        /// </summary>
        private void ApplyState(bool isCompleted)
        {
            if (btn_Check != null && btn_Check.activeSelf)
                btn_Check.SetActive(false);
            // A reached entry not yet claimed shows its check, the claim button.
            if (btn_Check != null && isCompleted && _info != null && !_info.isGeted)
                btn_Check.SetActive(true);

            Color target = isCompleted ? ReceivedColor : UnReceivedColor;
            if (img_Texture != null && img_Texture.color != target)
                img_Texture.color = target;
            if (frame != null && frame.color != target)
                frame.color = target;
        }

        // ConfigureCell -> ApplyTextureAsync -> TextureCacheData.LoadData -> Addressables 載入 Sprite
        private void ApplyTextureAsync(AchieveItemInfo info)
        {
            if (img_Texture == null)
            {
                return;
            }

            // Without a table entry or TARGET_ID the method returns with the image still hidden by
            // Reset and _stickerId left empty.
            var key = Singleton<ItemTable>.Inst.FindDataByName(info.content);

            if (key == null || string.IsNullOrEmpty(key.TARGET_ID))
            {
                return;
            }

            _stickerId = key.TARGET_ID;
            // The id is captured in the closure; any later Reset or ConfigureCell bumps the
            // counter, so this callback then returns without touching the image.
            int requestId = ++_currentSpriteRequestId;

            // 與聊天室貼圖一致，使用 TextureCacheData 透過 Addressables 依 ID 取得 Sprite
            var spriteKey = "emoji" + key.TARGET_ID;
            Singleton<TextureCacheData>.Inst.LoadData(spriteKey, (sprite) =>
            {
                // this == null catches a destroyed component through Unity's overloaded equality.
                if (this == null || requestId != _currentSpriteRequestId)
                    return;
                if (img_Texture == null)
                    return;

                img_Texture.sprite = sprite;

                // The image becomes visible only when a sprite actually arrives; a null result
                // leaves it hidden.
                bool hasValidSprite = sprite != null;
                if (img_Texture.gameObject.activeSelf != hasValidSprite)
                    img_Texture.gameObject.SetActive(hasValidSprite);
            }, true);
        }

        private void OnCheckClicked()
        {
            if (_info == null)
                return;

            // 重複點擊保護：是否存在於 clickable 集合是領取成功後的事實來源。
            // 已從 clickable 移除後 ClaimAll 會返回 false，因此不會重複觸發領取流程。
            if (_info.currentQuantity < _info.achievedQuantity || _info.achievedQuantity <= 0)
                return;
            // An entry already claimed shows no button, and this check also covers a click that
            // reaches the handler anyway.
            if (_info.isGeted)
                return;

            int targetMissionId = _info.realMissionId;
            if (targetMissionId <= 0)
                return;

            // 交由 CanvasAchieveListInfo 統一重整 clickable 集合、發送 MissionCollectRewardget。
            var achieveListInfo = MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasAchieveListInfo>();
            if (achieveListInfo != null)
            {
                // A false result ends the handler before the check animation plays.
                if (!achieveListInfo.ClaimAllClaimable(_info.category))
                    return;
            }
            else
            {
                // fallback：沒有 CanvasAchieveListInfo 時退回預設只送單筆
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                Singleton<ClientSend>.Inst.MissionCollectRewardget(new List<int> { targetMissionId });
            }

            // Reached on both claim paths; with no "check" child under btn_Check no animation
            // plays.
            AchieveCheckBoxSpine checkBox = ResolveCheckBox();
            if (checkBox != null)
                checkBox.PlayOpenThenHide(btn_Check);

            // 不要在這裡關閉按鈕：WaitingEvent 會顯示遮罩並鎖住點擊，
            // 真正的狀態確認與更新等 S10 封包回來後再處理（與 Play 場景貼圖的領取流程一致）。
        }

        /// <summary>
        /// Looks up the child once and caches it, adding the component when the child lacks one;
        /// returns null when btn_Check or its "check" child is missing.
        /// </summary>
        private AchieveCheckBoxSpine ResolveCheckBox()
        {
            if (_checkBox != null)
                return _checkBox;

            if (btn_Check == null)
                return null;

            // 綁在 btn_Check 子物件 "check" 上（沿用 Play 場景的做法），
            // btn_Check 是整塊可點擊區域，AchieveCheckBoxSpine 不掛在它自己身上。
            var checkTransform = btn_Check.transform.Find("check");
            if (checkTransform == null)
                return null;

            _checkBox = checkTransform.GetComponent<AchieveCheckBoxSpine>();
            if (_checkBox == null)
                _checkBox = checkTransform.gameObject.AddComponent<AchieveCheckBoxSpine>();
            return _checkBox;
        }


        /// <summary>
        /// Only entries whose current quantity reaches the achieved quantity react to sticker
        /// clicks.
        /// </summary>
        private void OnTextureClicked()
        {
            // 類型4 圖樣：covert 內容已是原始 sticker id（如 "16610174"），直接交給 chatlist 解析
            if (_info == null || _info.currentQuantity < _info.achievedQuantity)
                return;

            if (spineTexture == null)
            {
                // 沒有 Spine 元件時不播放
                return;
            }

            // sticker id 格式校驗：必須形如 {charId}{stickerNo}；
            // 非法 id 直接 return，避免空字串被當成 spine key 送去 Addressables
            string spineKey;
            string animName;
            if (!ChatListItem.TryParseStickerId(_stickerId, out spineKey, out animName))
                return;

            // 重置前一個播放，使用新 requestId 防止舊非同步回呼套用到新一輪動畫
            ResetSpine();
            // ResetSpine has already bumped the counter; this second increment yields an id that
            // only this click's load will match.
            int requestId = ++_currentSpineRequestId;

            // 暫時隱藏貼圖 Image，避免 Spine 與靜態圖重疊
            if (img_Texture != null)
                img_Texture.gameObject.SetActive(false);

            spineTexture.gameObject.SetActive(true);

            PlaySpine(spineKey, animName, requestId);
            // The voice load runs alongside the Spine load and does not check the Spine request
            // id, so it still plays if the animation is reset first.
            PlayAudio(spineKey, animName);
        }

        /// <summary>
        /// A missing asset or component is handled as a finished animation, which restores the
        /// static image instead of leaving the cell blank.
        /// </summary>
        private void PlaySpine(string spineKey, string animName, int requestId)
        {
            Singleton<SpineCacheData>.Inst.LoadData(spineKey, (asset) =>
            {
                if (this == null || requestId != _currentSpineRequestId)
                    return;
                if (asset == null || spineTexture == null)
                {
                    OnSpineComplete();
                    return;
                }

                try
                {
                    spineTexture.skeletonDataAsset = asset;
                    // The asset is assigned before Initialize(overwrite: true) rebuilds the
                    // skeleton; SetAnimation on track 0 without looping then makes Complete fire
                    // once when the clip ends.
                    spineTexture.Initialize(overwrite: true);

                    _spineEntry = spineTexture.AnimationState.SetAnimation(0, animName, false);
                    _spineEntry.Complete += OnSpineCompleteCallback;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"[AchievementTextureActor] 播放 Spine 失敗 key={spineKey}, anim={animName}: {e.Message}");
                    OnSpineComplete();
                }
            }, true);
        }

        private void PlayAudio(string spineKey, string animName)
        {
            string audioKey = ChatListItem.GetStickerAudioKey(_stickerId, spineKey, animName);
            if (string.IsNullOrEmpty(audioKey))
                return;
            // Keys not registered in Addressables are skipped silently, so stickers without a
            // voice only animate.
            if (!UnityEngine.AddressableAssets.AddressablesManager.ContainsKey(audioKey))
                return;

            Singleton<AudioCacheData>.Inst.LoadData(audioKey, (clip) =>
            {
                if (this == null || clip == null)
                    return;
                // Play 場景的語音沿用 SoundEventType.Speech + SceneType.EmojiBook(14)，
                // 這裡用 14 以確保與 ChatListItem 表情包場景共用同一套音量/中斷規則
                SoundEvent.Trigger(SoundEventType.Speech, SceneType.EmojiBook,
                    SoundStateType.AudioEffect, null, false, false, 0f, 0f, false,
                    null, false, new ClipInfo { ID = 193500, Name = audioKey, Clip = clip }, false);
            });
        }

        /// <summary>
        /// Adapts the TrackEntry Complete delegate signature to OnSpineComplete.
        /// </summary>
        private void OnSpineCompleteCallback(Spine.TrackEntry trackEntry)
        {
            OnSpineComplete();
        }

        private void OnSpineComplete()
        {
            ResetSpine();

            // The image is re-shown only when a sprite was loaded; otherwise it stays hidden as
            // ApplyTextureAsync left it.
            if (img_Texture != null && img_Texture.sprite != null)
                img_Texture.gameObject.SetActive(true);
        }

        /// <summary>
        /// Steps in order: invalidate pending loads, detach the Complete handler, clear tracks,
        /// return to the setup pose, then hide the Spine object.
        /// </summary>
        private void ResetSpine()
        {
            // 失效所有尚未回來的 Spine SkeletonDataAsset 請求（取消時間視窗）
            _currentSpineRequestId++;

            if (_spineEntry != null)
            {
                _spineEntry.Complete -= OnSpineCompleteCallback;
                _spineEntry = null;
            }

            if (spineTexture == null)
                return;

            if (spineTexture.IsValid)
            {
                if (spineTexture.AnimationState != null)
                    spineTexture.AnimationState.ClearTracks();
                if (spineTexture.Skeleton != null)
                {
                    spineTexture.Skeleton.SetToSetupPose();
                    // Calling LateUpdate by hand refreshes the mesh at the setup pose now rather
                    // than on a later frame, so the next show does not flash the last animation
                    // pose.
                    spineTexture.LateUpdate();
                }
            }

            if (spineTexture.gameObject.activeSelf)
                spineTexture.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only acts while the Spine object is active, restoring the image so a recycled cell does
        /// not come back mid-animation.
        /// </summary>
        private void OnDisable()
        {
            // 確保 Spine 物件歸零，不影響後續重用 cell
            if (spineTexture != null && spineTexture.gameObject.activeSelf)
                OnSpineComplete();
        }

        private void Reset()
        {
            ResetSpine();

            _stickerId = string.Empty;

            if (img_Texture != null)
            {
                img_Texture.sprite = null;
                if (img_Texture.gameObject.activeSelf)
                    img_Texture.gameObject.SetActive(false);
            }

            if (btn_Check != null && btn_Check.activeSelf)
                btn_Check.SetActive(false);

            // The Spine counter is bumped inside ResetSpine, so after this both kinds of pending
            // callback are discarded.
            _currentSpriteRequestId++;
        }
    }
}
