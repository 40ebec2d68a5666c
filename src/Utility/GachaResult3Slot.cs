/*
 * Drives one result card in a three-card gacha reveal. SetRarity and SetData fill in the skill,
 * character, texts and sprites. PlayIn, ShowImmediate or ShowForSSRPerformance then displays the
 * card, and ResetState blanks it for reuse. Initialize must run first, because it creates the root
 * CanvasGroup that the show methods use without a null check. PlayIn starts the bottom Spine intro
 * at once and an async timer for the top Spine; that timer plays the rarity sound, reveals the
 * skill frame and swaps the frame's layer with the bottom Spine. The shared _playCts lets any
 * later show, reset or destroy cancel that timer before it touches the UI.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 單格扭蛋結果顯示（3 slot 模式之一）。
    /// </summary>
    public class GachaResult3Slot : MonoBehaviour
    {
        // ================================================================
        // UI References
        // ================================================================

        [Header("UI 參考")]
        [SerializeField] private Image img_paperBG;
        /// <summary>
        /// _spineBottom plays an intro that depends on rarity and count, then a loop. _spineTop
        /// plays a one-shot rarity animation that is timed by the duration constants, not by its
        /// own completion.
        /// </summary>
        [SerializeField] private SkeletonGraphic _spineBottom;
        [SerializeField] private SkeletonGraphic _spineTop;
        [SerializeField] private Image _imgSkillIcon;
        [SerializeField] private Image _imgSkillBG;
        /// <summary>
        /// SetRarity scales these two RectTransforms; the Images above get their sprites in
        /// SetData.
        /// </summary>
        [SerializeField] private RectTransform _rectSkillIcon;
        [SerializeField] private RectTransform _rectSkillBG;
        [SerializeField] private Text _txtSkillName;
        [SerializeField] private Text _txtCharacterName;
        [SerializeField] private Text _txtCount;
        /// <summary>
        /// These groups are shown and hidden through alpha only. Of the three, only
        /// _skillFrameGroup also toggles raycasts and interaction.
        /// </summary>
        [SerializeField] private CanvasGroup _frameGroup;
        [SerializeField] private CanvasGroup _bottomGroup;
        [SerializeField] private CanvasGroup _skillFrameGroup;
        /// <summary>
        /// _newIndicator and _skillFrameGroup may be left unassigned; every use of them is
        /// null-checked.
        /// </summary>
        [SerializeField] private GameObject _newIndicator;
        [SerializeField] private AudioSource _audioSource;
        /// <summary>
        /// GetAudioClip picks one of these clips by _rarity; an unknown rarity yields no clip.
        /// </summary>
        [SerializeField] private AudioClip _clipR;
        [SerializeField] private AudioClip _clipSR;
        [SerializeField] private AudioClip _clipSSRRank4;

        // ================================================================
        // Private Fields
        // ================================================================

        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Starts as "" and returns to "" on reset. Every rarity switch maps that value to its
        /// default: duration 0, no clip, an empty token and empty animation names.
        /// </summary>
        private string _rarity = "";
        private int _skillRank;
        /// <summary>
        /// _skillID also acts as a generation stamp: async sprite callbacks compare it with the
        /// value captured when their load started.
        /// </summary>
        private int _skillID;
        /// <summary>
        /// 解析後的角色 ID（由 _skillID 推導，非 server 回傳）。
        /// 0 表示尚未設定。
        /// </summary>
        private int _characterID;
        private int _count;
        /// <summary>
        /// _isSet gates PlayIn, ShowImmediate, ShowForSSRPerformance, GetTotalAnimDurationMs and
        /// the icon click; only SetData sets it and only ResetState clears it.
        /// </summary>
        private bool _isSet;
        /// <summary>
        /// Non-null only between PlayIn and the next CancelPlayToken; its token is what
        /// PlayTopSpine waits on.
        /// </summary>
        private CancellationTokenSource _playCts;
        /// <summary>
        /// Records whether the skill frame and the bottom Spine currently have exchanged sibling
        /// positions, so the swap happens once and the revert only undoes a real swap.
        /// </summary>
        private bool _layerSwapped;

        /// <summary>
        /// 當前顯示的扭蛋技能資訊（含 New 標記）。
        /// IsNew == true 時顯示 NEW indicator。
        /// </summary>
        private GachaUserSpinAwardsSkillInfo _gachaUserSpinAwardsSkillInfo;

        // ================================================================
        // Constants
        // ================================================================

        private const int SpineDurationRMs = 1000;
        /// <summary>
        /// R and SR share a 1000 ms top animation while SSR waits 2900 ms; the SSR value is public,
        /// so other code can read it.
        /// </summary>
        private const int SpineDurationSRMs = 1000;
        public const int SpineDurationSSRRank4Ms = 2900;
        /// <summary>
        /// Used only as the 500 ms buffer in GetTotalAnimDurationMs; ShowFrame itself fades with
        /// zero duration.
        /// </summary>
        private const float FrameFadeDuration = 0.5f;

        private const string RarityR = "R";
        private const string RaritySR = "SR";
        private const string RaritySSR = "SSR";

        /// <summary>
        /// Lower-case tokens that go into Spine animation names, e.g. "skill_page_in_top_sr".
        /// </summary>
        private const string TokenR = "r";
        private const string TokenSR = "sr";
        private const string TokenSSR = "ssr";

        private const string AnimTopPrefix = "skill_page_in_top_";
        private const string AnimBottomPrefix = "skill_page_in_bottom_";
        private const string AnimBottomLoopPrefix = "skill_page_in_bottom_loop_";

        private const int CharacterIDBase = 100000;

        private const string CountTextPrefix = "x";
        /// <summary>
        /// Non-SSR counts above 10 round up to the next step of 15, 20, 25 or 30 to pick a bottom
        /// animation; SSR counts above 5 all map to 6. See GetCountSuffix.
        /// </summary>
        private const int CountThresholdNonSSR_10 = 10;
        private const int CountThresholdNonSSR_15 = 15;
        private const int CountThresholdNonSSR_20 = 20;
        private const int CountThresholdNonSSR_25 = 25;
        private const string CountSuffixNonSSRMax = "30";

        private const int CountThresholdSSR = 5;
        private const string CountSuffixSSRMax = "6";

        // ================================================================
        // Public API
        // ================================================================

        /// <summary>是否為 SSR（最高稀有度）</summary>
        public bool IsSSR { get; private set; }

        /// <summary>稀有度字串（R / SR / SSR）</summary>
        public string Rarity => _rarity;

        /// <summary>技能階級</summary>
        public int Rank => _skillRank;

        /// <summary>
        /// 初始化。設定初始 alpha = 0，隱藏所有內容，並掛上技能圖點擊事件。
        /// </summary>
        public void Initialize()
        {
            // The root CanvasGroup is fetched or created here, so a show method called before
            // Initialize would find _canvasGroup null.
            _canvasGroup = GetOrAddCanvasGroup();
            _canvasGroup.alpha = 0f;

            _frameGroup.alpha = 0f;
            _bottomGroup.alpha = 0f;
            if (_skillFrameGroup != null)
            {
                _skillFrameGroup.alpha = 0f;
                // The hidden skill frame starts without raycasts, so it cannot take clicks until
                // it is revealed.
                _skillFrameGroup.blocksRaycasts = false;
                _skillFrameGroup.interactable = false;
            }

            if (_newIndicator != null)
            {
                _newIndicator.SetActive(false);
            }

            _layerSwapped = false;

            // Mute and volume follow the local lobby effect settings, read once here; a later
            // change to those settings takes effect only when Initialize runs again.
            bool isEffectsOn = Singleton<LocalConfig>.Inst.GetData().LobbyEffect;
            float effectsVolume = Singleton<LocalConfig>.Inst.GetData().LobbyEffectVolume;
            _audioSource.mute = !isEffectsOn;
            _audioSource.volume = effectsVolume;

            if (_imgSkillIcon != null)
            {
                _imgSkillIcon.raycastTarget = true;
                var clickEvent = _imgSkillIcon.gameObject.GetOrAddComponent<ClickEventWithSound>();
                clickEvent.SceneType = SceneType.Lobby;
                clickEvent.SoundName = "select_item";
                // Because the handler is assigned rather than added, a repeated Initialize
                // replaces it instead of stacking a second one.
                clickEvent.OnClickCall = OnClickSkillIcon;
            }
        }

        private void OnClickSkillIcon()
        {
            // Clicks are ignored until SetData has resolved both a skill and a character, and
            // again after ResetState zeroes them.
            if (!_isSet || _skillID == 0 || _characterID == 0)
            {
                return;
            }

            // The lambda reads _skillID and _characterID when it runs, not at click time. If a
            // SetData or ResetState happens before the callback fires, the newer values are sent.
            LobbyCreate.Inst.CloneSkillInfo(() =>
            {
                LobbyCharacterEvent.Trigger(
                    type: LobbyCharacterEventType.CloneSkillInfo,
                    skillID: _skillID,
                    characterID: _characterID);
            });
        }

        /// <summary>
        /// 設定稀有度（SSR/SR/R）。影響 scale 與 Spine 動畫選擇。
        /// </summary>
        public void SetRarity(string rarity)
        {
            // A null rarity is stored as "", so IsSSR is false and every rarity lookup falls to
            // its default.
            _rarity = rarity ?? "";
            IsSSR = _rarity == RaritySSR;

            // R/SR/SSR 底圖差異化 scale：BG 同比例放大，Icon 等比例放大
            float bgScale = 1.15f;
            float iconScale = 1f;
            // The switch tests the raw argument, not _rarity. Any other value, null included,
            // leaves the icon at scale 1 while the background is still set to 1.15.
            switch (rarity)
            {
                case "R":
                case RaritySR:
                    iconScale = 1.15f;
                    break;
                case RaritySSR:
                    iconScale = 1.35f;
                    break;
            }

            _rectSkillBG.localScale = new Vector3(bgScale, bgScale, bgScale);
            _rectSkillIcon.localScale = new Vector3(iconScale, iconScale, iconScale);
        }

        /// <summary>
        /// 設定扭蛋結果資料（技能 ID、數量），並由 skillID 推導角色 ID。
        /// </summary>
        public void SetData(GachaUserSpinAwardsSkillInfo info)
        {
            // info is read directly, so it must not be null.
            _gachaUserSpinAwardsSkillInfo = info;
            _skillID = info.TargetID;
            _count = info.Count;
            _isSet = true;

            // The count text is set before the skill lookup, so it shows even when the skill ID is
            // not in SkillTable.
            _txtCount.text = $"{CountTextPrefix}{_count}";

            var skillClass = SkillTable.Inst.FindDataByID(_skillID);
            // A missing skill gives rank 0; in the else branch below, the only other change is
            // clearing the skill background.
            _skillRank = skillClass?.SKILL_RANK ?? 0;

            if (skillClass != null)
            {
                if (_txtSkillName != null)
                {
                    _txtSkillName.text = SkillTipTable.Inst.FindName(_skillID, skillClass.SKILL_LEVEL);
                }

                // characterID 推導公式：100000 + 第 4 碼 × 10 + 第 3 碼
                int resolvedCharacterID =
                    CharacterIDBase +
                    _skillID.GetDigitFromEnd(4) * 10 +
                    _skillID.GetDigitFromEnd(3);
                _characterID = resolvedCharacterID;
                var characterClass = CharacterTable.Inst.FindDataByID(resolvedCharacterID);
                // Takes the character ID's last three digits with zero padding: a resolved ID of
                // 100023 gives "023" and the sprite key "lottery_skill_paper_023". Every skill
                // that resolves to the same character therefore shares one paper sprite.
                string last3DigitsStr = (resolvedCharacterID % 1000).ToString("D3");

                // 取得左側技能框 sprite（lottery_skill_paper_<base>）。
                //
                // race-guard：SetData 為 sync method，但 LoadData 是 async 且無 in-flight
                // cancel 機制。連續多次 SetData 可能導致舊 request 晚到 callback 將舊圖
                // 寫入已更新為新技能的 UI，造成左側 BG、中央技能圖、技能名稱互相不一致。
                // 以 per-call snapshot skillID 比對，丟棄過期 callback。
                int loadSkillID = _skillID;
                Singleton<TextureCacheData>.Inst.LoadData(
                    $"lottery_skill_paper_{last3DigitsStr}",
                    (sprite) =>
                    {
                        // The callback quits if the slot was destroyed (Unity's overloaded ==
                        // makes this == null true then). It also quits if a later SetData or
                        // ResetState changed _skillID. A null sprite hides the image instead of
                        // drawing an empty one.
                        if (this == null || img_paperBG == null || _skillID != loadSkillID) return;
                        img_paperBG.sprite = sprite;
                        img_paperBG.enabled = sprite != null;
                    },
                    true);

                if (characterClass != null)
                {
                    // Falls back to "" when the localized lookup returns null.
                    _txtCharacterName.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{characterClass.CHARACTERS_NAME_ID}") ?? "";
                }
                else
                {
                    // Without a CharacterTable row, the label shows the numeric character ID
                    // instead of a name.
                    _txtCharacterName.text = $"角色 {resolvedCharacterID}";
                }

                // 透過 SkillTextureCacheData.LoadSkillLeftSprite 統一取得左側技能圖
                Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(resolvedCharacterID, _skillID, (sprite) =>
                {
                    // Same captured-ID guard as the paper background, so a late icon from an
                    // earlier skill is dropped.
                    if (this == null || _imgSkillIcon == null || _skillID != loadSkillID) return;
                    _imgSkillIcon.sprite = sprite;
                    _imgSkillIcon.enabled = sprite != null;
                });

                // Unlike the two async loads above, the skill background is set synchronously. A
                // SKILL_TYPE of 10 picks Sprite_Skill_Attack and any other value picks
                // Sprite_Skill_Defense; no character item means no background.
                var characterItem = ResourceService.Inst.GetCharacterItem(resolvedCharacterID);
                Sprite bgSprite = null;
                if (characterItem != null)
                {
                    bgSprite = skillClass.SKILL_TYPE == 10
                        ? characterItem.Sprite_Skill_Attack
                        : characterItem.Sprite_Skill_Defense;
                }
                SetSkillBG(bgSprite);
            }
            else
            {
                SetSkillBG(null);
            }
        }

        /// <summary>
        /// 播放進場動畫：同時播放底層與上層 Spine，上層結束後顯示框
        /// </summary>
        public void PlayIn()
        {
            // Without SetData there is nothing to show, so PlayIn does nothing.
            if (!_isSet) return;

            // Cancelling first makes the previous PlayTopSpine return at its pending await, so a
            // replay does not also get the older run's sound and reveal.
            CancelPlayToken();
            _playCts = new CancellationTokenSource();

            // 安全網：祖先或 AudioSource 若 inactive，音效無法播放。
            // 這裡顯式啟用祖先鏈與 AudioSource 並記 log。
            EnsureActiveForPlay();

            // SSR 提前播音：此時 Play Top Spine（持續 2.9s），讓音效與 Spine 同步啟動
            if (IsSSR)
            {
                // The SSR sound starts here, together with the top Spine; R and SR sounds are
                // scheduled inside PlayTopSpine instead.
                _audioSource.clip = GetAudioClip();
                _audioSource.Play();
            }

            // 1. 立刻播放底層 Spine
            PlayBottomSpine();

            // 2. 立刻播放 Top Spine，結束後顯示框
            PlayTopSpine(GetSpineDuration(), ShowFrame).Forget();
        }

        /// <summary>
        /// 跳至最終狀態（所有東西全顯示）
        /// </summary>
        public void ShowImmediate()
        {
            if (!_isSet) return;

            // race-guard：若 CanvasGroup 尚有其他 in-flight tween（例如前一個 frame 的 DOFade），
            // CanvasGroup.alpha = 1f 會被下一次 _frameGroup.DOFade 覆寫。殺掉。
            if (!gameObject.activeSelf)
            {
                // Reactivating makes the final state visible even when the slot was hidden before
                // the call.
                gameObject.SetActive(true);
            }
            // Cancelling stops a pending PlayTopSpine from later re-running its reveal and
            // ShowFrame over this final state.
            CancelPlayToken();
            DOTween.Kill(_frameGroup);

            _canvasGroup.alpha = 1f;
            _frameGroup.alpha = 1f;
            if (_skillFrameGroup != null)
            {
                _skillFrameGroup.alpha = 1f;
                _skillFrameGroup.blocksRaycasts = true;
                _skillFrameGroup.interactable = true;
            }
            _bottomGroup.alpha = 1f;

            if (_spineBottom != null)
            {
                _spineBottom.enabled = true;
                // The bottom Spine skips its intro and goes straight to the looping animation for
                // this rarity and count.
                _spineBottom.AnimationState.ClearTracks();
                _spineBottom.Initialize(true);
                SafeSetAnimation(_spineBottom, 0, GetBottomLoopAnim(), true);
            }

            // Gives the same layer order that ShowFrame leaves after a full PlayIn; the
            // _layerSwapped flag keeps a repeat call from swapping back.
            SwapSkillFrameAndBottom();

            ApplyNewIndicator();
        }

        /// <summary>
        /// 取得播放進場動畫所需時間（ms），含渲染緩衝
        /// </summary>
        public int GetTotalAnimDurationMs()
        {
            if (!_isSet) return 0;
            // Worked values: R or SR gives 1000 + 500 = 1500 ms, SSR gives 2900 + 500 = 3400 ms,
            // and an unknown rarity gives 500 ms.
            int bufferMs = Mathf.RoundToInt(FrameFadeDuration * 1000);
            return GetSpineDuration() + bufferMs;
        }

        /// <summary>
        /// 重置狀態，供對象池回收時使用
        /// </summary>
        public void ResetState()
        {
            // Cancel comes first, so a pending PlayTopSpine returns at its next await instead of
            // writing into the cleared slot.
            CancelPlayToken();
            _isSet = false;

            // 停止可能殘留的音效
            if (_audioSource != null && _audioSource.isPlaying)
            {
                _audioSource.Stop();
            }

            // race-guard：gameObject.SetActive(false) 不會 kill 其他物件上的 tween；
            // 若容器尚有另一個在播 DOFade，其 callback 會讀到回收後的狀態。
            // 這裡顯式 kill 當前 slot 所有可能的 DOTween 來源。
            if (_frameGroup != null)
            {
                _frameGroup.DOKill();
            }

            // 停止＋清空 Spine（防止回收後 Spine Completed 因 TrackEntry undefined 而崩潰）
            if (_spineTop != null)
            {
                _spineTop.AnimationState.ClearTracks();
                _spineTop.Initialize(true);
            }
            if (_spineBottom != null)
            {
                _spineBottom.AnimationState.ClearTracks();
                _spineBottom.Initialize(true);
            }

            // The layer order is restored before reuse, so the next swap starts from the original
            // sibling order.
            RevertSkillFrameAndBottom();

            // 重設些狀態
            if (_canvasGroup != null) _canvasGroup.alpha = 0f;
            if (_frameGroup != null) _frameGroup.alpha = 0f;
            if (_bottomGroup != null) _bottomGroup.alpha = 0f;
            if (_skillFrameGroup != null)
            {
                _skillFrameGroup.alpha = 0f;
                _skillFrameGroup.blocksRaycasts = false;
                _skillFrameGroup.interactable = false;
            }

            if (_newIndicator != null)
            {
                _newIndicator.SetActive(false);
            }

            // 清除資料與顯示內容
            IsSSR = false;
            _rarity = "";
            _skillRank = 0;
            // Zeroing _skillID makes any sprite callbacks still in flight drop their result,
            // because they compare against the ID captured when their load started.
            _skillID = 0;
            _characterID = 0;
            _count = 0;
            _gachaUserSpinAwardsSkillInfo = null;

            if (_txtSkillName != null) _txtSkillName.text = "";
            if (_txtCharacterName != null) _txtCharacterName.text = "";
            if (_imgSkillIcon != null)
            {
                _imgSkillIcon.sprite = null;
                _imgSkillIcon.enabled = false;
            }
            if (img_paperBG != null)
            {
                img_paperBG.sprite = null;
                img_paperBG.enabled = false;
            }
            SetSkillBG(null);
        }

        /// <summary>
        /// SSR 演出階段：直接將此 slot 切換為靜止最終狀態。
        ///
        /// 與 <see cref="ShowImmediate"/> 行為相近 — 最終靜止狀態；
        /// 提供獨立入口以利 caller 意圖區分。
        /// </summary>
        public void ShowForSSRPerformance()
        {
            // Gives the same end state as ShowImmediate, but here each CanvasGroup is null-checked
            // and tweens on _frameGroup are left in place.
            if (!_isSet) return;

            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            CancelPlayToken();

            if (_canvasGroup != null) _canvasGroup.alpha = 1f;
            if (_frameGroup != null) _frameGroup.alpha = 1f;
            if (_bottomGroup != null) _bottomGroup.alpha = 1f;
            if (_skillFrameGroup != null)
            {
                _skillFrameGroup.alpha = 1f;
                _skillFrameGroup.blocksRaycasts = true;
                _skillFrameGroup.interactable = true;
            }

            if (_spineBottom != null)
            {
                _spineBottom.enabled = true;
                _spineBottom.AnimationState.ClearTracks();
                _spineBottom.Initialize(true);
                SafeSetAnimation(_spineBottom, 0, GetBottomLoopAnim(), true);
            }

            SwapSkillFrameAndBottom();

            ApplyNewIndicator();
        }

        // ================================================================
        // Private Helpers
        // ================================================================

        /// <summary>
        /// 安全套用 Spine 動畫，若 skeleton 資料缺少該動畫名稱（例如 inspector 錯貼 skeleton asset）
        /// 則吞掉 ArgumentException 並 log warning，避免流程因單一 slot 失敗中斷。
        /// </summary>
        private static TrackEntry SafeSetAnimation(SkeletonGraphic sg, int trackIndex, string animName, bool loop)
        {
            // A null Spine, or an empty name such as the one produced for an unknown rarity,
            // returns null without touching the track.
            if (sg == null || string.IsNullOrEmpty(animName)) return null;
            try
            {
                // The null return from the catch below lets PlayBottomSpine skip attaching its
                // Complete handler when the animation is missing.
                return sg.AnimationState.SetAnimation(trackIndex, animName, loop);
            }
            catch (System.ArgumentException ex)
            {
                Debug.LogWarning(
                    $"[GachaResult3Slot] Spine animation missing on '{sg.gameObject.name}' (anim='{animName}'): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 設定技能圖 BG（skillBG）sprite。
        /// 注意：與左側技能框（img_paperBG / lottery_skill_paper_xxx）無關。
        /// </summary>
        private void SetSkillBG(Sprite sprite)
        {
            if (_imgSkillBG == null) return;
            _imgSkillBG.sprite = sprite;
            _imgSkillBG.enabled = sprite != null;
        }

        private int GetSpineDuration()
        {
            // An unknown rarity maps to 0 ms; PlayTopSpine's non-SSR path turns that into a 0 ms
            // wait followed by the fixed 450 ms.
            return _rarity switch
            {
                RarityR => SpineDurationRMs,
                RaritySR => SpineDurationSRMs,
                RaritySSR => SpineDurationSSRRank4Ms,
                _ => 0
            };
        }

        private AudioClip GetAudioClip()
        {
            return _rarity switch
            {
                RarityR => _clipR,
                RaritySR => _clipSR,
                RaritySSR => _clipSSRRank4,
                _ => null
            };
        }

        private async UniTaskVoid PlayTopSpine(int duration, System.Action cb)
        {
            // race-guard：記錄進來時的 CTS token 引用；await 恢復後用引用比對（非跟隨動態屬性）。
            // 可防連續 PlayIn 呼叫 CancelPlayToken 已經 dispose 舊 CTS 時，舊 PlayTopSpine 的
            // `_playCts.Token` 讀取會對已 dispose 物件拋 ObjectDisposedException,
            // 變成 unobserved exception。
            if (_spineTop == null)
            {
                // With no top Spine the callback runs at once. The frame then shows without the
                // timed wait, the R/SR sound, the NEW badge or the skill frame reveal.
                cb?.Invoke();
                return;
            }

            // Clearing tracks and re-initializing gives the new animation a fresh skeleton rather
            // than one carried over from the previous run.
            _spineTop.AnimationState.ClearTracks();
            _spineTop.Initialize(true);

            var token = _playCts != null ? _playCts.Token : CancellationToken.None;

            string topAnim = GetTopAnimName();

            // 播 Top Spine
            SafeSetAnimation(_spineTop, 0, topAnim, false);

            // For R and SR with the 1000 ms duration, the code waits max(0, 1000 − 450) = 550 ms,
            // starts the sound, then waits 450 ms more. The frame therefore appears at 1000 ms,
            // with the sound starting 450 ms before it.
            if (!IsSSR)
            {
                // R/SR: 等到 Spine 結束前 450ms 再播音效
                bool cancelledBeforeAudio = await UniTask.Delay(Mathf.Max(0, duration - 450), cancellationToken: token).SuppressCancellationThrow();
                if (cancelledBeforeAudio) return;
                _audioSource.clip = GetAudioClip();
                _audioSource.Play();
            }

            // 等待 Spine 完成（SSR 以完整 Spine 時間為準，音效在 PlayIn 已提前播放）
            if (IsSSR)
            {
                // SSR waits the full 2900 ms; its sound has been playing since PlayIn.
                bool cancelled = await UniTask.Delay(duration, cancellationToken: token).SuppressCancellationThrow();
                if (cancelled) return;
            }
            else
            {
                bool cancelled = await UniTask.Delay(450, cancellationToken: token).SuppressCancellationThrow();
                if (cancelled) return;
            }

            // 顯示 new 文字標籤
            ApplyNewIndicator();

            if (_skillFrameGroup != null)
            {
                _skillFrameGroup.alpha = 1f;
                _skillFrameGroup.blocksRaycasts = true;
                _skillFrameGroup.interactable = true;
            }

            cb?.Invoke();
        }

        private void ApplyNewIndicator()
        {
            if (_newIndicator != null)
            {
                // The badge shows only when the stored info exists and is marked IsNew; otherwise
                // it is hidden, so calling this again also clears a stale badge.
                _newIndicator.SetActive(_gachaUserSpinAwardsSkillInfo != null && _gachaUserSpinAwardsSkillInfo.IsNew);
            }
        }

        /// <summary>
        /// 上方 Spine 動畫命名規則：skill_page_in_top_{token}
        /// </summary>
        private string GetTopAnimName()
        {
            string token = GetRarityToken();
            // An unknown rarity gives an empty name, which SafeSetAnimation ignores.
            return !string.IsNullOrEmpty(token) ? $"{AnimTopPrefix}{token}" : "";
        }

        private void PlayBottomSpine()
        {
            // The root and bottom groups become visible even when no bottom Spine or intro
            // animation exists.
            _canvasGroup.alpha = 1f;
            _bottomGroup.alpha = 1f;

            if (_spineBottom == null) return;

            string introAnimName = GetBottomIntroAnim();
            if (string.IsNullOrEmpty(introAnimName)) return;

            _spineBottom.enabled = true;
            _spineBottom.AnimationState.ClearTracks();
            _spineBottom.Initialize(true);
            TrackEntry entry = SafeSetAnimation(_spineBottom, 0, introAnimName, false);
            if (entry == null) return;

            // When the one-shot intro completes, the bottom Spine is reset and switched to the
            // looping variant with the same rarity and count suffix, e.g.
            // skill_page_in_bottom_sr_20 then skill_page_in_bottom_loop_sr_20.
            entry.Complete += (trackEntry) =>
            {
                _spineBottom.AnimationState.ClearTracks();
                _spineBottom.Initialize(true);
                SafeSetAnimation(_spineBottom, 0, GetBottomLoopAnim(), true);
            };
        }

        private void ShowFrame()
        {
            SwapSkillFrameAndBottom();
            // A zero-duration DOFade shows the frame at once, as a tween on _frameGroup;
            // ShowImmediate and ResetState kill tweens on that target.
            _frameGroup.DOFade(1f, 0f);
        }

        /// <summary>
        /// 交換技能框（_skillFrameGroup）與底層 Spine（_spineBottom）的階層順序（僅一次）。
        /// </summary>
        private void SwapSkillFrameAndBottom()
        {
            if (_layerSwapped) return;
            if (_skillFrameGroup == null || _spineBottom == null) return;

            Transform skillFrameTransform = _skillFrameGroup.transform;
            Transform bottomTransform = _spineBottom.transform;

            // Only siblings under the same parent can trade places; otherwise the flag stays unset
            // and nothing moves.
            if (skillFrameTransform.parent != bottomTransform.parent) return;

            int skillFrameIndex = skillFrameTransform.GetSiblingIndex();
            int bottomIndex = bottomTransform.GetSiblingIndex();
            // Setting one index and then the other exchanges the two positions even with siblings
            // between them. With the frame at 1 and the bottom at 3, the frame moves to 3, the
            // bottom shifts to 2, and the bottom is then moved to 1. Later siblings draw above
            // earlier ones in Unity UI, so this changes which element is on top.
            skillFrameTransform.SetSiblingIndex(bottomIndex);
            bottomTransform.SetSiblingIndex(skillFrameIndex);

            _layerSwapped = true;
        }

        private void RevertSkillFrameAndBottom()
        {
            // Revert runs the same exchange, which restores the original order because swapping
            // twice returns both to where they started.
            if (!_layerSwapped) return;
            if (_skillFrameGroup == null || _spineBottom == null) return;

            Transform skillFrameTransform = _skillFrameGroup.transform;
            Transform bottomTransform = _spineBottom.transform;

            if (skillFrameTransform.parent != bottomTransform.parent) return;

            int skillFrameIndex = skillFrameTransform.GetSiblingIndex();
            int bottomIndex = bottomTransform.GetSiblingIndex();
            skillFrameTransform.SetSiblingIndex(bottomIndex);
            bottomTransform.SetSiblingIndex(skillFrameIndex);

            _layerSwapped = false;
        }

        private string GetCountSuffix()
        {
            if (IsSSR)
            {
                // For SSR, counts up to 5 are used as they are and anything above maps to "6"; a
                // count of 7 selects skill_page_in_bottom_ssr_6.
                return _count > CountThresholdSSR ? CountSuffixSSRMax : _count.ToString();
            }

            // Non-SSR counts round up to the next step: 12 gives "15", 21 gives "25" and 40 gives
            // "30". Counts up to 10, including 0, are used as they are.
            if (_count <= CountThresholdNonSSR_10) return _count.ToString();
            if (_count <= CountThresholdNonSSR_15) return CountThresholdNonSSR_15.ToString();
            if (_count <= CountThresholdNonSSR_20) return CountThresholdNonSSR_20.ToString();
            if (_count <= CountThresholdNonSSR_25) return CountThresholdNonSSR_25.ToString();
            return CountSuffixNonSSRMax;
        }

        private string GetBottomIntroAnim()
        {
            string token = GetRarityToken();
            return !string.IsNullOrEmpty(token) ? $"{AnimBottomPrefix}{token}_{GetCountSuffix()}" : "";
        }

        private string GetBottomLoopAnim()
        {
            string token = GetRarityToken();
            return !string.IsNullOrEmpty(token) ? $"{AnimBottomLoopPrefix}{token}_{GetCountSuffix()}" : "";
        }

        private string GetRarityToken()
        {
            return _rarity switch
            {
                RarityR => TokenR,
                RaritySR => TokenSR,
                RaritySSR => TokenSSR,
                _ => ""
            };
        }

        /// <summary>
        /// 自身 transform 上溯 4 層（自身為第 0 層），若發現 inactive 即強制 activate。
        /// 同時確保 AudioSource 的 GameObject 與 Component 為啟用狀態。
        /// </summary>
        private const int EnsureActiveMaxDepth = 4;

        private void EnsureActiveForPlay()
        {
            var cur = transform;
            // The loop also stops early when it reaches the scene root before the depth limit.
            for (int level = 0; cur != null && level < EnsureActiveMaxDepth; cur = cur.parent, level++)
            {
                if (!cur.gameObject.activeSelf)
                {
                    Debug.LogWarning($"[GachaResult3Slot] PlayIn 前發現祖先 inactive（level={level}, name={cur.name}），強制 activate");
                    cur.gameObject.SetActive(true);
                }
            }

            if (_audioSource != null)
            {
                if (!_audioSource.gameObject.activeSelf)
                {
                    Debug.LogWarning($"[GachaResult3Slot] PlayIn 前 AudioSource GO inactive（name={_audioSource.gameObject.name}），強制 activate");
                    _audioSource.gameObject.SetActive(true);
                }
                if (!_audioSource.enabled)
                {
                    Debug.LogWarning("[GachaResult3Slot] PlayIn 前 AudioSource.enabled = false，強制開啟");
                    _audioSource.enabled = true;
                }
            }
        }

        private void CancelPlayToken()
        {
            if (_playCts == null) return;
            // Cancel comes before Dispose so the awaiting PlayTopSpine sees cancellation; nulling
            // the field makes a second call a no-op.
            _playCts.Cancel();
            _playCts.Dispose();
            _playCts = null;
        }

        private void OnDestroy()
        {
            // Cancelling on destroy ends a pending PlayTopSpine before it would touch destroyed
            // components.
            CancelPlayToken();
        }

        private CanvasGroup GetOrAddCanvasGroup()
        {
            // Reuses a CanvasGroup already on the GameObject and adds one only when none exists.
            var cg = GetComponent<CanvasGroup>();
            if (cg == null) cg = gameObject.AddComponent<CanvasGroup>();
            return cg;
        }
    }
}
