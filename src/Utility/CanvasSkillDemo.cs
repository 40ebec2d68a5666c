/*
 * Runs a skill preview panel: a show event fills in the title, tooltip, icon and rarity frame for
 * one character's skill, then builds a demo on six slot nodes (three layers × two targets) and
 * replays it. SetData finds the skill's SHOOT_FX and maps it to a component type by name.
 * PreloadAndStart then loads the spine assets, attaches skill, action and (for shield skills) cast
 * components, and starts LoopPlay. LoopPlay alternates 1p and 2p, polling the tracked components
 * until they finish. Two cancellation sources keep the stages apart: _setupCts guards the async
 * preload and _loopCts guards the replay loop. HideCanvas cancels both before it clears the
 * components.
 */
using UnityEngine;
using UnityEngine.UI;
using Spine;
using AnimationState = Spine.AnimationState;
using Spine.Unity;
using System;
using System.Threading;
using System.Collections.Generic;
using Utility.Extensions;
using Utility.Event;
using System.Reflection;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Cysharp.Threading.Tasks;

namespace Utility
{
/// <summary>
/// Shows and hides on three event types; HideCanvas is the single teardown path for all of them and
/// for background taps.
/// </summary>
public class CanvasSkillDemo : BaseUIController,
    IEventListener<SkillDemoEvent>,
    IEventListener<BaseService.BaseServiceEvent>
    , Utility.Event.IEventListener<LobbyEvent>
{
    /// <summary>
    /// Frame sprites chosen by RARITY in ApplyRarityFrame; if a rarity has no sprite, the frame
    /// image is disabled.
    /// </summary>
    public Sprite frameR;
    public Sprite frameSR;
    public Sprite frameSSR;

    // rarity별 아이콘 가로 px. 세로는 스프라이트 aspect에서 도출한다.
    private const float IconWidthR = 395f;
    private const float IconWidthSR = 368f;
    private const float IconWidthSSR = 290f;
    private const string BTN_CLOSE = "btn_CloseView";
    private const string NODE_TXT_TITLE = "txt_Title";
    private const string NODE_IMG_HINT_BOX_BG = "img_hintBox_BG";
    private const string NODE_IMG_SKILL_ICON = "img_skill_icon";
    private const string NODE_TXT_TIP = "txt_Tip";
    private const string NODE_SCROLL_TIP = "scroll_Tip";
    private const string DEMO_SKILL_NODE = "DemoCustomization_skill";
    private const string DEMO_CAST_NODE = "DemoCustomization_casting";
    private const string DEMO_ACTION_NODE = "DemoCustomization_action";

    private const string SKILL_SLOT_PREFIX = "skill";
    private const string CAST_SLOT_PREFIX = "cast";
    private const string ACTION_SLOT_PREFIX = "action";

    private const string SKILL_CLASS_PREFIX = "Utility.SkillDemo_";
    /// <summary>
    /// Used when the skill row is missing or has neither a positive CHANNELING_FLIGHT nor a
    /// positive FLIGHT_DURATION.
    /// </summary>
    private const int DefaultShieldDurationMs = 3000;

    /// <summary>
    /// Title, tooltip, icon and frame are read at this fixed level, while PreloadAndStart reads the
    /// skill row by ID only.
    /// </summary>
    private const int DemoSkillLevel = 10;
    /// <summary>
    /// WaitWhile polls every 100 ms, waits at least 500 ms and gives up after 10000 ms, so one wait
    /// is at most 100 polls.
    /// </summary>
    private const int PollIntervalMs = 100;
    private const int MinTargetWaitMs = 500;
    private const int MaxWaitTimeMs = 10000;

    /// <summary>
    /// Index i of this table also indexes _demoSkillNodes, _demoCastNodes and _demoActionNodes, so
    /// all four arrays must keep the same order and length.
    /// </summary>
    private static readonly (string, string)[] LayerTargets =
    {
        ("top", "1p"), ("middle", "1p"), ("bottom", "1p"),
        ("top", "2p"), ("middle", "2p"), ("bottom", "2p")
    };

    /// <summary>
    /// LoopPlay cycles through these targets in order: 1p, 2p, 1p, …
    /// </summary>
    private static readonly string[] LoopTargets = { "1p", "2p" };

    private int _characterID;
    private int _skillID;
    private bool _useShield;
    private int _shieldDurationMs;
    /// <summary>
    /// _loopCts controls the replay loop and _setupCts controls the async preload; each is replaced
    /// on restart and set to null after cancel.
    /// </summary>
    private CancellationTokenSource _loopCts;
    private CancellationTokenSource _setupCts;

    /// <summary>
    /// Components attached in SpawnAndInitialize; the layer/target tuples let PlayOneTarget,
    /// StopCasts and the Has* checks filter by target.
    /// </summary>
    private readonly List<SkillDemoSkillBase> _activeSkills = new List<SkillDemoSkillBase>();
    private readonly List<(string layer, string target, SkillDemoAction action)> _activeActions
        = new List<(string, string, SkillDemoAction)>();
    private readonly List<(string layer, string target, SkillDemoCast cast)> _activeCasts
        = new List<(string, string, SkillDemoCast)>();

    private GameObject[] _demoSkillNodes;
    private GameObject[] _demoCastNodes;
    private GameObject[] _demoActionNodes;

    private GameObject _btnClose;
    private Text _txtTitle;
    private Image _imgHintBoxBG;
    private Image _imgSkillIcon;
    private Vector2 _iconDefaultSize;
    private Text _txtTip;
    private ScrollRect _scrollTip;

    // 배경 탭 자동 닫기
    private BackgroundCloseActor _backgroundCloseActor;

    // 제목은 길이와 무관하게 들어가도록 폰트와 위치를 자동 맞춘다.
    // 좌우는 프레임 가장자리, 아이콘 쪽은 아이콘 옆으로 제한하고,
    // 최소 폰트로도 다 안 들어가면 말줄임한다
    private const float TitleSidePadding = 30f;

    // 아이콘 가장자리와 제목 사이 간격
    private const float TitleIconGap = 20f;
    /// <summary>
    /// Floor for shrinking the title font: CJK 68 × 0.85 = 57.8 rounds to 58, English 55 × 0.85 =
    /// 46.75 rounds to 47.
    /// </summary>
    private const float TitleMinFontScale = 0.85f;
    private const string TitleEllipsis = "…";

    // 로케일별 제목/툴팁 폰트 크기
    private const int TitleFontSizeCjk = 68;
    private const int TitleFontSizeEn = 55;
    private const int TipFontSizeCjk = 36;
    private const int TipFontSizeEn = 33;

    // 아이콘 월드 좌표 코너 버퍼
    private readonly Vector3[] _titleIconCorners = new Vector3[4];

    // 제목의 원래 x 위치. 처음 한 번 기록해 두고 기준으로 쓴다
    private float _titleOriginX = float.NaN;
    /// <summary>
    /// The background-close actor is opened before the canvas is shown, and SetData runs after
    /// ShowCanvas.
    /// </summary>
    public void OnEventTrigger(SkillDemoEvent events)
    {
        switch (events.Type)
        {
            case SkillDemoEventType.ShowCanvas:
                // 배경 탭 자동 닫기 활성화
                _backgroundCloseActor.OpenBackgroundClose();
                ShowCanvas();
                SetData(events.CharacterID, events.SkillID);
                break;
            case SkillDemoEventType.HideCanvas:
                HideCanvas();
                break;
        }
    }

    public void OnEventTrigger(LobbyEvent events)
    {
        switch (events.Type)
        {
            case LobbyEventType.Close:
                HideCanvas();
                break;
        }
    }

    public void OnEventTrigger(BaseService.BaseServiceEvent events)
    {
        if (events.Type == BaseService.BaseServiceEventType.TriggerLogOut)
            HideCanvas();
    }

    /// <summary>
    /// The setup is cancelled first so that a preload finishing late cannot attach components to
    /// nodes that are about to be cleared.
    /// </summary>
    public override void HideCanvas()
    {
        StopSetup();
        StopLoop();
        ClearActiveComponents();
        base.HideCanvas();
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();

        _btnClose = Utilities.Select(RootTransformCache, transform, BTN_CLOSE);
        _txtTitle = SelectText(NODE_TXT_TITLE);
        _imgHintBoxBG = SelectImage(NODE_IMG_HINT_BOX_BG);
        _imgSkillIcon = SelectImage(NODE_IMG_SKILL_ICON);
        // prefab sizeDelta는 RARITY 없음의 fallback 크기로 두고, 런타임에 rarity별로 재지정
        if (_imgSkillIcon != null)
            _iconDefaultSize = _imgSkillIcon.rectTransform.sizeDelta;
        _txtTip = SelectText(NODE_TXT_TIP);
        // 툴팁이 길 때 잘림 방지: 텍스트가 다 보일 때까지 스크롤하는 scroll_Tip 뷰포트
        _scrollTip = Utilities.Select(RootTransformCache, transform, NODE_SCROLL_TIP).GetComponent<ScrollRect>();
        // 배경 탭 닫기용 액터 초기화
        _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler")
            .GetOrAddComponent<BackgroundCloseActor>();
        _backgroundCloseActor.InitializeUI();

        int demoLength = LayerTargets.Length;
        _demoSkillNodes = new GameObject[demoLength];
        _demoCastNodes = new GameObject[demoLength];
        _demoActionNodes = new GameObject[demoLength];

        // Slot names are built from the table, e.g. ("top","1p") → "skill_top_1p", whose direct
        // child "DemoCustomization_skill" becomes the node.
        for (int i = 0; i < demoLength; i++)
        {
            var (layer, target) = LayerTargets[i];
            _demoSkillNodes[i] = FindDemoChild($"{SKILL_SLOT_PREFIX}_{layer}_{target}", DEMO_SKILL_NODE);
            _demoCastNodes[i] = FindDemoChild($"{CAST_SLOT_PREFIX}_{layer}_{target}", DEMO_CAST_NODE);
            _demoActionNodes[i] = FindDemoChild($"{ACTION_SLOT_PREFIX}_{layer}_{target}", DEMO_ACTION_NODE);
        }
    }

    protected override void InitializeUIClickEvent()
    {
        base.InitializeUIClickEvent();
        // A tap on the background goes through the same HideCanvas teardown as the close events.
        _backgroundCloseActor.CloseCallback = HideCanvas; // 배경 탭 = 닫기
    }

    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        EventMGR.Subscribe<SkillDemoEvent>(this);
        EventMGR.Subscribe<LobbyEvent>(this);
        EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
    }

    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        // Pending preload and loop tasks are cancelled so no continuation runs on this panel after
        // it stops listening.
        StopSetup();
        StopLoop();
        EventMGR.UnSubscribe<SkillDemoEvent>(this);
        EventMGR.UnSubscribe<LobbyEvent>(this);
        EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
    }

    protected override void InitializeData()
    {
        base.InitializeData();
        // Starts hidden; the Stop* calls are no-ops here because both sources are still null.
        HideCanvas();
    }

    private void SetData(int characterID, int skillID)
    {
        // Cancelling the previous setup makes an older PreloadAndStart that completes late return
        // without spawning.
        StopSetup();
        _setupCts = new CancellationTokenSource();

        _characterID = characterID;
        _skillID = skillID;

        ClearActiveComponents();
        RefreshSkillInfo(characterID, skillID);

        SkillPerformanceClass performance = LookupPerformance(characterID, skillID);
        string shootFX = performance?.SHOOT_FX;

        // With no SHOOT_FX the texts and icon are already filled in, but no demo is spawned or
        // played.
        if (string.IsNullOrEmpty(shootFX))
        {
            return;
        }

        // The component class is looked up as "Utility.SkillDemo_" + SHOOT_FX; e.g.
        // "001_01_shoot_fx_01" resolves to SkillDemo_001_01_shoot_fx_01.
        Type compType = ResolveSkillType(shootFX);
        if (compType == null)
        {
            return;
        }

        PreloadAndStart(compType, performance, _setupCts.Token).Forget();
    }

    private async UniTaskVoid PreloadAndStart(Type compType, SkillPerformanceClass perf, CancellationToken ct)
    {
        // Shield mode and its duration are fixed here, before spawning, because SpawnAndInitialize
        // and every loop round read _useShield.
        SkillClass skillClass = SkillTable.Inst.FindDataByID(_skillID);
        _useShield = IsShieldType(skillClass?.SKILL_TYPE ?? 0);
        _shieldDurationMs = ResolveShieldDuration(skillClass);

        string charaKey = BuildCharacterSpineKey(_characterID);
        // The channeling effect is only preloaded in shield mode; a null key completes immediately
        // in PreloadSpineAsync.
        string castKey = _useShield ? perf.CHANNELING_FX : null;

        await UniTask.WhenAll(PreloadSpineAsync(perf.SHOOT_FX), PreloadSpineAsync(charaKey), PreloadSpineAsync(castKey));
        // This is checked after the await, because a new SetData or HideCanvas may have cancelled
        // this setup while the assets were loading.
        if (ct.IsCancellationRequested)
            return;

        SpawnAndInitialize(compType, perf);
        PlayAllSkills();
    }

    /// <summary>
    /// For each of the six slots this attaches a skill and an action component, plus a cast
    /// component when the skill is a shield type.
    /// </summary>
    private void SpawnAndInitialize(Type compType, SkillPerformanceClass perf)
    {
        string shootAct = perf?.SHOOT_ACT;
        for (int i = 0; i < LayerTargets.Length; i++)
        {
            var (layer, target) = LayerTargets[i];
            SpawnSkill(compType, _demoSkillNodes[i], layer, target);
            SpawnAction(_demoActionNodes[i], layer, target, shootAct);
            if (_useShield)
                SpawnCast(_demoCastNodes[i], layer, target);
        }
    }

    private void SpawnSkill(Type compType, GameObject node, string layer, string target)
    {
        if (node == null)
        {
            return;
        }

        Component comp = node.AddComponent(compType);
        // A component is initialized and tracked only when it both derives from SkillDemoSkillBase
        // and implements SkillDemoSkillInterface.
        if (comp is SkillDemoSkillBase skillBase && comp is SkillDemoSkillInterface skillInterface)
        {
            skillInterface.Initialize(_skillID, target, layer, _characterID);
            _activeSkills.Add(skillBase);
        }
    }

    private void SpawnAction(GameObject node, string layer, string target, string shootAct)
    {
        if (node == null)
        {
            return;
        }

        SkillDemoAction action = node.AddComponent<SkillDemoAction>();
        // The shoot-act tag is set before Initialize so the action has it from the start.
        action.SetShootActTag(shootAct);
        action.Initialize(_characterID, target);
        _activeActions.Add((layer, target, action));
    }

    private void SpawnCast(GameObject node, string layer, string target)
    {
        if (node == null)
        {
            return;
        }

        SkillDemoCast cast = node.AddComponent<SkillDemoCast>();
        cast.Initialize(_characterID);
        _activeCasts.Add((layer, target, cast));
    }

    /// <summary>
    /// Each tracked component is reset and then destroyed. The null checks also skip components
    /// Unity has already destroyed, since Unity's == reports those as null.
    /// </summary>
    private void ClearActiveComponents()
    {
        foreach (var skill in _activeSkills)
        {
            if (skill == null)
            {
                continue;
            }
            skill.ResetConfig();
            Destroy(skill);
        }
        _activeSkills.Clear();

        foreach (var entry in _activeActions)
        {
            SkillDemoAction action = entry.action;
            if (action == null)
            {
                continue;
            }
            action.Reset();
            Destroy(action);
        }
        _activeActions.Clear();

        foreach (var entry in _activeCasts)
        {
            SkillDemoCast cast = entry.cast;
            if (cast == null)
            {
                continue;
            }
            cast.Reset();
            Destroy(cast);
        }
        _activeCasts.Clear();

        // Destroy takes effect later, so the spines are also reset directly here.
        ResetAllSpines(_demoSkillNodes);
        ResetAllSpines(_demoCastNodes);
        ResetAllSpines(_demoActionNodes);
    }

    // Destroy는 즉시 처리되지 않으므로, 데모 노드 아래의 spine을 직접 정리·비활성화해
    // 다음 재생이 깨끗하게 시작되도록 한다
    private void ResetAllSpines(GameObject[] nodes)
    {
        if (nodes == null)
        {
            return;
        }

        foreach (GameObject node in nodes)
        {
            if (node == null)
            {
                continue;
            }

            // Passing true includes inactive children, so spines hidden by an earlier reset are
            // found again.
            SkeletonGraphic[] spines = node.GetComponentsInChildren<SkeletonGraphic>(true);
            foreach (SkeletonGraphic spine in spines)
            {
                if (spine == null)
                {
                    continue;
                }

                if (spine.AnimationState != null)
                {
                    spine.AnimationState.ClearTrack(0);
                }

                // 비활성화 전에 재초기화해 다음 재생이 처음부터 시작되도록 한다.
                if (spine.skeletonDataAsset != null)
                {
                    spine.Initialize(true);
                }

                spine.enabled = false;
                spine.gameObject.SetActive(false);
            }
        }
    }

    private void RefreshSkillInfo(int characterID, int skillID)
    {
        // If there is no row at the demo level, this returns early, and the title, tip, icon and
        // frame keep the previous skill's values.
        SkillClass skill = SkillTable.Inst.FindDataByIDLevel(skillID, DemoSkillLevel);
        if (skill == null)
            return;

        if (_txtTitle != null)
            FitTitle(SkillTipTable.Inst.FindName(skillID, DemoSkillLevel) ?? string.Empty);

        if (_txtTip != null)
        {
            // Font size is set per locale before the text so the scroll rebuild measures the final
            // size.
            _txtTip.fontSize = LocalizationMGR.IsCjkLocale ? TipFontSizeCjk : TipFontSizeEn;
            _txtTip.text = ConvertSkillTip(skill, characterID, SkillTipTable.Inst.FindLongTip(skillID, DemoSkillLevel));
            ResetTipScroll();
        }

        if (_imgSkillIcon != null)
        {
            LoadSkillIcon(characterID, skillID, skill);
        }

        ApplyRarityFrame(skill);
    }

    // 텍스트가 바뀌면 길이가 달라지니 매 호출 뷰포트 상단으로 되돌린다
    private void ResetTipScroll()
    {
        if (_scrollTip == null)
            return;

        _scrollTip.StopMovement();
        // Forcing the rebuild updates the content height before the scroll position is set; 1 is
        // the top of the viewport.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_txtTip.rectTransform);
        _scrollTip.verticalNormalizedPosition = 1f;
    }

    private void FitTitle(string name)
    {
        RectTransform rt = _txtTitle.rectTransform;

        // Recorded only once, because ApplyTitle moves x; reading it on a later call would use a
        // shifted origin.
        if (float.IsNaN(_titleOriginX))
            _titleOriginX = rt.anchoredPosition.x;

        int maxFontSize = LocalizationMGR.IsCjkLocale ? TitleFontSizeCjk : TitleFontSizeEn;
        RectTransform parentRT = rt.parent as RectTransform;
        // Without a RectTransform parent there are no bounds to fit against, so the text is set
        // with the font size and position left unchanged.
        if (parentRT == null)
        {
            _txtTitle.text = name;
            return;
        }

        // 텍스트를 패널 전체가 아니라 패널 가로폭 - 아이콘 도형 폭의 범위 안에 가둔다
        float right = parentRT.rect.xMax - TitleSidePadding;
        float left = parentRT.rect.xMin + TitleSidePadding;
        if (_imgHintBoxBG != null)
        {
            _imgHintBoxBG.rectTransform.GetWorldCorners(_titleIconCorners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so [2] gives
            // the frame's right edge; the title must start past it plus the gap.
            left = Mathf.Max(left, parentRT.InverseTransformPoint(_titleIconCorners[2]).x + TitleIconGap);
        }

        int fullSize = maxFontSize;
        // Keeping the title centered on the original x gives it twice the distance to the nearer
        // bound; e.g. left −200, right 300, origin 0 → 2 × min(200, 300) = 400.
        float allowed = 2f * Mathf.Min(_titleOriginX - left, right - _titleOriginX);
        if (MeasureTitleWidth(name, fullSize) <= allowed)
        {
            ApplyTitle(name, fullSize, _titleOriginX);
            return;
        }

        // When the title is too wide, it is re-centered between the bounds so it can use the full
        // width, e.g. 300 − (−200) = 500.
        float space = right - left;
        int minFontSize = Mathf.Max(1, Mathf.RoundToInt(maxFontSize * TitleMinFontScale));
        int fontSize = fullSize;
        while (fontSize > minFontSize && MeasureTitleWidth(name, fontSize) > space)
            fontSize--;

        // 최소 폰트로도 안 들어가면 한 줄에 맞는 접두사에 … 하나를 붙인다
        if (name.Length > 0 && MeasureTitleWidth(name, fontSize) > space)
        {
            int keep = name.Length;
            while (keep > 1 && MeasureTitleWidth(name.Substring(0, keep - 1).TrimEnd() + TitleEllipsis, fontSize) > space)
                keep--;
            name = name.Substring(0, keep - 1).TrimEnd() + TitleEllipsis;
        }

        // A shrunk or truncated title is centered between left and right, not on the original x.
        ApplyTitle(name, fontSize, (left + right) * 0.5f);
    }

    private void ApplyTitle(string name, int fontSize, float x)
    {
        _txtTitle.fontSize = fontSize;
        _txtTitle.text = name;
        RectTransform rt = _txtTitle.rectTransform;
        rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
    }

    // 지정한 폰트 크기로 한 줄에 그릴 때의 폭
    private float MeasureTitleWidth(string text, int fontSize)
    {
        // Zero extents and disabled best-fit give the single-line width at exactly this size;
        // dividing by pixelsPerUnit converts it to layout units.
        TextGenerationSettings settings = _txtTitle.GetGenerationSettings(Vector2.zero);
        settings.fontSize = fontSize;
        settings.resizeTextForBestFit = false;
        return _txtTitle.cachedTextGeneratorForLayout.GetPreferredWidth(text, settings) / _txtTitle.pixelsPerUnit;
    }

    private void ApplyRarityFrame(SkillClass skill)
    {
        if (_imgHintBoxBG == null) return;
        Sprite sprite = skill.RARITY switch
        {
            "R" => frameR,
            "SR" => frameSR,
            "SSR" => frameSSR,
            _ => null
        };
        _imgHintBoxBG.sprite = sprite;
        _imgHintBoxBG.enabled = sprite != null;
    }

    private void LoadSkillIcon(int characterID, int skillID, SkillClass skill)
    {
        // The sprite arrives through a callback, so the image is checked again before use.
        SkillTextureCacheData.Inst.LoadSkillLeftSprite(characterID, skillID, sprite =>
        {
            if (_imgSkillIcon == null) return;
            _imgSkillIcon.sprite = sprite;
            if (sprite != null)
                ApplyIconSize(sprite, skill);
            // The icon is hidden when no sprite was found.
            _imgSkillIcon.gameObject.SetActive(sprite != null);
        });
    }

    // rarity별 기준 폭을 적용하고 비율은 스프라이트 aspect를 유지한다. rarity가 없으면 기본 크기
    private void ApplyIconSize(Sprite sprite, SkillClass skill)
    {
        float width = skill.RARITY switch
        {
            "R" => IconWidthR,
            "SR" => IconWidthSR,
            "SSR" => IconWidthSSR,
            _ => 0f
        };

        // Height follows the sprite's aspect ratio; e.g. SR at 368 wide with a 200×300 sprite
        // gives 368 × 300 / 200 = 552 tall.
        _imgSkillIcon.rectTransform.sizeDelta = width > 0f
            ? new Vector2(width, width * sprite.rect.height / sprite.rect.width)
            : _iconDefaultSize;
    }

    private string ConvertSkillTip(SkillClass skill, int characterID, string raw)
    {
        // Uses the player's cached character level, or 1 if the character is not in the list; if
        // that level has no row, the level-1 row is used.
        CharacterDataInfo characterDataInfo = CacheData.Inst.CharacterListInfo?.Characters
            .Find(x => x.CharacterID == characterID);
        int chaLevel = characterDataInfo?.Level ?? 1;
        CharacterLevelClass charaLevel = CharacterLevelTable.Inst.FindDataByID(characterID, chaLevel)
            ?? CharacterLevelTable.Inst.FindDataByID(characterID, 1);

        // ATTACK is divided as a float, but HEALING uses integer division; e.g. HEALING 250 → 2.
        float chaAttack = charaLevel != null ? charaLevel.ATTACK / 100f : 0f;
        int chaHeal = charaLevel != null ? charaLevel.HEALING / 100 : 0;

        // Table times are in milliseconds and are converted to seconds; BASE_VALUE is scaled by
        // 1/10000.
        float castTimeSec = skill.CAST_TIME / 1000f;
        float effectTimeSec = skill.FLIGHT_DURATION / 1000f;
        float useTimeFloat = skill.BASE_VALUE / 10000f;
        int channelingCount = skill.CHANNELING_SKILL.Count;
        float useTime = 0f;
        // For channeling skills that are not shields, the effect time is the span of the first
        // entry ([2] − [1]) and useTime is the [1] of the last entry; e.g.
        // [[…,0,800],[…,1500,2300]] → 0.8 s and 1.5 s.
        if (channelingCount > 0 && !IsShieldType(skill.SKILL_TYPE))
        {
            effectTimeSec = (skill.CHANNELING_SKILL[0][2] - skill.CHANNELING_SKILL[0][1]) / 1000f;
            useTime = skill.CHANNELING_SKILL[channelingCount - 1][1] / 1000f;
        }
        return SkillTipConverter.Convert(
            raw,
            useTimeFloat,
            chaAttack,
            chaHeal,
            castTimeSec,
            useTime,
            effectTimeSec,
            channelingCount,
            skill.ENEMY_ENERGY_FLUCTUATIONS, skill.SELF_ENERGY_FLUCTUATIONS
        );
    }

    private void PlayAllSkills()
    {
        // Any running loop is cancelled first so only one LoopPlay drives the components.
        StopLoop();
        _loopCts = new CancellationTokenSource();
        LoopPlay(_loopCts.Token).Forget();
    }

    private async UniTaskVoid LoopPlay(CancellationToken ct)
    {
        int idx = 0;
        while (!ct.IsCancellationRequested)
        {
            string target = LoopTargets[idx];

            PlayOneTarget(target);

            // The action wait and the skill wait run one after the other, each at least 500 ms, so
            // an uncancelled round takes at least 1 s and at most about 20 s.
            await WaitWhile(() => HasActiveAction(target), ct);
            await WaitWhile(() => HasActiveSkill(target), ct);

            // In shield mode the casts started by PlayOneTarget keep running until this finish
            // call.
            if (_useShield)
                StopCasts(target);

            // The index wraps modulo the target count, giving 0, 1, 0, 1, …
            idx = (idx + 1) % LoopTargets.Length;
        }
    }

    /// <summary>
    /// Starts one target in three steps: casts first in shield mode, then actions, then skill
    /// effects, each filtered to that target.
    /// </summary>
    private void PlayOneTarget(string target)
    {
        if (_useShield)
        {
            foreach (var (layer, lt, cast) in _activeCasts)
            {
                if (cast == null || lt != target)
                    continue;
                // Cast clip names follow the slot, e.g. "cast_time_top_1p_start" and
                // "cast_time_top_1p_loop".
                cast.CastingSkill(
                    _skillID, 0,
                    $"cast_time_{layer}_{lt}_start",
                    $"cast_time_{layer}_{lt}_loop",
                    false);
            }
        }

        foreach (var (layer, lt, action) in _activeActions)
        {
            if (action == null || lt != target)
                continue;
            if (_useShield)
            {
                // In shield mode the action gets empty clip names and the resolved shield duration
                // instead of SkillAction.
                action.Shield(string.Empty, string.Empty, string.Empty, _shieldDurationMs, _skillID, 0, false);
                continue;
            }
            action.SkillAction(_skillID, 0, lt);
        }

        foreach (var skill in _activeSkills)
        {
            if (skill == null || skill.Target != target)
                continue;
            if (skill is not SkillDemoSkillInterface play)
                continue;
            if (_useShield)
            {
                // Shield clip names come from the component's own layer and target, e.g.
                // "middle_2p_start", "middle_2p_loop", "middle_2p_finish".
                string startAnim = $"{skill.Layer}_{skill.Target}_start";
                string loopAnim = $"{skill.Layer}_{skill.Target}_loop";
                string endAnim = $"{skill.Layer}_{skill.Target}_finish";
                play.Shield(startAnim, loopAnim, endAnim, _shieldDurationMs, 0, false);
                continue;
            }
            play.Skill(_skillID, 0, false, skill.Layer, skill.Target);
        }
    }

    private void StopCasts(string target)
    {
        foreach (var (layer, lt, cast) in _activeCasts)
        {
            if (cast == null || lt != target)
                continue;
            cast.EndCasting(_skillID, $"cast_time_{layer}_{lt}_finish");
        }
    }

    // 조건이 참인 동안 대기한다(최소 MinTargetWaitMs).
    // 1p 스킬 종료 후 바로 2p 스킬을 이어서 재생한다.
    // 단, MaxWaitTimeMs가 지나면 끝나지 않았더라도
    // 더 기다리지 않고 다음 동작으로 넘어간다 (무한 대기 방지).
    private async UniTask WaitWhile(Func<bool> isActive, CancellationToken ct)
    {
        // Elapsed time is counted in poll steps, not wall-clock time; e.g. if the condition turns
        // false at 200 ms, the wait still returns at 500 ms.
        int waited = 0;
        while (!ct.IsCancellationRequested)
        {
            // 최소 대기 시간이 지났고 더 이상 진행 중이 아니면 종료
            if (!isActive() && waited >= MinTargetWaitMs)
                return;

            // 타임아웃: 끝나지 않아도 이 시간이 지나면 다음으로 넘어감
            if (waited >= MaxWaitTimeMs)
                return;

            try
            {
                await UniTask.Delay(PollIntervalMs, cancellationToken: ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the wait quietly; the caller's loop then sees the cancelled
                // token and exits.
                break;
            }
            waited += PollIntervalMs;
        }
    }

    private bool HasActiveAction(string target)
    {
        foreach (var (layer, lt, action) in _activeActions)
        {
            // A component counts as still playing while GetAction() returns true.
            if (action != null && lt == target && action.GetAction())
                return true;
        }
        return false;
    }

    private bool HasActiveSkill(string target)
    {
        foreach (var skill in _activeSkills)
        {
            if (skill != null && skill.Target == target && skill.GetAction())
                return true;
        }
        return false;
    }

    private void StopLoop()
    {
        // The null guard lets StopLoop be called repeatedly; the source is cancelled before it is
        // disposed and then cleared.
        if (_loopCts == null)
            return;
        _loopCts.Cancel();
        _loopCts.Dispose();
        _loopCts = null;
    }

    private void StopSetup()
    {
        if (_setupCts == null)
            return;
        _setupCts.Cancel();
        _setupCts.Dispose();
        _setupCts = null;
    }

    private SkillPerformanceClass LookupPerformance(int characterID, int skillID)
    {
        CharacterClass charData = CharacterTable.Inst.FindDataByID(characterID);
        // The performance row is keyed by the character's first skin; with no skins, nothing is
        // shown.
        if (charData?.CHARACTERS_SKINS == null || charData.CHARACTERS_SKINS.Count == 0)
        {
            return null;
        }
        return SkillPerformanceTable.Inst.FindDataBySkinAndSkillID(charData.CHARACTERS_SKINS[0], skillID);
    }

    private string BuildCharacterSpineKey(int characterID)
    {
        CharacterClass charData = CharacterTable.Inst.FindDataByID(characterID);
        if (charData?.CHARACTERS_SKINS == null || charData.CHARACTERS_SKINS.Count == 0)
        {
            return null;
        }
        // The character spine key is the first skin plus "_character".
        return $"{charData.CHARACTERS_SKINS[0]}_character";
    }

    private UniTask PreloadSpineAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return UniTask.CompletedTask;
        }
        // The returned task finishes when LoadData invokes its callback; the loaded data itself is
        // ignored here.
        var tcs = new UniTaskCompletionSource();
        SpineCacheData.Inst.LoadData(key, _ => tcs.TrySetResult());
        return tcs.Task;
    }

    private Type ResolveSkillType(string shootFX)
    {
        string fullName = SKILL_CLASS_PREFIX + shootFX;
        // Type.GetType with a name that is not assembly-qualified only searches the calling
        // assembly and the core library, so every loaded assembly is then scanned and the first
        // match is used.
        Type t = Type.GetType(fullName);
        if (t != null)
        {
            return t;
        }
        foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            t = asm.GetType(fullName);
            if (t != null)
            {
                return t;
            }
        }
        return null;
    }

    // 보호막류 스킬인지 판정하는 SKILL_TYPE 코드(22/23).
    // 이 2종만 Shield 경로로 묶고, 다른 타입은 Skill 경로를 유지한다.
    private bool IsShieldType(int skillType)
    {
        return skillType == 22 || skillType == 23;
    }

    // 지속시간(ms)은 CHANNELING_FLIGHT, 없으면 FLIGHT_DURATION, 둘 다 없으면 기본값을 쓴다.
    private int ResolveShieldDuration(SkillClass skill)
    {
        if (skill == null)
        {
            return DefaultShieldDurationMs;
        }
        // E.g. CHANNELING_FLIGHT 0 with FLIGHT_DURATION 2500 gives 2500 ms.
        if (skill.CHANNELING_FLIGHT > 0)
        {
            return skill.CHANNELING_FLIGHT;
        }
        if (skill.FLIGHT_DURATION > 0)
        {
            return skill.FLIGHT_DURATION;
        }
        return DefaultShieldDurationMs;
    }

    private Image SelectImage(string nodeName)
    {
        return Utilities.Select(RootTransformCache, transform, nodeName).GetComponent<Image>();
    }

    private Text SelectText(string nodeName)
    {
        return Utilities.Select(RootTransformCache, transform, nodeName).GetComponent<Text>();
    }

    private GameObject FindDemoChild(string slotNodeName, string demoPrefabName)
    {
        GameObject slot = Utilities.Select(RootTransformCache, transform, slotNodeName);
        if (slot == null)
        {
            return null;
        }
        // Transform.Find with a plain name only checks direct children of the slot.
        Transform child = slot.transform.Find(demoPrefabName);
        return child != null ? child.gameObject : null;
    }
}
}
