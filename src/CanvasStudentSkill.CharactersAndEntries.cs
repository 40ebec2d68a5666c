/*
 * Covers character browsing, level lookup, disabled-button styling, skill asset loading and the
 * screen's state fields for the student-skill canvas. Browsable IDs come from enabled character
 * table rows, sorted ascending, and neighbor navigation wraps around that list. Skill assets load
 * through SkillTextureCacheData. The load callbacks check that the canvas still exists and is
 * shown before refreshing the deck and pool or raising CharacterDataReady. Tint helpers cache each
 * graphic's first-seen color, so toggling the disabled look repeatedly never compounds the tint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Lobby;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

/// <summary>
/// 學生技能
/// </summary>
public partial class CanvasStudentSkill : BaseUIController
    , IEventListener<StudentSkillEvent>
    , IEventListener<LobbyCharacterEvent>
    , IEventListener<LobbyEvent>
    , IEventListener<BackEvent>
    , IEventListener<StoreEvent>
    , IEventListener<BaseService.BaseServiceEvent>
{
    /// <summary>
    /// Shows a confirm dialog for missing gold and returns quietly if no message box service is
    /// registered or the player does not confirm. On Confirm it starts the waiting state and opens
    /// the store on the BuyGold target.
    /// </summary>
    private async Cysharp.Threading.Tasks.UniTaskVoid ShowGoldNotEnoughAsync()
    {
        var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
        if (messageBox == null)
            return;
        var result = await messageBox.ShowSubmitWindowResult(
            TITLE_STUDENT_SKILL_LEVEL_UP,
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOCALIZATION_KEY_GOLD_TIP),
            "",
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOCALIZATION_KEY_GOLD_CONFIRM),
            true, false, false, false, "", false, false);
        if (result != MessageBox.BoxResult.Confirm)
            return;
        WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
        Singleton<UICreationService>.Inst.OpenStore(StoreTarget.BuyGold, null, true);
    }

    /// <summary>
    /// Rebuilt on every call. A null table gives an empty list, and null rows are skipped. Sorting
    /// keeps prev/next order stable whatever order the table returns.
    /// </summary>
    private static List<int> GetBrowsableCharacterIDs()
    {
        var list = new List<int>();
        var all = Singleton<CharacterTable>.Inst.GetAllCharacters();
        if (all == null) return list;
        for (int i = 0; i < all.Count; i++)
        {
            CharacterClass cls = all[i];
            if (cls == null) continue;
            if (cls.ENABLED != "啟用") continue;
            list.Add(cls.CHARACTERS_ID);
        }
        list.Sort();
        return list;
    }

    /// <summary>
    /// In trial mode, or for an unowned character, the table's max level is shown when it is
    /// positive. Otherwise the cached owned level is used, falling back to 1 when the cache is
    /// missing or lacks this character.
    /// </summary>
    private int GetCharacterLevel(int characterID)
    {
        if (_isTrialMode || !IsCharacterOwned(characterID))
        {
            int maxLevel = Singleton<CharacterLevelTable>.Inst.FindMaxLevel(characterID);
            if (maxLevel > 0)
                return maxLevel;
        }

        var infos = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
        if (infos == null) return 1;
        for (int i = 0; i < infos.Count; i++)
        {
            var info = infos[i];
            if (info != null && info.CharacterID == characterID)
                return info.Level;
        }
        return 1;
    }

    private int GetNeighborOwnedCharacterID(int currentID, int offset)
    {
        var owned = GetBrowsableCharacterIDs();
        int count = owned.Count;
        if (count == 0) return currentID;
        int idx = owned.IndexOf(currentID);
        // A current ID outside the browsable list makes navigation a no-op.
        if (idx < 0) return currentID;
        // C# % keeps the sign of the dividend, so count is added before the second modulo. With
        // count 5, idx 0 and offset -1: (-1 % 5 + 5) % 5 = 4, which wraps to the last ID.
        int next = ((idx + offset) % count + count) % count;
        return owned[next];
    }

    private void RefreshCharacterArrows()
    {
        // Arrows only make sense with at least two browsable characters.
        bool enable = GetBrowsableCharacterIDs().Count > 1;
        SetInteractable(UI_PREV_CHAR, enable);
        SetInteractable(UI_NEXT_CHAR, enable);
    }

    private void SetButtonDisabledLook(string buttonName, bool disabled, Color? tint = null)
    {
        // The button stays visible either way; disabled is shown by interactability plus a tint on
        // the button and its label graphic.
        SetActive(GetCachedGameObject(buttonName), true);

        SetInteractable(buttonName, !disabled);

        ApplyDisabledTint(this.GetCachedComponent<Graphic>(buttonName), disabled, tint);
        ApplyDisabledTint(this.GetCachedComponent<Graphic>(buttonName + BUTTON_LABEL_SUFFIX), disabled, tint);
    }

    private void ApplyDisabledTint(Graphic graphic, bool disabled, Color? tint = null)
    {
        if (graphic == null) return;
        // The first color seen is stored as the original. Later calls always multiply that stored
        // color, so disabling twice does not darken twice and enabling restores it exactly.
        if (!_trialDisabledOriginColors.TryGetValue(graphic, out var originColor))
        {
            originColor = graphic.color;
            _trialDisabledOriginColors[graphic] = originColor;
        }
        // Color multiplication is per channel, including alpha, with TRIAL_DISABLED_TINT as the
        // default tint.
        graphic.color = disabled ? originColor * (tint ?? TRIAL_DISABLED_TINT) : originColor;
    }

    private void SetInteractable(string nodeName, bool value)
    {
        var btn = this.GetCachedComponent<Button>(nodeName);
        if (btn != null) btn.interactable = value;
    }

    /// <summary>
    /// Keeps the first occurrence of each SKILL_ID in table order and skips null rows and repeats.
    /// </summary>
    private static List<int> GetDistinctSkillIDs(int characterID)
    {
        var result = new List<int>();
        var skills = Singleton<SkillTable>.Inst.FindDataByCharacter(characterID);
        if (skills == null) return result;
        var seen = new HashSet<int>();
        for (int i = 0; i < skills.Count; i++)
        {
            var cls = skills[i];
            if (cls == null) continue;
            if (!seen.Add(cls.SKILL_ID)) continue;
            result.Add(cls.SKILL_ID);
        }
        return result;
    }

    private void PreloadSkillAssets(int characterID)
    {
        var skillIDs = GetDistinctSkillIDs(characterID);
        if (skillIDs.Count == 0) return;

        // Tag sprites are requested once per distinct, non-blank MARK value before the main asset
        // load starts.
        var skills = Singleton<SkillTable>.Inst.FindDataByCharacter(characterID);
        if (skills != null)
        {
            var markSeen = new HashSet<string>();
            for (int i = 0; i < skills.Count; i++)
            {
                var cls = skills[i];
                if (cls == null) continue;
                string mark = cls.MARK;
                if (string.IsNullOrWhiteSpace(mark)) continue;
                if (!markSeen.Add(mark)) continue;
                Singleton<SkillTextureCacheData>.Inst.LoadTagSprite(mark, null);
            }
        }

        Singleton<SkillTextureCacheData>.Inst.LoadAsset(
            characterID,
            skillIDs,
            (_) =>
            {
                // Unity's overloaded null check catches a destroyed canvas, so a late callback
                // does nothing.
                if (this == null || !IsShow)
                    return;
                // If the player has switched characters since this load began, the result is stale
                // and is not used to refresh the screen.
                if (_characterID != characterID)
                    return;
                RefreshDeck();
                RefreshPool();
            });
    }

    private void RequestCharacterData(int characterID)
    {
        var skillIDs = GetDistinctSkillIDs(characterID);
        // A character with no skills is reported ready at once, without waiting on an asset load.
        if (skillIDs.Count == 0)
        {
            StudentSkillEvent.Trigger(StudentSkillEventType.CharacterDataReady, characterID, 0, 0, 0, false, null, 0);
            return;
        }

        Singleton<SkillTextureCacheData>.Inst.LoadAsset(
            characterID,
            skillIDs,
            (_) =>
            {
                if (this == null || !IsShow)
                    return;
                StudentSkillEvent.Trigger(StudentSkillEventType.CharacterDataReady, characterID, 0, 0, 0, false, null, 0);
            });
    }

    /// <summary>
    /// One skill as shown in the pool: its rank, level, unlock flag and rarity text.
    /// </summary>
    private class SkillEntry
    {
        public int SkillID;
        public int Rank;
        public int Level;
        public bool IsUnlocked;
        public string Rarity;
    }

    /// <summary>
    /// Fixed at seven base sprites for deck options.
    /// </summary>
    private readonly Sprite[] _deckOptionBaseSprites = new Sprite[7];

    private enum SetFightState
    {
        Drill,
        InBattle,
        ChooseBattle,
        Get,
        Unlock,
        NotUnlock
    }

    private readonly List<SkillCellActor> _poolCells = new List<SkillCellActor>();

    private readonly Dictionary<int, SkillCellActor> _deckCells = new Dictionary<int, SkillCellActor>();

    private int _currentRank = 1;

    private int _renamingDeck = -1;

    private int _replaceFromSlot = -1;

    /// <summary>
    /// Paired with the queue below: the dictionary holds a count per key and the queue keeps the
    /// order keys arrived in.
    /// </summary>
    private readonly Dictionary<int, int> _pendingLevelUpCounts = new Dictionary<int, int>();
    private readonly Queue<int> _pendingLevelUpOrder = new Queue<int>();

    /// <summary>
    /// Original colors used by ApplyDisabledTint, keyed by graphic.
    /// </summary>
    private readonly Dictionary<Graphic, Color> _trialDisabledOriginColors = new Dictionary<Graphic, Color>();

    private readonly Vector3[] _cornerBuffer = new Vector3[4];

    private Vector3 _deckArrowScale = Vector3.one;
    /// <summary>
    /// These three arrays each hold four list slots, which start null and line up by index.
    /// </summary>
    private readonly List<RectTransform>[] _rankLiftTargets = new List<RectTransform>[4];
    private readonly List<float>[] _rankLiftBaseY = new List<float>[4];
    private readonly List<float>[] _rankLiftOnY = new List<float>[4];

    private readonly List<Transform> _deckSlots = new List<Transform>();

    private readonly List<SkillEntry> _skillPool = new List<SkillEntry>();
    private readonly List<SkillInfoBuffTipActor> _buffActors = new List<SkillInfoBuffTipActor>();
    private float _enterTryFightTime = float.MinValue;

    private enum LevelUpShortage
    {
        None,
        Shard,
        Gold
    }
}
