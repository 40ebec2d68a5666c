/*
 * Shows a popup listing up to three rules for a scene, built from SceneTable rules and localized
 * templates, and can hold back a follow-up action until the popup closes. ShowThen or a ShowCanvas
 * event leads to TryShow, which stores the callback, checks the card game type and calls ShowRule.
 * ShowRule fills the title, rule texts, alignment, line breaks and tip row, shows the canvas, then
 * forces layout rebuilds and grows the view group when the rule list outgrows its base height. The
 * stored callback is shared state: HideCanvas runs it once and clears it, while reset, result and
 * quit events clear it without running it. InitializeUI must run before showing, since every later
 * step reads the components it caches.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using GameNormal;
using QUAMEDOR;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
public class CanvasGameRuleTip : BaseUIController,
    IEventListener<GameRuleTipEvent>,
    IEventListener<GameEvent>
{
    /// <summary>
    /// Number of rule slots in the prefab. SetRules only fills this many, but the tip row and the
    /// height logic are driven by the full rule count.
    /// </summary>
    private const int MAX_RULE_COUNT = 3;

    private const string VIEW_GROUP_KEY = "ViewGroup";
    private const string BACKGROUND_CLOSE_KEY = "BackgroundCloseFullScreenScaler";
    private const string TITLE_KEY = "txt_Title";
    private const string TIP_LAYOUT_KEY = "Layout_Tip";
    private const string TIP_TEXT_KEY = "Layout_Tip/txt_tip";
    private const string RULE_LIST_KEY = "ViewGroup/LayoutGroup";

    private const float BASE_RULE_LIST_HEIGHT_SINGLE = 500f;
    private const float BASE_RULE_LIST_HEIGHT_MULTI = 400f;
    private const float MIN_VIEW_GROUP_HEIGHT = 803f;

    // 中對齊判斷以「字元數」計：字串中含全形 (≥ '⺀') 即用全形上限，否則用半形上限。
    private const int CENTER_LIMIT_FULL_WIDTH = 15;
    private const int CENTER_LIMIT_HALF_WIDTH = 21;
    private const char FULL_WIDTH_CHAR_START = '\u2E80';
    private const float RULE_LAYOUT_WIDTH = 760f;
    private const float RULE_CONTENT_WIDTH = 725f;

    /// <summary>
    /// With rule index 2 these give "Layout_2" and "Layout_2/txt_content_2"; indices run from 1, so
    /// array slot i uses i + 1.
    /// </summary>
    private const string LAYOUT_KEY_FORMAT = "Layout_{0}";
    private const string CONTENT_KEY_FORMAT = "Layout_{0}/txt_content_{0}";

    // 條件 ID 對應 Localization table 的 key。
    private static readonly string[] LOC_CONDITION_KEYS =
    {
        "7302",
        "7303",
        "7304",
        "7305",
        "7307",
        "7308"
    };

    private const string LOC_TITLE = "7301";
    private const string LOC_NO_DAMAGE = "7306";
    private const string LOC_TIP = "7901";

    private Text _title;
    private BackgroundCloseActor _backgroundCloseActor;
    private RectTransform _viewGroupRect;

    private GameObject _tipLayout;
    private Text _tipText;
    private RectTransform _tipTextRect;
    private RectTransform _tipLayoutRect;
    private RectTransform _ruleListRect;
    private VerticalLayoutGroup _ruleListGroup;
    private LayoutElement _ruleListElement;

    /// <summary>
    /// Parallel arrays indexed by rule slot; any entry may be null when the prefab lacks that
    /// child, and every use checks for it.
    /// </summary>
    private readonly GameObject[] _ruleLayouts = new GameObject[MAX_RULE_COUNT];
    private readonly RectTransform[] _ruleLayoutRects = new RectTransform[MAX_RULE_COUNT];
    private readonly HorizontalLayoutGroup[] _ruleLayoutGroups = new HorizontalLayoutGroup[MAX_RULE_COUNT];
    private readonly ContentSizeFitter[] _ruleLayoutFitters = new ContentSizeFitter[MAX_RULE_COUNT];
    private readonly Text[] _ruleContents = new Text[MAX_RULE_COUNT];
    private readonly RectTransform[] _ruleContentRects = new RectTransform[MAX_RULE_COUNT];
    private readonly ContentSizeFitter[] _ruleContentFitters = new ContentSizeFitter[MAX_RULE_COUNT];

    /// <summary>
    /// Pending follow-up action, run at most once by InvokeFinished.
    /// </summary>
    private Action _onFinished;

    // 顯示規則後再執行 next；重連或服務不存在時直接放行。
    public static void ShowThen(Action next)
    {
        //不要顯示的情況 : 如果沒有service或是有reconnect
        if (CacheData.Inst.ReconnectInfo.Reconnect || !MonoSingleton<GameNormalServiceLocator>.Inst.TryGetService(out CanvasGameRuleTip instance))
        {
            next.Invoke();
            return;
        }

        // next is not run here; it runs when the panel hides, or at once if the game type is
        // unsupported or the scene has no rules.
        instance.TryShow(GameData.Inst.SceneID, next);
    }

    public void OnEventTrigger(GameRuleTipEvent events)
    {
        switch (events.Type)
        {
            case GameRuleTipEventType.ShowCanvas:
                // A null callback keeps any callback that ShowThen already registered, and SceneID
                // 0 makes ShowRule use the current scene.
                TryShow(events.SceneID, null);
                break;
            case GameRuleTipEventType.HideCanvas:
                HideCanvas();
                break;
        }
    }

    public void OnEventTrigger(GameEvent events)
        => HandleEvent(events.Type);

    // 重置、結算或離開房間時，取消放行回呼並隱藏面板。
    private void HandleEvent(GameEventType eventType)
    {
        switch (eventType)
        {
            case GameEventType.UserReset:
            case GameEventType.TableResult:
            case GameEventType.QuitRoom:
                // Cleared before hiding so HideCanvas drops the pending action instead of running
                // it.
                _onFinished = null;
                HideCanvas();
                break;
        }
    }

    // 登記回呼後顯示規則；不支援的遊戲類型直接放行。
    public void TryShow(int sceneID, Action onFinished)
    {
        if (onFinished != null)
        {
            // A new callback replaces one that has not run yet; the replaced action is discarded.
            _onFinished = onFinished;
        }
        if (!IsRuleSupportedGameType())
        {
            InvokeFinished();
            return;
        }
        ShowRule(sceneID);
    }

    // 隱藏面板並執行已登記的後續動作。
    public override void HideCanvas()
    {
        _backgroundCloseActor?.StopFlash();
        base.HideCanvas();
        // Every close path, including a background tap through CloseCallback, comes here, so the
        // follow-up runs whichever way the panel closes.
        InvokeFinished();
    }

    protected override void InitializeUI()
    {
        base.InitializeUI();
        _title = GetCachedComponent<Text>(TITLE_KEY);
        InitializeBackgroundClose();
        _viewGroupRect = GetCachedComponent<RectTransform>(VIEW_GROUP_KEY);

        _tipLayout = GetCachedGameObject(TIP_LAYOUT_KEY);
        _tipLayoutRect = _tipLayout?.GetComponent<RectTransform>();
        _tipText = GetCachedComponent<Text>(TIP_TEXT_KEY);
        _tipTextRect = _tipText?.GetComponent<RectTransform>();
        _ruleListRect = GetCachedComponent<RectTransform>(RULE_LIST_KEY);
        _ruleListGroup = _ruleListRect?.GetComponent<VerticalLayoutGroup>();
        _ruleListElement = _ruleListRect?.GetComponent<LayoutElement>();

        for (int i = 0; i < MAX_RULE_COUNT; i++)
        {
            int ruleIndex = i + 1;
            _ruleLayouts[i] = GetCachedGameObject(string.Format(LAYOUT_KEY_FORMAT, ruleIndex));
            _ruleLayoutRects[i] = _ruleLayouts[i]?.GetComponent<RectTransform>();
            _ruleLayoutGroups[i] = _ruleLayouts[i]?.GetComponent<HorizontalLayoutGroup>();
            _ruleLayoutFitters[i] = _ruleLayouts[i]?.GetComponent<ContentSizeFitter>();
            _ruleContents[i] = GetCachedComponent<Text>(string.Format(CONTENT_KEY_FORMAT, ruleIndex));
            _ruleContentRects[i] = _ruleContents[i]?.GetComponent<RectTransform>();
            _ruleContentFitters[i] = _ruleContents[i]?.GetComponent<ContentSizeFitter>();
            // Rule texts are excluded from LegacyTextAutoWrap; in CJK languages ApplyRuleLineBreak
            // wraps them instead.
            LegacyTextAutoWrap.Exclude(_ruleContents[i]);
        }
    }

    protected override void RegisterEvent()
    {
        base.RegisterEvent();
        EventMGR.Subscribe<GameRuleTipEvent>(this);
        EventMGR.Subscribe<GameEvent>(this);
    }

    protected override void UnregisterEvent()
    {
        base.UnregisterEvent();
        EventMGR.UnSubscribe<GameRuleTipEvent>(this);
        EventMGR.UnSubscribe<GameEvent>(this);
    }

    protected override void InitializeData()
    {
        base.InitializeData();
        // Starts hidden; with no callback registered yet, the InvokeFinished inside does nothing.
        HideCanvas();
    }

    private void InitializeBackgroundClose()
    {
        _backgroundCloseActor = GetCachedGameObject(BACKGROUND_CLOSE_KEY)?.GetOrAddComponent<BackgroundCloseActor>();
        if (_backgroundCloseActor == null)
        {
            return;
        }

        _backgroundCloseActor.InitializeUI();
        // Routing the background close through HideCanvas lets a tap outside the panel also
        // release the pending callback.
        _backgroundCloseActor.CloseCallback = HideCanvas;
    }

    // sceneID 為 0 時用 GameData 的當前場景。
    private void ShowRule(int sceneID)
    {
        // For example, TryShow(0, ...) while GameData holds scene 12 shows the rules of scene 12.
        int showSceneID = sceneID != 0 ? sceneID : GameData.Inst.SceneID;
        var rules = SceneTable.Inst.GetRules(showSceneID);
        if (rules.Count == 0)
        {
            // No rules means nothing to show; hiding also runs the pending callback so the
            // caller's flow continues.
            HideCanvas();
            return;
        }

        SetTitle();
        SetRules(rules);
        ApplyTipSection(rules.Count);
        ShowCanvas();
        // Runs after ShowCanvas and after ApplyTipSection, because it checks the tip row's
        // activeSelf to decide whether to rebuild it.
        RebuildLayout(rules.Count);
        _backgroundCloseActor?.OpenBackgroundClose();
    }

    private static bool IsRuleSupportedGameType()
    {
        int gameType = CacheData.Inst.GetCardGameType();
        // Only these two game types show rules; for any other, TryShow runs the callback straight
        // away.
        return gameType == 4 || gameType == 41;
    }

    private void InvokeFinished()
    {
        if (_onFinished == null)
        {
            return;
        }

        // The field is cleared before the call, so a callback that hides the panel again or
        // registers a new callback neither reruns itself nor loses the new one.
        var callback = _onFinished;
        _onFinished = null;
        callback();
    }

    private void SetTitle()
    {
        if (_title == null)
        {
            return;
        }

        string title = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_TITLE);
        // An empty localization keeps the title text already in the prefab.
        if (!string.IsNullOrEmpty(title))
        {
            _title.text = title;
        }
    }

    private void SetRules(List<SceneRule> rules)
    {
        for (int i = 0; i < MAX_RULE_COUNT; i++)
        {
            bool isUsed = i < rules.Count;
            // Slots past the rule count are deactivated, so one rule leaves slots 2 and 3 hidden.
            SetRuleUsed(i, isUsed);
            if (isUsed && _ruleContents[i] != null)
            {
                _ruleContents[i].text = GetRuleText(rules[i]);
            }
        }

        // Centering applies only to exactly one rule short enough for one line; any other case
        // uses left alignment.
        bool isCenterAligned = IsSingleShortRule(rules);
        ApplyRuleAlignment(isCenterAligned);

        // 中對齊單行不做換行。
        if (!isCenterAligned)
        {
            ApplyRuleLineBreak(rules.Count);
        }
    }

    private void ApplyRuleLineBreak(int usedCount)
    {
        // 僅 CJK 語系對超出寬度的條目換行。
        if (!LegacyTextAutoWrap.IsCjk())
        {
            return;
        }

        for (int i = 0; i < usedCount && i < MAX_RULE_COUNT; i++)
        {
            Text ruleText = _ruleContents[i];
            // Texts whose preferred width already fits the fixed 725 content width are left
            // unchanged.
            if (ruleText == null || ruleText.preferredWidth <= RULE_CONTENT_WIDTH)
            {
                continue;
            }

            ruleText.text = LegacyTextWrap.WrapLines(ruleText, ruleText.text);
        }
    }

    private bool IsSingleShortRule(List<SceneRule> rules)
    {
        return rules.Count == 1
            && _ruleContents[0] != null
            && !IsOverCenterLimit(_ruleContents[0].text);
    }

    private static bool IsOverCenterLimit(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        bool isCjkProject = false;
        // One character at or above the full-width start is enough to apply the tighter limit to
        // the whole string.
        foreach (char c in text)
        {
            if (c >= FULL_WIDTH_CHAR_START)
            {
                isCjkProject = true;
                break;
            }
        }

        // A 22-character ASCII string exceeds 21 and is left-aligned; a 16-character string
        // containing Chinese exceeds 15 and is also left-aligned.
        return text.Length > (isCjkProject ? CENTER_LIMIT_FULL_WIDTH : CENTER_LIMIT_HALF_WIDTH);
    }

    private void ApplyRuleAlignment(bool isCenter)
    {
        if (_ruleListGroup != null)
        {
            _ruleListGroup.childAlignment = isCenter ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
        }

        // Centered rows shrink to their text's preferred width so alignment can center them;
        // left-aligned rows are unconstrained and get fixed widths below.
        var fitMode = isCenter ? ContentSizeFitter.FitMode.PreferredSize : ContentSizeFitter.FitMode.Unconstrained;
        for (int i = 0; i < MAX_RULE_COUNT; i++)
        {
            if (_ruleLayoutGroups[i] != null)
            {
                _ruleLayoutGroups[i].childAlignment = isCenter ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            }

            if (_ruleLayoutFitters[i] != null)
            {
                _ruleLayoutFitters[i].horizontalFit = fitMode;
            }

            if (_ruleContentFitters[i] != null)
            {
                _ruleContentFitters[i].horizontalFit = fitMode;
            }

            if (!isCenter)
            {
                // Fixed widths give the rows a stable width for the preferred-width check in
                // ApplyRuleLineBreak.
                _ruleLayoutRects[i]?.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, RULE_LAYOUT_WIDTH);
                _ruleContentRects[i]?.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, RULE_CONTENT_WIDTH);
            }
        }
    }

    private void SetRuleUsed(int index, bool isUsed)
    {
        GameObject layout = _ruleLayouts[index];
        if (layout == null)
        {
            return;
        }

        // SetActive is called only when the state actually changes.
        if (layout.activeSelf != isUsed)
        {
            layout.SetActive(isUsed);
        }
    }

    private string GetRuleText(SceneRule rule)
    {
        string locKey = GetConditionKey(rule);
        if (locKey == null)
        {
            Debug.LogError($"[{nameof(CanvasGameRuleTip)}] SceneTable WIN_TYPE 的條件 ID {rule.ConditionID} 不在 0–{LOC_CONDITION_KEYS.Length - 1} 定義內");
            // An unknown condition shows as "ConditionID,Value", e.g. "9,50", so the panel still
            // displays something.
            return $"{rule.ConditionID},{rule.Value}";
        }

        string template = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(locKey);
        if (string.IsNullOrEmpty(template))
        {
            // A missing translation shows the localization key itself.
            return locKey;
        }

        try
        {
            // The template's {0} placeholder receives the rule's Value.
            return string.Format(template, rule.Value);
        }
        catch (FormatException)
        {
            Debug.LogError($"[{nameof(CanvasGameRuleTip)}] 條件 {rule.ConditionID} 的翻譯格式有誤（key={locKey}）：{template}");
            return template;
        }
    }

    // 條件 ID 3 且 Value 為 0 時改取專用文案。
    private static string GetConditionKey(SceneRule rule)
    {
        // Condition 3 with Value 0 gets its own text; condition 3 with Value 5 falls through to
        // LOC_CONDITION_KEYS[3].
        if (rule.ConditionID == 3 && rule.Value == 0)
        {
            return LOC_NO_DAMAGE;
        }

        // Valid IDs are 0 to 5, one per entry in LOC_CONDITION_KEYS; anything else yields null and
        // the error path in GetRuleText.
        if (rule.ConditionID < 0 || rule.ConditionID >= LOC_CONDITION_KEYS.Length)
        {
            return null;
        }

        return LOC_CONDITION_KEYS[rule.ConditionID];
    }

    private void ApplyTipSection(int ruleCount)
    {
        // The tip row appears only with two or more rules.
        bool showTip = ruleCount > 1;

        if (showTip && _tipText != null)
        {
            string tip = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_TIP);
            // Falls back to the key text when the tip has no translation.
            _tipText.text = string.IsNullOrEmpty(tip) ? LOC_TIP : tip;
        }

        if (_tipLayout != null)
        {
            _tipLayout.SetActive(showTip);
        }
    }

    private void RebuildLayout(int usedCount)
    {
        // The minimum height is set before the rebuilds so the list is measured against it.
        ApplyRuleListMinHeight(usedCount);

        // Rebuilds run inner to outer: each text, then its row, then the list, then the tip, so
        // every parent sees its children's updated sizes.
        for (int i = 0; i < usedCount && i < MAX_RULE_COUNT; i++)
        {
            if (_ruleContentRects[i] != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_ruleContentRects[i]);
            }
            if (_ruleLayoutRects[i] != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_ruleLayoutRects[i]);
            }
        }

        if (_ruleListRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_ruleListRect);
        }

        if (_tipLayout != null && _tipLayout.activeSelf)
        {
            if (_tipTextRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_tipTextRect);
            }
            if (_tipLayoutRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_tipLayoutRect);
            }
        }

        // Runs last so it reads the rule list height from the finished rebuild.
        ApplyViewGroupHeight(usedCount);
    }

    private void ApplyRuleListMinHeight(int usedCount)
    {
        if (_ruleListElement == null)
        {
            return;
        }

        _ruleListElement.minHeight = GetBaseRuleListHeight(usedCount);
    }

    private static float GetBaseRuleListHeight(int usedCount)
    {
        // Zero or one rule uses 500, two or more use 400.
        return usedCount <= 1 ? BASE_RULE_LIST_HEIGHT_SINGLE : BASE_RULE_LIST_HEIGHT_MULTI;
    }

    private void ApplyViewGroupHeight(int usedCount)
    {
        if (_viewGroupRect == null || _ruleListRect == null)
        {
            return;
        }

        float baseListHeight = GetBaseRuleListHeight(usedCount);
        // With two rules and a rebuilt list 460 tall, overflow is 460 − 400 = 60 and the view
        // group becomes 803 + 60 = 863; a single rule 450 tall gives 0 overflow and keeps 803.
        float overflow = Mathf.Max(0f, _ruleListRect.rect.height - baseListHeight);

        _viewGroupRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, MIN_VIEW_GROUP_HEIGHT + overflow);
    }
}

public struct GameRuleTipEvent
{
    public GameRuleTipEventType Type;
    public int SceneID;

    /// <summary>
    /// One shared static instance is reused; each Trigger overwrites both fields before sending.
    /// </summary>
    private static GameRuleTipEvent _event;

    /// <summary>
    /// The default sceneID 0 makes ShowRule use the current scene from GameData.
    /// </summary>
    public static void Trigger(GameRuleTipEventType type, int sceneID = 0)
    {
        _event.Type = type;
        _event.SceneID = sceneID;
        EventMGR.SendNotify(_event);
    }
}
}
