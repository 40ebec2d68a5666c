/*
 * Drives a skill's upgrade panel. Setup loads every level row of the skill, picks the current and
 * next rows, and either shows a maxed state or calls ResetNowInfo to fill in the currency bar,
 * gold cost and upgrade availability. The upgrade actions send a level-up request and set
 * _isSending. HandleSkillLevelUp takes the server reply, plays the level-up animation, and in its
 * completion callback writes the new level and currency back to cached data and refreshes the
 * panel. Whether an upgrade is possible depends on three balances: the skill's own currency, a
 * skill crystal balance chosen by rarity, and gold. Setup must run first, because the other
 * members read the skill rows and IDs it stores.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    internal sealed class SkillInfoUpgradePresenter
    {
        internal bool IsUsing => _isUsing;

        /// <summary>
        /// Looked up on each access, so the text follows the currently loaded localization.
        /// </summary>
        private static string COST_FREE => MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("174");
        private const string EXP_LABEL_MAX   = "MAX";
        private const string GOLD_COIN_KEY   = "0";
        private const int  LOC_KEY_CRYSTAL_CONFIRM_R   = 231;
        private const int  LOC_KEY_CRYSTAL_CONFIRM_SR  = 232;
        private const int  LOC_KEY_CRYSTAL_CONFIRM_SSR = 233;
        /// <summary>
        /// The reply can signal gold exhaustion by either this code or the string below, and
        /// HandleSkillLevelUp checks both before showing the store prompt.
        /// </summary>
        private const int  PACKET_ERR_GOLD_EXHAUSTED = 31;
        private const string ERR_GOLD_EXHAUSTED      = "GoldExhausted";

        private readonly SkillInfoView _view;
        private readonly SkillInfoLevelUpAnimator _animator;

        // Skill data state
        private List<SkillClass> _skillClasses;
        private SkillClass       _skillClassMax;
        private SkillClass       _skillClassNext;
        private SkillClass       _skillClassNow;
        /// <summary>
        /// Skill currency held for this skill and character pair, read in Setup and replaced by
        /// each successful server reply.
        /// </summary>
        private long _currency;
        /// <summary>
        /// Currency needed to go from the current level to the next, taken from the current level's
        /// cost row.
        /// </summary>
        private int  _max;
        private bool _isMax;
        /// <summary>
        /// Gate checked by both upgrade actions, set by ResetNowInfo and by the level-up callback.
        /// </summary>
        private bool _isCanUpgrade;
        private bool _isAtkUp;
        /// <summary>
        /// True when the skill currency alone covers the next level, without any crystals.
        /// </summary>
        private bool _isLevel;
        private bool _isUsing;
        /// <summary>
        /// Blocks a second request while one is pending. It is set when a request is sent and
        /// cleared by Setup and HandleSkillLevelUp.
        /// </summary>
        private bool _isSending;
        /// <summary>
        /// Set by SetTxtCost. When false, the upgrade actions open the gold store prompt instead of
        /// sending anything.
        /// </summary>
        private bool _isGoldCoin = true;

        // Cached at Setup for use in HandleSkillLevelUp callbacks
        private int _characterID;
        private int _skillID;

        internal SkillInfoUpgradePresenter(SkillInfoView view, SkillInfoLevelUpAnimator animator)
        {
            _view     = view;
            _animator = animator;
        }

        // ── Setup ──────────────────────────────────────────────────────────────

        internal void Setup(int characterID, int skillID, SkillEditorType editorType, int currentLevel, int isUsingIndex)
        {
            _isSending      = false;
            _characterID    = characterID;
            _skillID        = skillID;
            _skillClasses   = Singleton<SkillTable>.Inst.FindDataByIDs(skillID);
            // With no rows the method returns, leaving the view and the earlier row fields
            // untouched; only _isSending and the cached IDs have been updated.
            if (_skillClasses == null || _skillClasses.Count == 0) return;

            _skillClassMax  = _skillClasses[_skillClasses.Count - 1];
            _skillClassNow  = null;
            _skillClassNext = null;

            // The item key joins skill and character IDs, so skill 12 on character 3 reads "12-3".
            // In the SkillEditor mode no balance is read.
            _currency = editorType != SkillEditorType.SkillEditor
                ? Singleton<ItemTool>.Inst.GetItem("SkillCurrency", $"{skillID}-{characterID}")
                : 0;

            // Level 0 and the SkillEditor mode both show the max row with a full bar and no
            // upgrade controls. The Use button appears only in TrailEditor mode and only when the
            // skill is not in use.
            if (currentLevel == 0 || editorType == SkillEditorType.SkillEditor)
            {
                _isMax = true;
                _isUsing = isUsingIndex != -1;
                _view.GoBtnUse.SetActive(isUsingIndex == -1 && editorType == SkillEditorType.TrailEditor);
                _view.GoBtnMax.SetActive(false);
                _view.BtnUpgrade.gameObject.SetActive(false);
                _view.GoCost.SetActive(false);
                _view.SetExpFillImmediate(1f);
                _view.SetExpMaskColor(true);
                _view.TxtExp.text = EXP_LABEL_MAX;
                _view.TxtCost.text = "";
                _view.TxtLevel.text = $"LV.{Singleton<StaticData>.Inst.SkillMaxLevel}";
                _skillClassNow = _skillClassMax;
                _view.DisplayInfo(_skillClassMax, characterID, true);
                return;
            }

            // A level at or above the last row's level counts as max, and then no next row is
            // looked for.
            _isMax = currentLevel >= _skillClassMax.SKILL_LEVEL;
            for (int i = 0; i < _skillClasses.Count; i++)
            {
                if (_skillClasses[i].SKILL_LEVEL == currentLevel) _skillClassNow = _skillClasses[i];
                if (!_isMax && _skillClasses[i].SKILL_LEVEL == currentLevel + 1) _skillClassNext = _skillClasses[i];
            }

            _isUsing = isUsingIndex != -1;

            // Use is offered whenever the skill is not in use, and the max button whenever the
            // skill is below max.
            _view.GoBtnUse.SetActive(!_isUsing);
            _view.GoBtnMax.SetActive(!_isMax);

            if (_isMax)
            {
                _view.DisplayInfo(_skillClassNow, characterID, true);
                _view.BtnUpgrade.gameObject.SetActive(false);
                _view.GoCost.SetActive(false);
                _view.SetExpFillImmediate(1f);
                _view.SetExpMaskColor(true);
                _view.TxtExp.text = EXP_LABEL_MAX;
                _view.TxtCost.text = "";
                _view.GoBtnLevelUpAll.SetActive(false);
                return;
            }

            _view.DisplayInfo(_skillClassNow, characterID, false);
            ResetNowInfo();
        }

        /// <summary>
        /// Needs _skillClassNow to be set. It reads the cost row for the current rarity, rank and
        /// level. A missing row means there is no further upgrade, and the panel shows the max
        /// state.
        /// </summary>
        internal void ResetNowInfo()
        {
            _view.DisplayInfo(_skillClassNow, _characterID, false);

            SkillUpLevelData upData = Singleton<SkillUpLevelTable>.Inst.FindDataByID(
                _skillClassNow.RARITY, _skillClassNow.SKILL_RANK, _skillClassNow.SKILL_LEVEL);

            if (upData == null)
            {
                _isMax = true;
                _view.TxtExp.text = EXP_LABEL_MAX;
                _view.TxtCost.text = "";
                _view.GoCost.SetActive(false);
                _view.SetExpFillImmediate(1f);
                _view.SetExpMaskColor(true);
                _view.BtnUpgrade.gameObject.SetActive(false);
                _view.GoBtnMax.SetActive(false);
                _view.GoBtnLevelUpAll.SetActive(false);
                _isCanUpgrade = false;
                return;
            }

            _max = upData.SKILL_CURRENCY;

            // CheckMultipleLevel only toggles the level-up-all button and never changes _isMax.
            CheckMultipleLevel();

            // _isMax can still be true here, from Setup or from an earlier missing cost row, in
            // which case the upgrade controls stay hidden.
            if (_isMax)
            {
                _view.TxtExp.text = EXP_LABEL_MAX;
                _view.TxtCost.text = "";
                _view.GoCost.SetActive(false);
                _view.SetExpFillImmediate(1f);
                _view.SetExpMaskColor(true);
                _view.BtnUpgrade.gameObject.SetActive(false);
                _isCanUpgrade = false;
                return;
            }

            _view.BtnUpgrade.gameObject.SetActive(true);
            _view.TxtExp.text = $"{_currency}/{_max}";
            // Example: 30 of 120 fills a quarter of the bar. A cost of 0 shows an empty bar
            // instead of dividing by zero.
            _view.SetExpFillImmediate(_max > 0 ? (float)_currency / _max : 0f);
            _view.TxtCost.text = upData.GOLD == 0 ? COST_FREE : "x " + Singleton<CurrencyConverter>.Inst.FormatConversion(upData.GOLD, 0);
            // Recolours the cost text and sets _isGoldCoin from the current gold balance.
            SetTxtCost(upData.GOLD);
            _view.GoCost.SetActive(true);

            // The extra effect appears only when the currency exceeds the requirement.
            _view.SelectExpMaxSpine.gameObject.SetActive(_max > 0 && _currency > _max);
            
            _isLevel = _currency >= upData.SKILL_CURRENCY;
            // Crystals only have to cover the shortfall. Example: needing 120 with 90 held and 40
            // crystals gives a shortfall of 30, so an upgrade is possible.
            bool isCrystalEnough = IsCrystalEnough(upData.SKILL_CURRENCY);

            // Gold is not checked here; a gold shortage is handled when the button is pressed,
            // through _isGoldCoin.
            if (_isLevel || isCrystalEnough)
            {
                _isCanUpgrade = true;
                _view.BtnUpgrade.enabled = true;
                _view.ImgUpgrade.sprite = _view.UpgradeUpSprite;
                _view.ImgUpgrade.GetComponent<ButtonScaleEffect>().isInteractable = true;
                _view.GoSpineUpgrade.SetActive(true);
                _view.SetExpMaskColor(true);
                if (_isAtkUp) _view.ImgUpSkillLvUp2TopAtk.gameObject.SetActive(true);
            }
            else
            {
                _isCanUpgrade = false;
                _view.SetExpMaskColor(false);
                _view.ResetSpine();
            }

            // May disable the button again after the branch above enabled it, but never enables
            // it.
            SetUpgradeButtonState(upData);

            // The stat difference is shown only when a next-level row exists.
            if (_skillClassNext != null)
                _view.DisplayUpgradeDelta(_skillClassNow, _skillClassNext, _characterID, _isLevel);
        }

        // ── Network response ───────────────────────────────────────────────────

        internal void HandleSkillLevelUp(SkillUpLvInfo info, CharacterExpTip expTip, MultipleLevelUpView multipleLevelUpView)
        {
            // Cleared before anything else, so another request can be sent whether or not this
            // reply failed.
            _isSending = false;
            // A reply fails on any error code, any error string, or an empty skill list. In that
            // case the input block is removed and only gold exhaustion leads to the store prompt.
            if (info == null || info.e != 0 || !string.IsNullOrEmpty(info.ErrString) ||
                info.UpdataSkills?.Datas == null || info.UpdataSkills.Datas.Count == 0)
            {
                _view.GoBlockUpLevel.SetActive(false);
                if (info != null && (info.e == PACKET_ERR_GOLD_EXHAUSTED || info.ErrString == ERR_GOLD_EXHAUSTED))
                    OnStoreRoomObs().Forget();
                return;
            }

            // Only the first updated skill in the reply is used.
            int sendLevel          = info.UpdataSkills.Datas[0].Level;
            int skillID            = info.UpdataSkills.Datas[0].ID;
            _currency              = info.UpdataSkills.Datas[0].Currency;

            // Asks the server for the current crystal balance, since this upgrade may have spent
            // crystals.
            RequestSkillCrystalBalance();

            if (sendLevel >= _skillClassMax.SKILL_LEVEL)
            {
                _view.BtnUpgrade.gameObject.SetActive(false);
                _view.GoCost.SetActive(false);
            }

            CharacterExpUp expUp  = info.UpdataSkills.Character;
            // An AfterLv of 0 is treated as no character experience change, and the experience tip
            // is left alone.
            if (expUp.AfterLv != 0)
            {
                CharacterLevelClass bef = Singleton<CharacterLevelTable>.Inst.FindDataByID(_characterID, expUp.BeforeLv);
                CharacterLevelClass aft = Singleton<CharacterLevelTable>.Inst.FindDataByID(_characterID, expUp.AfterLv);

                expTip.SetName(_characterID);
                expTip.SetData(expUp.AfterExp, expUp.BeforeExp, expUp.AfterLv, expUp.BeforeLv,
                               expUp.AfterLv != expUp.BeforeLv, bef, aft);
            }

            // Start fill for the animation. Example: a new level whose next step needs 200, with
            // 50 held, starts at 0.25.
            float skillStartT;
            if (sendLevel >= _skillClassMax.SKILL_LEVEL)
            {
                skillStartT = 1f;
                _view.TxtExp.text = EXP_LABEL_MAX;
                _view.SetExpMaskColor(true);
                _view.SelectExpMaxSpine.gameObject.SetActive(false);
            }
            else
            {
                // The row at the new level holds the cost of the following upgrade, which is why
                // it is looked up by sendLevel.
                SkillClass next = _skillClasses?.Find(sc => sc.SKILL_LEVEL == sendLevel);
                SkillUpLevelData nextUpData = next != null
                    ? Singleton<SkillUpLevelTable>.Inst.FindDataByID(next.RARITY, next.SKILL_RANK, next.SKILL_LEVEL)
                    : null;
                int requiredCurrency = nextUpData != null ? nextUpData.SKILL_CURRENCY : 0;
                
                skillStartT          = requiredCurrency > 0 ? Mathf.Clamp01((float)_currency / requiredCurrency) : 0f;

                bool affordable = _currency >= requiredCurrency || IsCrystalEnough(requiredCurrency);
                
                _view.TxtExp.text = $"{_currency}/{requiredCurrency}";
                _view.SetExpMaskColor(affordable);
                _view.SelectExpMaxSpine.gameObject.SetActive(affordable);
            }

            // Falls back to the max row if the new level has no row. The callback runs after the
            // animation, so the cached data and the panel are only updated once it finishes.
            _animator.PlayLevelUp(
                sendLevel, _skillClassNow, _skillClasses?.Find(sc => sc.SKILL_LEVEL == sendLevel) ?? _skillClassMax,
                _skillClassMax, _characterID, _isAtkUp, _isLevel, skillStartT,
                () =>
                {
                    // Stores the new level in the cached skill list and the currency under the
                    // same key Setup reads, so the panel shows the new values when opened again.
                    SkillsObj skillObj = Singleton<CacheData>.Inst.GetSkillObj(_characterID);
                    foreach (SkillsInfo skillsInfo in skillObj.Datas)
                    {
                        if (skillsInfo.ID == skillID)
                        {
                            skillsInfo.Level = sendLevel;
                            Singleton<ItemTool>.Inst.SetItem("SkillCurrency", $"{skillID}-{_characterID}", _currency);
                            break;
                        }
                    }

                    if (sendLevel >= _skillClassMax.SKILL_LEVEL)
                    {
                        _view.ClearUpgradeDelta();
                        _view.TxtExp.text = EXP_LABEL_MAX;

                        _view.BtnUpgrade.gameObject.SetActive(false);
                        _view.GoBtnMax.gameObject.SetActive(false);

                        _view.SetExpFillImmediate(1f);
                        _view.SetExpMaskColor(true);
                        _view.TxtCost.text = "";
                        _view.GoCost.SetActive(false);
                        _view.ResetSpine();
                        _view.GoBtnLevelUpAll.SetActive(false);
                        return;
                    }

                    // Moves _skillClassNow to the new level before its cost row is read.
                    // _skillClassNext changes only if a row exists for the level after it.
                    UpdateSkillClassToLevel(sendLevel);
                    SkillUpLevelData newUp = Singleton<SkillUpLevelTable>.Inst.FindDataByID(
                        _skillClassNow.RARITY, _skillClassNow.SKILL_RANK, _skillClassNow.SKILL_LEVEL);

                    if (newUp != null)
                    {
                        _max = newUp.SKILL_CURRENCY;

                        _view.TxtExp.text = $"{_currency}/{_max}";
                        _view.SetExpFillImmediate(_max > 0 ? (float)_currency / _max : 0f);
                        _view.TxtCost.text = newUp.GOLD == 0 ? COST_FREE : "x " + Singleton<CurrencyConverter>.Inst.FormatConversion(newUp.GOLD, 0);
                        SetTxtCost(newUp.GOLD);

                        _isLevel = _currency >= newUp.SKILL_CURRENCY;
                        bool crystalAffordable = IsCrystalEnough(newUp.SKILL_CURRENCY);

                        _view.SelectExpMaxSpine.gameObject.SetActive(_isLevel || crystalAffordable);
                        if (!(_isLevel || crystalAffordable)) _view.ResetSpine();

                        // Uses the same rule as ResetNowInfo: enough currency alone, or enough
                        // crystals to cover the shortfall.
                        _isCanUpgrade = _isLevel || crystalAffordable;
                        _view.SetExpMaskColor(_isLevel || crystalAffordable);
                        SetUpgradeButtonState(newUp);
                    }

                    CheckMultipleLevel();
                });
        }

        // ── User actions ───────────────────────────────────────────────────────

        internal void UpgradeSkill()
        {
            // The gold check comes before the crystal check. A positive shortfall goes through the
            // crystal confirmation. Example: needing 120 with 90 held sends a request with 30
            // crystals after confirmation, while holding 120 or more sends a plain request.
            if (_isSending || !_isCanUpgrade) return;

            long crystalUsed = _max - _currency;
            if (!_isGoldCoin) { OnStoreRoomObs().Forget(); return; }
            if (crystalUsed > 0) OnCharacterSkillLevelUpUseCrystalAsync().Forget();
            else CharacterSkillLevelUpNormal();
        }

        /// <summary>
        /// Sends a single request with no crystals and true as the third argument, where the
        /// single-level paths pass false.
        /// </summary>
        internal void UpgradeSkillToMax()
        {
            if (_isSending || !_isCanUpgrade) return;

            if (!_isGoldCoin) { OnStoreRoomObs().Forget(); return; }

            _isSending = true;
            _view.GoBlockUpLevel.SetActive(true);

            var upgradeItem = new CharacterSkillLevelUpItem
            {
                SkillID = _skillID,
                Crystal = 0
            };

            Singleton<ClientSend>.Inst.CharacterSkillLevelUp(_characterID, new List<CharacterSkillLevelUpItem> { upgradeItem }, true, "");
            SoundEvent.Trigger(SoundEventType.PlayFX, SceneType.EditorScene, SoundStateType.Skill, "LevelUpSkill");
        }

        internal void OnMultipleLevelUp()
        {
            // Hands the current level, currency and in-use flag to the multi-level view, without
            // waiting for it.
            _view.MultipleLevelUpView.SetData(_skillClasses, _characterID, _skillID, _skillClassNow.SKILL_LEVEL, _currency, _isUsing).Forget();
        }

        /// <summary>
        /// Shows the max row and a full bar without changing any state fields, so UpCallback can
        /// rebuild the current-level view from _skillClassNow.
        /// </summary>
        internal void DownCallback() 
        {
            _view.ClearUpgradeDelta();
            _view.TxtExp.text = EXP_LABEL_MAX;
            _view.SetExpFillImmediate(1f);
            _view.SetExpMaskColor(true);
            _view.TxtLevel.text = $"LV.{Singleton<StaticData>.Inst.SkillMaxLevel}";
            _view.DisplayInfo(_skillClassMax, _characterID, true);
        }

        internal void UpCallback() 
        {
            _view.TxtLevel.text = $"LV.{_skillClassNow.SKILL_LEVEL}";
            ResetNowInfo();
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        private void UpdateSkillClassToLevel(int currentLevel)
        {
            // _skillClassNext is assigned only when a row for the following level exists;
            // otherwise it keeps its previous value.
            if (_skillClasses == null) return;
            for (int i = 0; i < _skillClasses.Count; i++)
            {
                SkillClass sc = _skillClasses[i];
                if (sc.SKILL_LEVEL == currentLevel)      _skillClassNow  = sc;
                if (sc.SKILL_LEVEL == currentLevel + 1)  _skillClassNext = sc;
            }
        }

        /// <summary>
        /// Counts the cost rows, from the current level up, that still fit within cumulative gold
        /// and skill currency totals. Unaffordable rows are skipped, not counted. Example: with
        /// 1000 gold and 300 currency, rows costing (400, 100), (400, 150) and (400, 100) fit
        /// twice, the third failing on gold, so the count is 2. The level-up-all button appears
        /// only for two or more.
        /// </summary>
        private void CheckMultipleLevel()
        {
            if (_skillClasses == null || _skillClassNow == null) return;

            int currentLevel = _skillClassNow.SKILL_LEVEL;
            long goldCurrency = Singleton<ItemTool>.Inst.GetItem("GoldCoin", GOLD_COIN_KEY);
            int totalGold = 0, totalCost = 0, upgradeCount = 0;

            for (int i = 0; i < _skillClasses.Count; i++)
            {
                if (_skillClasses[i].SKILL_LEVEL < currentLevel) continue;
                SkillUpLevelData upData = Singleton<SkillUpLevelTable>.Inst.FindDataByID(
                    _skillClasses[i].RARITY, _skillClasses[i].SKILL_RANK, _skillClasses[i].SKILL_LEVEL);
                if (upData == null) continue;

                if (totalGold + upData.GOLD <= goldCurrency && totalCost + upData.SKILL_CURRENCY <= _currency)
                {
                    upgradeCount++;
                    totalGold += upData.GOLD;
                    totalCost += upData.SKILL_CURRENCY;
                }
            }

            _view.GoBtnLevelUpAll.SetActive(upgradeCount > 1);
        }

        private void CharacterSkillLevelUpNormal()
        {
            _isSending = true;
            _view.GoBlockUpLevel.SetActive(true);

            var upgradeItem = new CharacterSkillLevelUpItem
            {
                SkillID = _skillID,
                Crystal = 0
            };

            Singleton<ClientSend>.Inst.CharacterSkillLevelUp(_characterID, new List<CharacterSkillLevelUpItem> { upgradeItem }, false, "");
            SoundEvent.Trigger(SoundEventType.PlayFX, SceneType.EditorScene, SoundStateType.Skill, "LevelUpSkill");
        }

        /// <summary>
        /// The crystal count is recomputed here, after confirmation, and is 0 if the crystals no
        /// longer cover the shortfall.
        /// </summary>
        private void CharacterSkillLevelUpUseCrystal()
        {
            _isSending = true;
            _view.GoBlockUpLevel.SetActive(true);

            var upgradeItem = new CharacterSkillLevelUpItem
            {
                SkillID = _skillID,
                Crystal = GetSkillCrystalCount()
            };

            Singleton<ClientSend>.Inst.CharacterSkillLevelUp(_characterID, new List<CharacterSkillLevelUpItem> { upgradeItem }, false, "");
            SoundEvent.Trigger(SoundEventType.PlayFX, SceneType.EditorScene, SoundStateType.Skill, "LevelUpSkill");
        }

        /// <summary>
        /// Asks for confirmation; on Confirm it starts the waiting state and opens the gold store.
        /// Cancelling does nothing.
        /// </summary>
        private async UniTaskVoid OnStoreRoomObs()
        {
            var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            var result = await messageBox.ShowSubmitWindowResult(
                "",
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7155"),
                "",
                MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7156"));

            if (result == MessageBox.BoxResult.Confirm)
            {
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                Singleton<UICreationService>.Inst.OpenStore(StoreTarget.BuyGold, null, true);
            }
        }

        private async UniTaskVoid OnCharacterSkillLevelUpUseCrystalAsync()
        {
            // Any rarity other than R or SR uses the SSR message.
            string locKey = _skillClassNow.RARITY switch
            {
                "R"   => LOC_KEY_CRYSTAL_CONFIRM_R.ToString(),
                "SR"  => LOC_KEY_CRYSTAL_CONFIRM_SR.ToString(),
                _     => LOC_KEY_CRYSTAL_CONFIRM_SSR.ToString()
            };

            string message = MonoSingleton<LocalizationMGR>.Inst
                .GetLocalizedString(locKey)
                .Replace("{X}", $"{GetSkillCrystalCount()}");

            var messageBox = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>();
            var result = await messageBox.ShowSubmitWindowResult("", message, "", "");

            // On cancel nothing is sent and _isSending stays false.
            if (result == MessageBox.BoxResult.Confirm)
                CharacterSkillLevelUpUseCrystal();
        }

        private void SetTxtCost(int buyGold)
        {
            _isGoldCoin = true;
            string colorCode = "#000000";
            long gold = Singleton<ItemTool>.Inst.GetItem("GoldCoin", GOLD_COIN_KEY);
            // Gold below the cost, or gold of zero, turns the text red and stops upgrades from
            // sending.
            if (gold == 0 || gold < buyGold)
            {
                colorCode = "#FF0000";
                _isGoldCoin = false;
            }

            if (ColorUtility.TryParseHtmlString(colorCode, out Color color))
                _view.TxtCost.color = color;
        }

        /// <summary>
        /// Disables the upgrade button only when all three balances are zero, or when each one
        /// falls short of its own cost.
        /// </summary>
        private void SetUpgradeButtonState(SkillUpLevelData upData)
        {
            long crystal = GetSkillCrystal();
            long gold = Singleton<ItemTool>.Inst.GetItem("GoldCoin", GOLD_COIN_KEY);

            bool noCurrency = _currency == 0 && crystal == 0 && gold == 0;
            bool insufficient = _currency < upData.SKILL_CURRENCY && crystal < upData.SKILL_CURRENCY && gold < upData.GOLD;
            if (!noCurrency && !insufficient) return;

            _view.BtnUpgrade.enabled = false;
            _view.ImgUpgrade.GetComponent<ButtonScaleEffect>().isInteractable = false;
            _view.GoSpineUpgrade.SetActive(false);
        }

        private void RequestSkillCrystalBalance()
        {
            // Uses the current row's rarity, or the first row's if there is no current row. If the
            // rarity is empty or has no prize entry, no request is sent.
            string rarity = _skillClassNow?.RARITY ?? (_skillClasses?.Count > 0 ? _skillClasses[0].RARITY : "");
            if (string.IsNullOrEmpty(rarity)) return;
            if (!Singleton<PrizeTable>.Inst.PrizesTypeItemDictionary.TryGetValue(rarity, out PrizesTypeItemInput prize)) return;
            Singleton<ClientSend>.Inst.SelfPrizeType(new List<PrizesTypeItemInput> { prize }, "");
        }

        /// <summary>
        /// The shortfall is floored at 0. Example: needing 100 with 130 held makes any crystal
        /// balance enough.
        /// </summary>
        private bool IsCrystalEnough(long required) =>
            GetSkillCrystal() >= Math.Max(0, required - _currency);

        private long GetSkillCrystal()
        {
            if (_skillClassNow == null && _skillClasses == null) return 0;
            string rarity = _skillClassNow?.RARITY ?? (_skillClasses?.Count > 0 ? _skillClasses[0].RARITY : "");
            // Each of R, SR and SSR reads its own crystal item, any other rarity counts as 0, and
            // a negative balance is returned as 0.
            long raw = rarity switch
            {
                "R"   => Singleton<ItemTool>.Inst.GetItem("SkillCrystal", "1"),
                "SR"  => Singleton<ItemTool>.Inst.GetItem("SkillCrystal", "2"),
                "SSR" => Singleton<ItemTool>.Inst.GetItem("SkillCrystal", "3"),
                _     => 0L
            };
            return Math.Max(0, raw);
        }

        /// <summary>
        /// Returns the shortfall only if the crystals cover all of it. Example: needing 120 with 90
        /// held and 50 crystals gives 30; with 20 crystals it gives 0.
        /// </summary>
        private long GetSkillCrystalCount()
        {
            long crystalUsed = _max - _currency;
            long crystalOwned = GetSkillCrystal();
            return crystalUsed > 0 && crystalOwned >= crystalUsed ? crystalUsed : 0;
        }
    }
}
