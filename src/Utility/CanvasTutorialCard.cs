/*
 * Shows a paged rule-book card on a Canvas. Show looks up the card data by id, fills the header,
 * renders page 0 and starts analytics; the prev, next, main and close buttons then change
 * _pageIndex or end the card through Finish. Applying a page sets the head and body text and the
 * footer pager state, refits the frame to the content, and loads the page's VideoClip through
 * Addressables into a VideoPlayer that renders to a RenderTexture shown by a RawImage. A
 * cancellation token and an icon version counter drop late results from an earlier page or card.
 * Page views, dwell time and the main-button click are logged only in Tutorial mode, and only for
 * ids that map to an analytics card id.
 */
using System;
using System.Threading;
using Utility.Event;
using Utility.Other;
using Utility.UI;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.U2D;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Utility
{
    /// <summary>
    /// 教學卡 + 功能圖鑑共用的規則書卡片（Canvas）。
    /// </summary>
    public class CanvasTutorialCard : BaseUIController, IEventListener<LobbyEvent>
    {
        /// <summary>
        /// Searched first for the header icon by IconKey; when unassigned, or when the key is not
        /// in it, ApplyIcon falls back to an asynchronous load.
        /// </summary>
        public SpriteAtlas SpriteAtlas;

        // ── UI 子物件名稱 ──
        private const string UI_FRAME = "TutorialCardFrame";
        /// <summary>
        /// Child names looked up once by RootTransformCache.Select in InitializeUI; a missing child
        /// leaves its field null, and the code using that field skips its work.
        /// </summary>
        private const string UI_BOTTOM_BAR = "TutorialCardBottomBar";
        private const string UI_IMG_ICON = "img_TutorialCardIcon";
        private const string UI_TXT_TITLE = "txt_TutorialCardTitle";
        private const string UI_BTN_CLOSE = "btn_TutorialCardClose";
        private const string UI_MEDIA_ROOT = "TutorialCardMediaRoot";
        private const string UI_RAW_MEDIA = "raw_TutorialCardMedia";
        private const string UI_CONTENT_ROOT = "TutorialCardContentRoot";
        private const string UI_TXT_HEAD = "txt_TutorialCardHead";
        private const string UI_TXT_BODY = "txt_TutorialCardBody";
        private const string UI_BTN_PREV = "btn_TutorialCardPrev";
        private const string UI_BTN_NEXT = "btn_TutorialCardNext";
        private const string UI_TXT_PAGE = "txt_TutorialCardPage";
        private const string UI_BTN_MAIN = "btn_TutorialCardMain";
        private const string UI_TXT_MAIN = "txt_TutorialCardMain";

        // 畫框底高度 = 內容 + 內容到底區間距 + 底條高度（含底距）。
        private const float CONTENT_TO_FOOTER_GAP = 40f;
        /// <summary>
        /// Added below the lowest active bottom-bar child, so a bar whose children reach 80 becomes
        /// 130 tall.
        /// </summary>
        private const float FOOTER_BOTTOM_PADDING = 50f;
        /// <summary>
        /// Alpha of the previous button on the first page, where the button stays visible but
        /// ignores raycasts.
        /// </summary>
        private const float PAGER_DISABLED_ALPHA = 0.35f;

        // 媒體區置中：等比縮放至 MediaRoot 框內。
        private static readonly Vector2 MEDIA_ANCHOR_CENTER = new Vector2(0.5f, 0.5f);

        // 框底高自適應所需引用
        private RectTransform _frame;
        private RectTransform _bottomBar;

        // Header
        private Image _imgPrev;
        private GameObject _imgIconObj;
        private Image _imgIcon;
        private int _iconVersion; // 非同步載圖版本，防止快速翻頁後舊圖覆蓋新卡
        private Text _txtTitle;
        private GameObject _btnCloseObj;

        // Media
        private GameObject _mediaRoot;
        private RawImage _rawMedia;

        // Content + Footer
        private RectTransform _contentRoot;
        private Text _txtHead;
        private Text _txtBody;
        private GameObject _btnPrevObj;
        private GameObject _btnNextObj;
        private Text _txtPage;
        private GameObject _btnMainObj;
        private Text _txtMain;

        // 影片播放
        private VideoPlayer _videoPlayer;
        private RenderTexture _renderTexture;
        /// <summary>
        /// Addressable keys whose VideoClip loaded successfully; the set holds one entry per key,
        /// and StopAndReleaseMedia releases each one and empties it.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _loadedMediaKeys = new();
        private CancellationTokenSource _mediaCts; // 換卡 / Finish 時一律取消

        private TutorialCardInfo _info;
        private TutorialCardMode _mode;
        private Action _onFinish;
        /// <summary>
        /// Zero-based index into _info.Pages; Show and the pager handlers keep it within
        /// 0..Pages.Length-1.
        /// </summary>
        private int _pageIndex;

        // ── 埋點：僅 Tutorial 模式送出 ──
        private string _analyticsCardId; // 非空 → 本卡為 Tutorial 模式，才發送 page_view / cta_click
        private float _pageEnterTime;    // 目前頁進入時間戳（realtimeSinceStartup 秒，避開 timeScale 影響）

        /// <param name="tutorialId">教學卡 ID</param>
        /// <param name="onFinish">關閉或按底部按鈕後回呼</param>
        public void Show(int tutorialId, TutorialCardMode mode, Action onFinish = null)
        {
            // An unknown id or an empty page list logs an error and calls onFinish at once, so a
            // waiting caller still continues; the canvas is not shown, and any card already open
            // is left as it was.
            var info = TutorialCardData.Find(tutorialId);
            if (info == null || info.Pages == null || info.Pages.Length == 0)
            {
                Debug.LogError($"[TutorialCard] 找不到教學卡資料或頁面為空：{tutorialId}");
                onFinish?.Invoke();
                return;
            }

            // A callback from a card already showing is replaced here without being invoked.
            _info = info;
            _mode = mode;
            _onFinish = onFinish;
            _pageIndex = 0;

            // The header goes first because ApplyIcon reads _mode and _info, set above; page 0 is
            // laid out before ShowCanvas. While the content is inactive, RebuildContentLayout
            // skips the forced rebuild but still fits the frame.
            ApplyHeader();
            ApplyPage();
            ShowCanvas();
            // _pageEnterTime is set inside StartCardAnalytics and is the dwell-time origin for
            // page 1.
            StartCardAnalytics(tutorialId);
        }

        public override void HideCanvas()
        {
            // Releasing media here covers every way the card closes, including Finish and the
            // lobby game-enter event.
            StopAndReleaseMedia();
            base.HideCanvas();
        }

        // 進入遊戲時，Handbook 模式的卡片自動收起（不回呼）。
        public void OnEventTrigger(LobbyEvent events)
        {
            // _onFinish is cleared before hiding, so a Handbook card closed by entering the game
            // never runs its callback and is not marked read; Tutorial cards stay open.
            if (events.Type == LobbyEventType.GameEnter && _mode == TutorialCardMode.Handbook)
            {
                _onFinish = null;
                HideCanvas();
            }
        }

        // ────────────────────────────────────────────────
        // BaseUIController
        // ────────────────────────────────────────────────
protected override void InitializeUI()
        {
            // Each field below is null when its child is absent or lacks the requested component.
            base.InitializeUI();

            _imgIconObj = RootTransformCache.Select(transform, UI_IMG_ICON);
            _imgIcon = _imgIconObj != null ? _imgIconObj.GetComponent<Image>() : null;
            _txtTitle = RootTransformCache.Select(transform, UI_TXT_TITLE)?.GetComponent<Text>();
            _btnCloseObj = RootTransformCache.Select(transform, UI_BTN_CLOSE);

            _mediaRoot = RootTransformCache.Select(transform, UI_MEDIA_ROOT);
            _rawMedia = RootTransformCache.Select(transform, UI_RAW_MEDIA)?.GetComponent<RawImage>();

            _contentRoot = RootTransformCache.Select(transform, UI_CONTENT_ROOT)?.GetComponent<RectTransform>();
            _txtHead = RootTransformCache.Select(transform, UI_TXT_HEAD)?.GetComponent<Text>();
            _txtBody = RootTransformCache.Select(transform, UI_TXT_BODY)?.GetComponent<Text>();

            _frame = RootTransformCache.Select(transform, UI_FRAME)?.GetComponent<RectTransform>();
            _bottomBar = RootTransformCache.Select(transform, UI_BOTTOM_BAR)?.GetComponent<RectTransform>();
            _btnPrevObj = RootTransformCache.Select(transform, UI_BTN_PREV);
            _imgPrev = _btnPrevObj != null ? _btnPrevObj.GetComponent<Image>() : null;
            _btnNextObj = RootTransformCache.Select(transform, UI_BTN_NEXT);
            _txtPage = RootTransformCache.Select(transform, UI_TXT_PAGE)?.GetComponent<Text>();
            _btnMainObj = RootTransformCache.Select(transform, UI_BTN_MAIN);
            _txtMain = RootTransformCache.Select(transform, UI_TXT_MAIN)?.GetComponent<Text>();

            // Runs after _rawMedia is resolved, because the player is only set up when there is a
            // RawImage to show it.
            InitializeVideoPlayer();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>以 ClickEventWithSound 綁定各按鈕點擊。</summary>
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // BindClick skips buttons that were not found.
            BindClick(_btnCloseObj, OnClickClose);
            BindClick(_btnPrevObj, OnClickPrev);
            BindClick(_btnNextObj, OnClickNext);
            BindClick(_btnMainObj, OnClickMain);
        }

        protected override void OnDestroy()
        {
            // Both release steps run here directly instead of through HideCanvas, and the media is
            // stopped before its RenderTexture is destroyed.
            StopAndReleaseMedia();
            ReleaseRenderTexture();
            base.OnDestroy();
        }

#region click 事件(ClickEventWithSound + OnClickCall)
        private static void BindClick(GameObject target, Action onClick)
        {
            if (target == null)
                return;

            // An existing ClickEventWithSound is reused, otherwise one is added. Assigning
            // OnClickCall replaces any earlier handler rather than adding another one.
            var clickEvent = target.GetComponent<ClickEventWithSound>();
            if (clickEvent == null)
                clickEvent = target.AddComponent<ClickEventWithSound>();

            if (clickEvent == null)
                return;
            
            clickEvent.OnClickCall = onClick;
        }
#endregion click 事件(ClickEventWithSound + OnClickCall)
#region 影片

        private void InitializeVideoPlayer()
        {
            if (_rawMedia == null)
                return;

            // The settings below give a looping, silent player that renders to a texture and
            // starts only from LoadAndPlayAsync. Without a player, PlayMedia hides the media area
            // and pages show text only.
            _videoPlayer = GetComponent<VideoPlayer>();
            if (_videoPlayer == null)
                _videoPlayer = gameObject.AddComponent<VideoPlayer>();

            if (_videoPlayer == null)
            {
                Debug.LogError("[TutorialCard] 取不到 VideoPlayer，示範影片停用，只顯示文字");
                return;
            }

            _videoPlayer.playOnAwake = false;
            _videoPlayer.isLooping = true;
            _videoPlayer.waitForFirstFrame = true;
            _videoPlayer.source = VideoSource.VideoClip;
            _videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            _videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
        }

        private void ApplyHeader()
        {
            if (_txtTitle != null)
                _txtTitle.text = TutorialCardData.GetText(_info.TitleMsgId, _info.FallbackTitle);

            ApplyIcon();

            if (_btnCloseObj != null)
                _btnCloseObj.SetActive(_mode == TutorialCardMode.Handbook);
        }

        private void ApplyIcon()
        {
            if (_imgIconObj == null) return;
            // Incrementing on every call, including the Handbook branch, invalidates any icon load
            // still pending from an earlier call.
            var version = ++_iconVersion;

            if (_mode == TutorialCardMode.Handbook)
            {
                // Handbook cards never show an icon; SetIcon(null) also hides the icon object.
                SetIcon(null);
                return;
            }

            var key = _info.IconKey;
            Sprite sprite = null;
            if (SpriteAtlas != null && !string.IsNullOrEmpty(key))
                sprite = SpriteAtlas.GetSprite(key);

            SetIcon(sprite);
            // Returns when the atlas had the sprite or there is no key, so only a non-empty key
            // missing from the atlas, or with no atlas assigned, reaches the async load.
            if (sprite != null || string.IsNullOrEmpty(key)) return;

            // Atlas 內找不到時以同一個 key 非同步載圖；卡已換頁／已被銷毀時丟棄結果。
            SkillTextureCacheData.Inst.LoadTagSprite(key, loaded =>
            {
                // this == null is also true after the component is destroyed, because Unity
                // overloads equality for destroyed objects; a version mismatch means a newer
                // ApplyIcon has run.
                if (this == null || version != _iconVersion) return;   // 換頁或已關閉
                SetIcon(loaded);
            });
        }

        private void SetIcon(Sprite sprite)
        {
            if (_imgIcon != null)
                _imgIcon.sprite = sprite;
            // The icon object is hidden whenever there is no sprite, so an empty Image is never
            // displayed.
            _imgIconObj.SetActive(sprite != null);
        }

        // ────────────────────────────────────────────────
        // 頁面套用
        // ────────────────────────────────────────────────
        private void ApplyPage()
        {
            // Relies on _pageIndex being in range: Show requires at least one page, and the pager
            // handlers bound the index.
            var page = _info.Pages[_pageIndex];

            if (_txtHead != null)
                _txtHead.text = TutorialCardData.GetText(page.HeadMsgId, page.FallbackHead);
            if (_txtBody != null)
                _txtBody.text = TutorialCardData.GetText(page.BodyMsgId, page.FallbackBody);

            // The footer goes before layout because FitFrameToContent measures only active
            // bottom-bar children, and ApplyFooter toggles them.
            ApplyFooter();
            RebuildContentLayout();
            // Media starts last. While a clip loads, the media root keeps its previous visibility
            // until LoadAndPlayAsync, or the empty-key path, sets it.
            PlayMedia(TutorialCardData.ResolveMediaKey(page.MediaKey));
        }

        private void ApplyFooter()
        {
            var pageCount = _info.Pages.Length;
            // With one page, index 0 is both first and last, so prev and next are hidden and a
            // Tutorial card shows Main at once.
            var isLast = _pageIndex >= pageCount - 1;

            // For example, index 1 of 3 pages shows 2 / 3.
            if (_txtPage != null)
                _txtPage.text = $"{_pageIndex + 1} / {pageCount}";

            // 上一頁鈕在多頁時一律保留，到第一頁以 35% 透明度 + 關閉接收點擊呈現不可按；
            // 下一頁鈕在最後一頁隱藏，Tutorial 模式改顯示底部 Main 按鈕。
            if (_btnPrevObj != null) _btnPrevObj.SetActive(pageCount > 1);
            if (_imgPrev != null)
            {
                var hasPrev = _pageIndex > 0;
                var c = _imgPrev.color;
                c.a = hasPrev ? 1f : PAGER_DISABLED_ALPHA;
                _imgPrev.color = c;
                // Turning off raycastTarget on the button image stops clicks on the first page;
                // OnClickPrev also returns early at index 0.
                _imgPrev.raycastTarget = hasPrev;
            }
            if (_btnNextObj != null) _btnNextObj.SetActive(pageCount > 1 && !isLast);

            // Handbook cards never get a Main button, so their last page offers only the close
            // button.
            var showMain = _mode == TutorialCardMode.Tutorial && isLast;
            if (_btnMainObj != null)
                _btnMainObj.SetActive(showMain);
            if (showMain && _txtMain != null)
                _txtMain.text = TutorialCardData.GetMainButtonText();
        }

        private void RebuildContentLayout()
        {
            // The forced rebuild makes content sizes current before they are measured. It is
            // skipped while the content is inactive, and the frame is then fitted with whatever
            // size the content has.
            if (_contentRoot != null && _contentRoot.gameObject.activeInHierarchy)
                LayoutRebuilder.ForceRebuildLayoutImmediate(_contentRoot);

            FitFrameToContent();
        }

        /// <summary>
        /// 規則書版面自適應。
        /// ① 底條高 = 啟用中子節點的最底緣 + 底距。
        /// ② 框底高 = 內容區底緣 + 內容到底條的間距 + 底條高。
        /// </summary>
        private void FitFrameToContent()
        {
            if (_frame == null || _bottomBar == null || _contentRoot == null) return;

            // A child's lower extent is -anchoredPosition.y plus its height, and the largest wins.
            // For example, children at y -10 (h 40) and y -30 (h 50) give max(50, 80) = 80, which
            // becomes 130 after padding.
            var barBottomExtent = 0f;
            for (var i = 0; i < _bottomBar.childCount; i++)
            {
                var child = _bottomBar.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf) continue;
                // 子框底緣以 anchoredPosition.y + 高度為準。
                barBottomExtent = Mathf.Max(barBottomExtent, -child.anchoredPosition.y + child.rect.height);
            }
            barBottomExtent += FOOTER_BOTTOM_PADDING;

            // Measured the same way: a content root at y -200 with height 300 ends at 500.
            var contentBottom = -_contentRoot.anchoredPosition.y + _contentRoot.rect.height;

            _bottomBar.sizeDelta = new Vector2(_bottomBar.sizeDelta.x, barBottomExtent);
            // Only heights change, and widths keep their sizeDelta.x. Continuing the example, 500
            // + 40 + 130 gives a frame height of 670.
            _frame.sizeDelta = new Vector2(_frame.sizeDelta.x, contentBottom + CONTENT_TO_FOOTER_GAP + barBottomExtent);
        }

        // ────────────────────────────────────────────────
        // 媒體（VideoPlayer → RenderTexture → RawImage）
        // ────────────────────────────────────────────────
        private void PlayMedia(string mediaKey)
        {
            // Cancelling first makes a load still running for the previous page drop its result
            // instead of showing the wrong clip.
            CancelMediaLoading();

            if (_videoPlayer != null && _videoPlayer.isPlaying)
                _videoPlayer.Stop();

            // 缺 mediaKey / 影片載入失敗 → 隱藏媒體框、頭 / 粗體上浮，不留黑框。
            if (string.IsNullOrEmpty(mediaKey) || _videoPlayer == null)
            {
                SetMediaVisible(false);
                return;
            }

            // Each page gets a fresh source, which CancelMediaLoading cancels and disposes on the
            // next page or when media is released.
            _mediaCts = new CancellationTokenSource();
            LoadAndPlayAsync(mediaKey, _mediaCts.Token).Forget();
        }

        private async UniTaskVoid LoadAndPlayAsync(string mediaKey, CancellationToken token)
        {
            // 載入成功的 key 一律記錄，於 StopAndReleaseMedia 釋放。
            var operationResult = await AddressablesManager.LoadAssetAsync<VideoClip>(mediaKey);

            // The key is recorded before the cancellation check, so a clip that finishes loading
            // after the page changed can still be released with the rest.
            if (operationResult.Succeeded && operationResult.Value != null)
                _loadedMediaKeys.Add(mediaKey);

            if (token.IsCancellationRequested)
                return;

            if (!operationResult.Succeeded || operationResult.Value == null)
            {
                Debug.LogWarning($"[TutorialCard] 示範影片尚未就緒，改為純文字顯示：{mediaKey}");
                SetMediaVisible(false);
                return;
            }

            var clip = operationResult.Value;
            // The RenderTexture is sized to the clip's pixel dimensions before the media root is
            // shown and the layout rebuilt.
            EnsureRenderTexture((int)clip.width, (int)clip.height);

            SetMediaVisible(true);

            _videoPlayer.clip = clip;
            // Muting runs after the clip is assigned because it disables tracks by the clip's
            // audioTrackCount.
            MuteAudioTracks(clip);
            _videoPlayer.Play();
        }

        // 播放時全程靜音：AudioOutputMode.None 不輸出音訊，並再把全部音軌關掉。
        private void MuteAudioTracks(VideoClip clip)
        {
            if (_videoPlayer == null)
                return;

            _videoPlayer.audioOutputMode = VideoAudioOutputMode.None;
            _videoPlayer.controlledAudioTrackCount = 0;

            if (clip == null)
                return;

            // The index is a ushort to match the parameter type of EnableAudioTrack.
            for (ushort i = 0; i < clip.audioTrackCount; i++)
                _videoPlayer.EnableAudioTrack(i, false);
        }

        private void EnsureRenderTexture(int width, int height)
        {
            if (_videoPlayer == null || _rawMedia == null || width <= 0 || height <= 0)
                return;

            // The existing texture is reused when the new clip has the same size; otherwise the
            // old one is released and a new one is made with no depth buffer.
            if (_renderTexture == null || _renderTexture.width != width || _renderTexture.height != height)
            {
                ReleaseRenderTexture();
                _renderTexture = new RenderTexture(width, height, 0);
                _renderTexture.name = "RT_TutorialCardMedia";
            }

            _videoPlayer.targetTexture = _renderTexture;
            _rawMedia.texture = _renderTexture;
            // The aspect fit runs on every call, whether the texture was reused or not.
            ApplyMediaAspect(width, height);
        }

        /// <summary>
        /// 依影片寬高比算出 RawImage 尺寸，等比縮放至 MediaRoot 框內並置中，不變形。
        /// </summary>
        private void ApplyMediaAspect(int width, int height)
        {
            var mediaRoot = _mediaRoot != null ? _mediaRoot.transform as RectTransform : null;
            if (mediaRoot == null || width <= 0 || height <= 0) return;

            float frameWidth = mediaRoot.rect.width;
            float frameHeight = mediaRoot.rect.height;
            if (frameWidth <= 0f || frameHeight <= 0f) return;

            // 取寬高縮放比中較小者 → 整段影像完整落在框內。
            float scale = Mathf.Min(frameWidth / width, frameHeight / height);

            var rect = _rawMedia.rectTransform;
            rect.anchorMin = MEDIA_ANCHOR_CENTER;
            rect.anchorMax = MEDIA_ANCHOR_CENTER;
            rect.pivot = MEDIA_ANCHOR_CENTER;
            // With centered anchors and pivot and a zero offset, sizeDelta becomes the RawImage's
            // actual size.
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(width * scale, height * scale);
        }

        // 清掉上一段影片的殘影
        private void ClearRenderTexture()
        {
            if (_renderTexture == null)
                return;

            // The previously active render target is restored afterwards so other rendering is not
            // redirected; the clear wipes both depth and colour to transparent.
            var previousActive = RenderTexture.active;
            RenderTexture.active = _renderTexture;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = previousActive;
        }

        private void ReleaseRenderTexture()
        {
            if (_renderTexture == null)
                return;

            // The texture is unbound from the player and the RawImage first, so neither holds a
            // destroyed texture.
            if (_videoPlayer != null)
                _videoPlayer.targetTexture = null;
            if (_rawMedia != null)
                _rawMedia.texture = null;

            // Release frees the GPU memory, and Destroy removes the texture object itself.
            _renderTexture.Release();
            Destroy(_renderTexture);
            _renderTexture = null;
        }

        private void SetMediaVisible(bool visible)
        {
            if (_mediaRoot != null)
                _mediaRoot.SetActive(visible);

            // Toggling the media root changes the content height, so the frame is refitted each
            // time.
            RebuildContentLayout();
        }

        private void CancelMediaLoading()
        {
            if (_mediaCts == null)
                return;

            _mediaCts.Cancel();
            _mediaCts.Dispose();
            _mediaCts = null;
        }

        private void StopAndReleaseMedia()
        {
            CancelMediaLoading();

            if (_videoPlayer != null)
            {
                // The time is reset and the clip cleared so the next clip starts from the
                // beginning. The cleared RenderTexture is kept for reuse.
                _videoPlayer.Stop();
                _videoPlayer.time = 0;
                _videoPlayer.clip = null;
            }

            ClearRenderTexture();

            // Every key loaded since the last release is released once, including clips of pages
            // already left.
            foreach (var key in _loadedMediaKeys)
                AddressablesManager.ReleaseAsset(key);
            _loadedMediaKeys.Clear();
        }

        // ────────────────────────────────────────────────
        // 事件
        // ────────────────────────────────────────────────
        private void OnClickPrev()
        {
            if (_pageIndex <= 0)
                return;

            // Logged before the index changes, so the event reports the page being left and its
            // dwell time; LogPageView also restarts the timer for the new page.
            LogPageView();
            _pageIndex--;
            ApplyPage();
        }

        private void OnClickNext()
        {
            // The _info check covers a click that arrives before any Show.
            if (_info == null || _pageIndex >= _info.Pages.Length - 1)
                return;

            // 記錄離開頁的停留時長
            LogPageView();
            _pageIndex++;
            ApplyPage();
        }

        private void OnClickClose()
        {
            Finish();
        }

        private void OnClickMain()
        {
            // Main appears only on the last Tutorial page, so this logs that page's view, then the
            // click, and Finish then completes the tracker.
            LogPageView();
            LogCtaClick();
            Finish();
        }

        private void Finish()
        {
            // CompleteCardAnalytics clears the card id, so a repeated Finish sends nothing more.
            CompleteCardAnalytics();

            if (_info != null)
                TutorialCardReadData.Inst.MarkRead(_info.TutorialId);

            // The callback is taken and cleared before hiding, so it runs once and only after the
            // media has been released.
            var onFinish = _onFinish;
            _onFinish = null;

            HideCanvas();              // 會一併 StopAndReleaseMedia
            onFinish?.Invoke();
        }

        // ────────────────────────────────────────────────
        // 埋點工具方法
        //   Handbook 模式一律不發送 → _analyticsCardId 為 null 時直接略過
        // ────────────────────────────────────────────────
        private static string ToAnalyticsCardId(int tutorialId)
        {
            // Only these three tutorial ids map to a card id; any other id gets null, and no
            // analytics are sent.
            if (tutorialId == 1001) return "card_A";
            if (tutorialId == 1002) return "card_B";
            if (tutorialId == 1003) return "card_C";
            return null;
        }

        private void StartCardAnalytics(int tutorialId)
        {
            _analyticsCardId = _mode == TutorialCardMode.Tutorial ? ToAnalyticsCardId(tutorialId) : null;
            // The timestamp is set in both modes so dwell values stay valid, although only
            // Tutorial cards with a card id log events.
            _pageEnterTime = Time.realtimeSinceStartup;

            if (_analyticsCardId == null)
                return;

            // Starts a step tracker under the card id; CompleteCardAnalytics closes it with the
            // same id.
            AnalyticsStepTracker.Start("tutorial_card", _analyticsCardId, false);
        }

        private void LogPageView()
        {
            var now = Time.realtimeSinceStartup;
            // Dwell time is clamped at zero and truncated to whole milliseconds, so 3.2567 seconds
            // becomes 3256. The timer resets even when nothing is logged.
            var dwellMs = (long)(Mathf.Max(0f, now - _pageEnterTime) * 1000f);
            _pageEnterTime = now;

            if (_analyticsCardId == null)
                return;

            LogCardEvent("tutorial_card_page_view",
                ("card_id", _analyticsCardId),
                ("page_no", _pageIndex + 1),
                ("dwell_ms", dwellMs));
        }

        private void LogCtaClick()
        {
            if (_analyticsCardId == null)
                return;

            LogCardEvent("tutorial_card_cta_click", ("card_id", _analyticsCardId));
        }

        private void CompleteCardAnalytics()
        {
            if (_analyticsCardId == null)
                return;

            var cardId = _analyticsCardId;
            AnalyticsStepTracker.Complete(cardId, new System.Collections.Generic.Dictionary<string, object>
            {
                {"card_id", _analyticsCardId}
            });
            // Cleared so a second Finish cannot complete the tracker twice.
            _analyticsCardId = null;
        }

        private static void LogCardEvent(string eventName, params (string key, object value)[] parameters)
        {
            try
            {
                // A missing service skips the event silently, and any exception from the lookup or
                // from Log becomes a warning, so a logging failure does not stop the card flow.
                if (GeneralServiceLocator.Inst.TryGetService(out AnalyticsService analytics))
                    analytics.Log(eventName, parameters);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[TutorialCard] 埋點 {eventName} 失敗：{ex.Message}");
            }
        }
    }
    #endregion
}
