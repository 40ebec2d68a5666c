/*
 * Provides the base lifecycle for UI panels. Initialize runs a fixed chain of overridable steps.
 * ShowCanvas and HideCanvas both go through TargetCanvasEnabled, which toggles the CanvasGroup and
 * pauses or resumes child Spine graphics, Animators and registered tweens. Backup collections
 * remember what hiding stopped, so showing restores only those. OnShow and OnHide fire only when
 * visibility actually changes. OnClose hides the panel, fires a lobby GoTo event back to
 * BeforeLobbyTarget, and then resets that target.
 */
using Utility;
using Utility.Other;
using Utility.Singleton;
using Utility.Extensions;
using Utility.Localization;
using Debugs = UnityEngine.Debugs;
using System;
using System.Collections.Generic;
using System.Threading;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using Spine.Unity;

[RequireComponent(typeof(CanvasGroup))]
public class BaseUIController : MonoBehaviour, IGameService, IInitializable
{
    #region Fields

    /// <summary>
    /// Subclasses share this cache with GetCachedGameObject, so direct Utilities.Select calls and
    /// the helpers fill and reuse the same string-keyed entries.
    /// </summary>
    protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
    /// <summary>
    /// Reused on every show and hide so GetComponentsInChildren does not allocate a new list each
    /// time.
    /// </summary>
    private readonly List<SkeletonGraphic> _spineScanBuffer = new List<SkeletonGraphic>();
    /// <summary>
    /// Holds the timeScale each Spine graphic had before it was paused; cleared after every resume.
    /// </summary>
    private readonly Dictionary<SkeletonGraphic, float> _spineTimeScaleBackup = new Dictionary<SkeletonGraphic, float>();

    /// <summary>
    /// Reused scan buffer for the Animator pause pass.
    /// </summary>
    private readonly List<Animator> _animatorScanBuffer = new List<Animator>();
    /// <summary>
    /// Holds only animators that were enabled and then disabled by a hide, so a show does not
    /// enable animators that were turned off elsewhere.
    /// </summary>
    private readonly HashSet<Animator> _animatorsPausedByHide = new HashSet<Animator>();

    /// <summary>
    /// Filled by RegisterManagedTween; killed or null entries are pruned during hide and show
    /// passes.
    /// </summary>
    private readonly List<Tween> _managedTweens = new List<Tween>();
    /// <summary>
    /// Holds the subset of tweens paused by a hide, so a show resumes only those and not tweens
    /// paused for other reasons.
    /// </summary>
    private readonly List<Tween> _tweensPausedByHide = new List<Tween>();

    /// <summary>
    /// Passed to LegacyTextAutoWrap.AttachAll after Initialize and on every show; kept for the
    /// lifetime of the object.
    /// </summary>
    private readonly HashSet<Text> _autoWrapScanned = new HashSet<Text>();

    #endregion

    #region Fields

    /// <summary>
    /// Loaded from CacheData on show when it is None; read by OnClose, which then sets it back to
    /// None.
    /// </summary>
    protected LobbyTarget BeforeLobbyTarget;

    protected CanvasGroup CanvasGroup;
    /// <summary>
    /// Changed only inside the CanvasGroup branch of TargetCanvasEnabled; RegisterManagedTween
    /// reads it to pause tweens registered while hidden.
    /// </summary>
    protected bool IsShow;
    /// <summary>
    /// When true, Initialize and OnDestroy write lime state logs.
    /// </summary>
    protected bool IsShowLog;

    /// <summary>自動為此 UI 載入的 GraphicRaycaster（無則為 null）。</summary>
    protected GraphicRaycaster RaycasterCache;
    /// <summary>
    /// Starts false, so a first HideCanvas raises no OnHide, while a first ShowCanvas raises
    /// OnShow.
    /// </summary>
    private bool _hookLastShow;

    #endregion

    #region Properties

    /// <summary>
    /// True only when this UI's own CanvasGroup is alpha 1 + interactable + raycast (ShowCanvas).
    /// Parent hierarchy does not count — UI returns false even if GameLauncher stays visible above.
    /// </summary>
    public bool IsCanvasShown => IsShow;

    #endregion

    #region Bootstrap

    /// <summary>
    /// UI 統一入口：生成後自動填充欄位、取得服務、註冊事件、讀資料。
    /// 子類請改寫 InitializeUI / InitializeUIClickEvent / GetService / RegisterEvent / InitializeData，
    /// 不要把舊的 OnEnable / Start 流程接回來（避免重複執行）。
    /// </summary>
    public virtual void Initialize(InitializeArgs args)
    {
        // If any step throws, the exception is logged with this object as context and the later
        // steps are skipped, so the panel stays partly initialized.
        try
        {
            if (IsShowLog)
                Debugs.StateLog(name, nameof(Initialize), Debugs.Color.Lime);

            // Must come before the subclass steps, since they and TargetCanvasEnabled use
            // CanvasGroup.
            CanvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            // May be null; TargetCanvasEnabled checks it before toggling.
            RaycasterCache = GetComponent<GraphicRaycaster>();

            // References are filled first so later steps can use them; events are registered
            // before InitializeData runs.
            InitializeUI();
            GetService();
            InitializeUIClickEvent();
            InitializeAddressableAssets();
            RegisterEvent();
            InitializeData();
            // Runs after all subclass steps, and runs again on every show.
            AttachTextAutoWrap();
        }
        catch (Exception e)
        {
            Debug.LogException(e, this);
        }
    }

    #endregion

    #region Abstract Method

    /// <summary>
    /// The null-conditional call skips the LobbyCreate notice when no instance exists; the return
    /// target is recorded after the panel becomes visible.
    /// </summary>
    public virtual void ShowCanvas()
    {
        TargetCanvasEnabled(CanvasGroup, true);
        Singleton<LobbyCreate>.Inst?.MarkAccessedByType(GetType());
        
        SetBeforeLobbyTarget();
    }

    /// <summary>
    /// Only toggles visibility; BeforeLobbyTarget is left as it is.
    /// </summary>
    public virtual void HideCanvas()
    {
        TargetCanvasEnabled(CanvasGroup, false);
    }

    public virtual void ResetData() { }

    /// <summary>
    /// 步驟 1 — references 欄位填充（轉換後 partial 多由此方法接手）。
    /// </summary>
    protected virtual void InitializeUI()
    {
        // 由子類實作：轉換工具自動生成的 references 欄位填充。
    }

    /// <summary>
    /// 步驟 2 — 取得 Service（Singleton 的 MonoSingleton/Singleton/GameService）。
    /// </summary>
    protected virtual void GetService()
    {
        // 由子類實作：只取服務，不要做 UI 設定（UI 屬於 InitializeUI）。
    }

    /// <summary>
    /// 步驟 3 — 綁定 UI 按鈕點擊事件（AddClickEvent / GetOrAddComponent<ClickEvent>）。
    /// </summary>
    protected virtual void InitializeUIClickEvent()
    {
        // 由子類實作：掛載 OnClick / AddClickEvent。
    }

    /// <summary>
    /// Step 4, between click binding and event registration.
    /// </summary>
    protected virtual void InitializeAddressableAssets()
    {
        // 由子類實作：預載入需要的資源。
    }

    /// <summary>
    /// Step 5; it runs before InitializeData.
    /// </summary>
    protected virtual void RegisterEvent()
    {
        // 由子類實作：訂閱 EventMGR。
    }

    /// <summary>
    /// Called from OnDestroy; it is the counterpart of RegisterEvent.
    /// </summary>
    protected virtual void UnregisterEvent()
    {
        // 由子類實作：取消訂閱 EventMGR。
    }

    /// <summary>
    /// 步驟 6 — 讀取/設定資料（依 View/Service 的存取方式自行選擇）。
    /// </summary>
    protected virtual void InitializeData()
    {
        // 由子類實作：例如 LobbyView.Inst.GetLocalData(...)。
    }

    #endregion

    #region Protected Method

    /// <summary>脫離 MonoBehaviour 時仍可安全取得 token（IL2CPP／日誌雜訊防護）。</summary>
    protected CancellationToken SafeGetDestroyToken()
    {
        // If the component is already gone, GetCancellationTokenOnDestroy throws
        // MissingReferenceException; returning an already-canceled token makes awaiting callers
        // stop at once.
        try
        {
            return this.GetCancellationTokenOnDestroy();
        }
        catch (MissingReferenceException)
        {
            return new CancellationToken(canceled: true);
        }
    }

    protected virtual void OnDestroy()
    {
        if (IsShowLog)
            Debugs.StateLog(name, nameof(OnDestroy), Debugs.Color.Lime);

        UnregisterEvent();

        // Kills only tweens targeting this transform; tweens in the managed lists are dropped from
        // tracking but not killed.
        transform.DOKill();
        _managedTweens.Clear();
        _tweensPausedByHide.Clear();
    }

    protected virtual void TargetCanvasEnabled(CanvasGroup group, bool isShow)
    {
        if (!group.IsNull())
        {
            // Canvas 淡變與 IsShow 自行同步，不依賴 local activeInHierarchy（局部 layout 常保持啟用）
            group.alpha = isShow ? 1 : 0;

            // Interaction and raycast blocking follow visibility, so a panel at alpha 0 cannot
            // take clicks.
            group.interactable = isShow;
            group.blocksRaycasts = isShow;

            IsShow = isShow;
        }

        // The raycaster is toggled too, when one was found in Initialize.
        if (RaycasterCache != null)
            RaycasterCache.enabled = isShow;

        if (isShow)
            AttachTextAutoWrap();

        // All three pause passes run on every call, even when visibility has not changed; each
        // helper avoids double backups itself.
        SetChildSpinePaused(!isShow);
        SetChildAnimatorsPaused(!isShow);
        SetManagedTweensPaused(!isShow);

        // The hooks fire only on a real transition, so repeated ShowCanvas calls raise OnShow
        // once.
        if (isShow != _hookLastShow)
        {
            _hookLastShow = isShow;
            if (isShow)
                OnShow();
            else
                OnHide();
        }
    }

    protected virtual void OnHide() { }

    protected virtual void OnShow() { }

    /// <summary>
    /// 供下層受管 Tween 註冊（InAd、Home placeholder 等）。隱藏時暫停；只杀 this.transform 的 Tween 將自動跳過。
    /// </summary>
    public void RegisterManagedTween(Tween tween)
    {
        // Null or killed tweens are ignored.
        if (tween == null || !tween.IsActive())
            return;

        if (!_managedTweens.Contains(tween))
            _managedTweens.Add(tween);

        // A tween registered while hidden is paused and marked at once, so the next show resumes
        // it; an already paused tween is not marked and stays paused.
        if (!IsShow && tween.IsPlaying())
        {
            tween.Pause();
            if (!_tweensPausedByHide.Contains(tween))
                _tweensPausedByHide.Add(tween);
        }
    }

    private void SetManagedTweensPaused(bool paused)
    {
        if (paused)
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _managedTweens.Count - 1; i >= 0; i--)
            {
                var tween = _managedTweens[i];
                if (tween == null || !tween.IsActive())
                {
                    _managedTweens.RemoveAt(i);
                    continue;
                }

                // Only tweens that are currently playing are paused and recorded.
                if (tween.IsPlaying())
                {
                    tween.Pause();
                    if (!_tweensPausedByHide.Contains(tween))
                        _tweensPausedByHide.Add(tween);
                }
            }

            return;
        }

        // Resumes only tweens the hide paused and that are still active, then clears that list and
        // prunes dead tweens from the managed list.
        for (int i = _tweensPausedByHide.Count - 1; i >= 0; i--)
        {
            var tween = _tweensPausedByHide[i];
            if (tween != null && tween.IsActive())
                tween.Play();
        }

        _tweensPausedByHide.Clear();
        _managedTweens.RemoveAll(t => t == null || !t.IsActive());
    }

    private void SetChildSpinePaused(bool paused)
    {
        // The true argument includes inactive children.
        GetComponentsInChildren(true, _spineScanBuffer);
        for (int i = 0; i < _spineScanBuffer.Count; i++)
        {
            var g = _spineScanBuffer[i];
            if (g == null)
                continue;

            if (paused)
            {
                // Keeps the first backup. Example: timeScale 1.5, hidden twice; the first hide
                // stores 1.5, the second finds it stored and skips, so the show restores 1.5, not
                // 0.
                if (!_spineTimeScaleBackup.ContainsKey(g))
                    _spineTimeScaleBackup[g] = g.timeScale;
                g.timeScale = 0f;
                g.freeze = true;
            }
            else
            {
                g.freeze = false;
                // A graphic with no backup, such as one added while hidden, resumes at 1.
                g.timeScale = _spineTimeScaleBackup.TryGetValue(g, out var ts) ? ts : 1f;
            }
        }

        if (!paused)
            _spineTimeScaleBackup.Clear();
    }

    private void SetChildAnimatorsPaused(bool paused)
    {
        if (paused)
        {
            // Scans children only when pausing; resuming walks the recorded set.
            GetComponentsInChildren(true, _animatorScanBuffer);
            for (int i = 0; i < _animatorScanBuffer.Count; i++)
            {
                var anim = _animatorScanBuffer[i];
                // Skips animators that are already disabled, so they are not re-enabled later.
                if (anim == null || !anim.enabled)
                    continue;

                anim.enabled = false;
                _animatorsPausedByHide.Add(anim);
            }

            return;
        }

        foreach (var anim in _animatorsPausedByHide)
        {
            if (anim != null)
                anim.enabled = true;
        }

        _animatorsPausedByHide.Clear();
    }

    protected void OnClose()
    {
        HideCanvas();

        LobbyEvent.Trigger(
            LobbyEventType.GoTo,
            lobbyTarget: BeforeLobbyTarget,
            storeTarget: StoreTarget.None);

        // Sets the position back to Lobby after the GoTo event is triggered.
        Singleton<CacheData>.Inst.SetNowPosition(NowPosition.Lobby);
        // Reset so the next ShowCanvas reloads the target from CacheData.
        BeforeLobbyTarget = LobbyTarget.None;
    }

    /// <summary>
    /// 依根物件的相對路徑取得並快取 GameObject（O(1)），Reset/Start 不必再做深度 Find。
    /// 係優化 Select 每次都重新 Find() 的 O(n) 問題，適合頻繁 UI 更新時使用。
    /// </summary>
    protected GameObject GetCachedGameObject(string path)
    {
        return Utilities.Select(RootTransformCache, transform, path);
    }

    /// <summary>
    /// 依路徑取得快取物件上的指定元件（省去重複的 GetComponent）。
    /// 元件找不到時回傳 default。
    /// </summary>
    protected T GetCachedComponent<T>(string path) where T : Component
    {
        var go = GetCachedGameObject(path);
        // Returns null when the path has no object or the object lacks T.
        return go == null ? default : go.GetComponent<T>();
    }

    /// <summary>
    /// 依 Localization key 套用 Sprite 到指定 UI Image，資產尚未就緒時自動跳過。
    /// BaseUIController 統一處理「資產未 ready 時不套用」的判斷，
    /// 各 UI 不需自行寫 KeyMissing 檢查。
    /// 使用時機：UI 開啟後，設定初始 Sprite 時。
    /// </summary>
    protected void ApplyLocalizedSprite(string nodePath, string assetKey)
    {
        // If the asset table is not ready, nothing is requested and no callback will follow.
        if (!LocalizationMGR.Inst.IsAssetTableReady)
            return;

        var imageObj = GetCachedGameObject(nodePath);
        if (imageObj == null)
            return;
                    
        // Adds an Image when the node has none. ApplyLocalizedSpriteNativeSize instead requires an
        // Image to exist.
        var image = imageObj.GetOrAddComponent<Image>();

        LocalizationMGR.Inst.GetLocalizedAssetAsync<Sprite>(assetKey, sprite =>
        {
            // The callback may run after the panel is destroyed; Unity's null check on image
            // covers that.
            if (image == null || sprite == null)
                return;
 
            image.sprite = sprite;
        });
    }

    /// <summary>
    /// 依 Localization key 套用 Sprite 到指定 UI Image 並以原生尺寸顯示（SetNativeSize）。
    /// BeginningUI 等有原生尺寸需求的 UI 專用。
    /// </summary>
    protected void ApplyLocalizedSpriteNativeSize(string nodePath, string assetKey)
    {
        if (!LocalizationMGR.Inst.IsAssetTableReady)
            return;

        // Gives up when no Image is already on the node.
        var image = GetCachedComponent<Image>(nodePath);
        if (image == null)
            return;

        LocalizationMGR.Inst.GetLocalizedAssetAsync<Sprite>(assetKey, sprite =>
        {
            if (image == null || sprite == null)
                return;

            image.sprite = sprite;
            // Resizes after the sprite is assigned, so the size comes from the new sprite.
            image.SetNativeSize();
        });
    }

    /// <summary>
    /// 依 Localization key 非同步載入 Sprite，完成後回呼。
    /// 不操作任何 UI，純粹提供 Sprite 資料給呼叫方。
    /// </summary>
    protected void LoadLocalizedSprite(string assetKey, Action<Sprite> onLoaded)
    {
        // If the table is not ready, onLoaded is never called.
        if (!LocalizationMGR.Inst.IsAssetTableReady)
            return;

        LocalizationMGR.Inst.GetLocalizedAssetAsync<Sprite>(assetKey, sprite =>
        {
            // A null sprite also skips onLoaded.
            if (sprite == null)
                return;

            onLoaded?.Invoke(sprite);
        });
    }

    private void AttachTextAutoWrap()
    {
        LegacyTextAutoWrap.AttachAll(transform, _autoWrapScanned);
    }

    /// <summary>
    /// 關閉時回到 BeforeLobbyTarget（一般名/Shop 底層指向），確保遞迴層級上限為 1。
    /// </summary>
    private void SetBeforeLobbyTarget()
    {
        // Filled only while None, so a target kept from an earlier show lasts until OnClose resets
        // it.
        if (BeforeLobbyTarget == LobbyTarget.None)
        {
            // 取 CacheData 中紀錄的 BeforeLobbyTarget
            BeforeLobbyTarget = Singleton<CacheData>.Inst.BeforeLobbyTarget;
        }
    }

    #endregion

}
