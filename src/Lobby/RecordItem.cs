/*
 * Fills one player's row on a battle record: nickname, clamped score, score-tier icon, character
 * art, win/lose background, score change and skill slots. SetPlayerInfo is the single entry point
 * and runs the other steps in order. When a character strip is found on a parent
 * BattleRecordStrips, the full-body image load, vertical offset and flip are skipped. Because the
 * row is reused, asynchronous sprite loads carry a request number and are dropped once a newer
 * call has started, and child nodes looked up by name are cached after the first search.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 戰績頁單一玩家列（自己 / 對手）：角色圖（或條底圖）、暱稱、分數、計分等級圖示、勝負底圖、加減分與技能欄。
    /// </summary>
    public class RecordItem : MonoBehaviour
    {
        private const int ResultTypeWin = 1;

        [FormerlySerializedAs("img_Character")] [SerializeField] private Image _imgCharacter;
        [FormerlySerializedAs("txt_NickName")] [SerializeField] private Text _txtNickName;
        [FormerlySerializedAs("txt_Point")] [SerializeField] private Text _txtPoint;
        [FormerlySerializedAs("txt_ResultType")] [SerializeField] private Text _txtResultType;
        [FormerlySerializedAs("img_winType")] [SerializeField] private GameObject _imgWinType;
        // 勝/負底圖：兩張都設定時 img_winType 常駐並依結果換圖，否則只在勝時顯示 img_winType。
        [SerializeField] private Sprite _winSprite;
        [SerializeField] private Sprite _loseSprite;
        // 本場實際加減分數；正=綠、負=紅。
        [SerializeField] private Text _txtAddPoint;
        // 角色條底圖（由父物件 BattleRecordStrips 提供）與是否取右側版本
        [SerializeField] private Image _imgStrip;
        [SerializeField] private bool _stripRightSide;
        // 找不到條底圖時顯示的全身圖節點；有找到條底圖就把它藏起。
        [SerializeField] private GameObject _fallbackCharacterRoot;
        [SerializeField] private Text _txtCharacterName;

        private static readonly Color32 AddPointPositiveColor = new Color32(16, 222, 0, 255);
        private static readonly Color32 AddPointNegativeColor = new Color32(255, 0, 0, 255);

        // 全身圖需要水平翻轉的角色
        private static readonly HashSet<int> FlipCharacterIDs = new HashSet<int> { 100004, 100007, 100009 };

        // 技能欄節點以名稱在子樹中尋找，避免依賴固定層級。
        private const string NodeSkillLayout = "skillLayout";
        private const string NodeSkillIconBtn = "btn_Icon";
        private const string NodeSkillIcon = "img_avatar_box_1";
        private const string NodeSkillRank = "img_RankType";
        private const string NodeSkillLv = "txt_skillLv";

        // 計分等級圖示節點
        private const string NodeImgPointType = "img_pointType";

        // 每筆技能資料為 {技能ID, 技能等級}
        private const int SkillEntryIdIndex = 0;
        private const int SkillEntryLevelIndex = 1;
        private const int SkillEntryLength = 2;

        // 攻擊型技能的 SKILL_TYPE
        private const int SkillTypeAttack = 10;

        private Transform[] _skillSlots;
        private Transform[] _slotIconBtns;
        private Image[] _slotIcons;
        private Image[] _slotRanks;
        private Text[] _slotLvs;

        private Image _imgPointType;
        private bool _imgPointTypeResolved;

        // 頭頂行號基準：圖示 y = 預製原本的 y + (行號 − 基準) × 每行單位。
        private const float FullBodyHeadTopRowBase = 530f;

        private float _iconDefaultY;
        private bool _iconDefaultYCaptured;

        // 遞增的請求編號，用來丟棄過期的非同步載圖回呼（prefab 會被重複利用）。
        private int _charSpriteReqId;
        private int _skillSpriteReqId;

        public void SetPlayerInfo(UserRecordPlayerInfo info)
        {
            LegacyTextSingleLine.Set(_txtNickName, info.NickName, 18);
            // The displayed score is clamped at zero, but the raw value goes to SetPointTypeIcon,
            // so a Point of -30 shows 0 together with the lowest tier's icon.
            _txtPoint.text = ScoreFormatter.Format(GetPoint(info.Point));
            SetPointTypeIcon(info.Point);

            ApplyCharacterName(info.CharacterID);

            int characterSkin = GetDefaultSkinID(info.CharacterID);
            // The request number is bumped before the strip check, so even on the strip path a
            // full-body load still pending from an earlier use of this row is discarded.
            int reqId = ++_charSpriteReqId;
            if (TryApplyStrip(info.CharacterID))
            {
                SetResultIcon(info.ResultType == ResultTypeWin);
                SetAddPoint(info);
                ApplySkills(info);
                return;
            }

            ResourceService.Inst.GetSkinFullBodySprite(characterSkin.ToString(), sprite =>
            {
                // Ignores the sprite if the image was destroyed or if SetPlayerInfo ran again
                // after this load began.
                if (_imgCharacter == null || reqId != _charSpriteReqId)
                {
                    return;
                }
                _imgCharacter.sprite = sprite;
            });

            var iconRect = _imgCharacter.GetComponent<RectTransform>();
            ApplyIconY(iconRect, characterSkin);

            var iconScale = iconRect.localScale;
            float iconScaleAbs = Mathf.Abs(iconScale.x);
            // Only the sign of x is set and its magnitude is kept, so a scale of 1.2 becomes -1.2
            // for a listed character and 1.2 for any other, and reuse never compounds flips.
            iconScale.x = FlipCharacterIDs.Contains(info.CharacterID) ? -iconScaleAbs : iconScaleAbs;
            iconRect.localScale = iconScale;

            SetResultIcon(info.ResultType == ResultTypeWin);
            SetAddPoint(info);
            ApplySkills(info);
        }

        /// <summary>
        /// Moves the full-body image vertically by the skin's head-top row from FullBodyHeadTop;
        /// skins without a row go back to the prefab's y.
        /// </summary>
        private void ApplyIconY(RectTransform iconRect, int skinID)
        {
            if (iconRect == null)
            {
                return;
            }

            // 第一次採用預製的目前 y 作為基準，之後以此為準疊加偏移。
            if (!_iconDefaultYCaptured)
            {
                _iconDefaultY = iconRect.anchoredPosition.y;
                _iconDefaultYCaptured = true;
            }

            // Starting from the captured y on every call keeps offsets from piling up. Example: a
            // default y of 100, row 550 and 0.5 units per row give 100 + (550 − 530) × 0.5 = 110.
            float targetY = _iconDefaultY;
            float headTopRow;
            if (FullBodyHeadTop.TryGetRow(skinID, out headTopRow))
            {
                targetY += (headTopRow - FullBodyHeadTopRowBase) * FullBodyHeadTop.UnitsPerRow(iconRect);
            }

            Vector2 position = iconRect.anchoredPosition;
            position.y = targetY;
            iconRect.anchoredPosition = position;
        }

        private void SetResultIcon(bool isWin)
        {
            if (_imgWinType == null)
            {
                return;
            }

            if (_winSprite != null && _loseSprite != null)
            {
                var img = _imgWinType.GetComponent<Image>();
                if (img != null)
                {
                    img.sprite = isWin ? _winSprite : _loseSprite;
                }
                _imgWinType.SetActive(true);
                return;
            }

            _imgWinType.SetActive(isWin);
        }

        private void SetAddPoint(UserRecordPlayerInfo info)
        {
            if (_txtAddPoint == null)
            {
                return;
            }

            // The change is the after-score minus the before-score. Going from 1200 to 1185 gives
            // -15, shown as "-15" in red; a gain of 20 shows "+20" in green, because only
            // negatives get a sign from ToString.
            int delta = info.CharacterScore - info.CharacterScoreBefore;
            // No change hides the text instead of showing 0.
            if (delta == 0)
            {
                _txtAddPoint.gameObject.SetActive(false);
                return;
            }

            _txtAddPoint.gameObject.SetActive(true);
            _txtAddPoint.text = delta > 0 ? string.Format("+{0}", delta) : delta.ToString();
            _txtAddPoint.color = delta > 0 ? AddPointPositiveColor : AddPointNegativeColor;
        }

        // img_pointType = 分數對應的計分等級圖示；分數為負時套用起始門檻最低的一階。
        private void SetPointTypeIcon(int score)
        {
            // The lookup runs only once, and the resolved flag stops a missing node from being
            // searched for on every call.
            if (!_imgPointTypeResolved)
            {
                _imgPointType = FindDescendant<Image>(transform, NodeImgPointType);
                _imgPointTypeResolved = true;
            }
            if (_imgPointType == null)
            {
                return;
            }

            ScoreClass row = score >= 0 ? ScoreTable.Inst.FindDataByScore(score) : FindLowestScore();
            string iconName = row != null ? row.SCORE_ICON : string.Empty;
            _imgPointType.sprite = ResourceService.Inst.GetScoreIcon(iconName);
        }

        /// <summary>
        /// Scans every tier for the smallest SCORE_START and skips null entries. On a tie the first
        /// one found stays, and an empty table yields null.
        /// </summary>
        private static ScoreClass FindLowestScore()
        {
            ScoreClass lowest = null;
            foreach (ScoreClass item in ScoreTable.Inst.GetAllScores())
            {
                if (item != null && (lowest == null || item.SCORE_START < lowest.SCORE_START))
                {
                    lowest = item;
                }
            }
            return lowest;
        }

        /// <summary>
        /// Clamps negative scores to 0 for display; other values pass through unchanged.
        /// </summary>
        private int GetPoint(int point)
        {
            if (point < 0)
            {
                point = 0;
            }
            return point;
        }

        /// <summary>
        /// Matches skill entry i to skill slot i in child order. A slot is shown only when entry i
        /// exists and holds at least an ID and a level, so with entries [[501, 3]] and three slots,
        /// slot 0 shows "LV.3" and slots 1 and 2 are hidden. Values past the second in an entry are
        /// ignored.
        /// </summary>
        private void ApplySkills(UserRecordPlayerInfo info)
        {
            EnsureSkillSlots();
            if (_skillSlots == null)
            {
                return;
            }

            var skillIDs = (info != null) ? info.SkillIDs : null;
            // One request number covers every slot in this call, so a later ApplySkills drops all
            // of these icon callbacks together.
            int reqId = ++_skillSpriteReqId;
            for (int i = 0; i < _skillSlots.Length; i++)
            {
                var slot = _skillSlots[i];
                if (slot == null)
                {
                    continue;
                }

                bool isEquippedID = (skillIDs != null) &&
                                    (i < skillIDs.Count) &&
                                    (skillIDs[i] != null) &&
                                    (skillIDs[i].Count >= SkillEntryLength);

                // 未裝備的欄位隱藏
                if (slot.gameObject.activeSelf != isEquippedID)
                {
                    slot.gameObject.SetActive(isEquippedID);
                }
                if (!isEquippedID)
                {
                    continue;
                }

                int skillID = skillIDs[i][SkillEntryIdIndex];
                int skillLevel = skillIDs[i][SkillEntryLevelIndex];

                Transform iconBtn = (i < _slotIconBtns.Length) ? _slotIconBtns[i] : null;
                Image icon = (i < _slotIcons.Length) ? _slotIcons[i] : null;
                // The button node is what gets hidden and shown; if it is absent, the icon's own
                // object is used instead.
                GameObject iconBtnGo = (iconBtn != null) ? iconBtn.gameObject : (icon != null) ? icon.gameObject : null;
                if (icon != null)
                {
                    ApplySkillIconScale(icon, skillID);
                    // 先藏再依資源載入加回，避免 prefab 上的舊圖示在載入尚未完成前閃現
                    if (iconBtnGo != null && iconBtnGo.activeSelf)
                    {
                        iconBtnGo.SetActive(false);
                    }
                    SkillTextureCacheData.Inst.LoadSkillLeftSprite(info.CharacterID, skillID, sprite =>
                    {
                        if (icon == null || reqId != _skillSpriteReqId)
                        {
                            return;
                        }
                        icon.sprite = sprite;
                        // The button comes back only when a sprite actually arrived, so a load
                        // that returns null leaves the slot's icon hidden.
                        if (iconBtnGo != null)
                        {
                            iconBtnGo.SetActive(sprite != null);
                        }
                    });
                }

                // The per-slot arrays are bounds-checked and null-checked one by one, so a slot
                // whose node could not be found just skips that part.
                Image rank = (i < _slotRanks.Length) ? _slotRanks[i] : null;
                if (rank != null)
                {
                    ApplySkillRankType(rank, info.CharacterID, skillID);
                }

                Text lv = (i < _slotLvs.Length) ? _slotLvs[i] : null;
                if (lv != null)
                {
                    lv.text = string.Format("LV.{0}", skillLevel);
                }
            }
        }

        /// <summary>
        /// Builds the slot caches once. Every direct child of the skillLayout node is a slot, and
        /// its button, icon, rank image and level text are found by name inside it, inactive nodes
        /// included. If skillLayout is absent the arrays are empty, ApplySkills loops over nothing,
        /// and the caches are never rebuilt.
        /// </summary>
        private void EnsureSkillSlots()
        {
            if (_skillSlots != null)
            {
                return;
            }

            Transform layout = FindDescendant<Transform>(transform, NodeSkillLayout);

            int slotCount = (layout != null) ? layout.childCount : 0;
            _skillSlots = new Transform[slotCount];
            _slotIconBtns = new Transform[slotCount];
            _slotIcons = new Image[slotCount];
            _slotRanks = new Image[slotCount];
            _slotLvs = new Text[slotCount];

            for (int i = 0; i < slotCount; i++)
            {
                var slot = layout.GetChild(i);
                _skillSlots[i] = slot;
                _slotIconBtns[i] = FindDescendant<Transform>(slot, NodeSkillIconBtn);
                _slotIcons[i] = FindDescendant<Image>(slot, NodeSkillIcon);
                _slotRanks[i] = FindDescendant<Image>(slot, NodeSkillRank);
                _slotLvs[i] = FindDescendant<Text>(slot, NodeSkillLv);
            }
        }

        // 攻擊型技能用角色的攻擊圖示，其餘用防禦圖示；資料不存在時隱藏。
        private void ApplySkillRankType(Image img, int characterID, int skillID)
        {
            if (img == null)
            {
                return;
            }

            SkillClass skill = SkillTable.Inst.FindDataByID(skillID);
            CharacterItem characterItem = ResourceService.Inst.GetCharacterItem(characterID);
            if (skill == null || characterItem == null)
            {
                img.sprite = null;
                img.gameObject.SetActive(false);
                return;
            }

            // A SKILL_TYPE of 10 picks the character's attack sprite and any other type picks the
            // defense sprite; a null sprite hides the image.
            Sprite rankSprite = (skill.SKILL_TYPE == SkillTypeAttack)
                ? characterItem.Sprite_Skill_Attack
                : characterItem.Sprite_Skill_Defense;

            img.sprite = rankSprite;
            img.gameObject.SetActive(rankSprite != null);
        }

        // SSR 技能圖示原尺寸，其餘放大 1.5 倍。
        private void ApplySkillIconScale(Image icon, int skillID)
        {
            if (icon == null)
            {
                return;
            }

            SkillClass skill = SkillTable.Inst.FindDataByID(skillID);
            // An unknown skill ID falls into the enlarged case. The scale is set outright on all
            // three axes, so repeated calls never compound.
            float iconScale = (skill != null && skill.RARITY == "SSR") ? 1f : 1.5f;
            icon.rectTransform.localScale = new Vector3(iconScale, iconScale, iconScale);
        }

        // 由父物件 BattleRecordStrips 取角色條底圖；取不到時顯示全身圖 fallback 並回傳 false。
        private bool TryApplyStrip(int characterId)
        {
            // Without a strip image reference nothing is toggled and the full-body path runs.
            if (_imgStrip == null)
            {
                return false;
            }

            // The search includes inactive parents. If there is no BattleRecordStrips, or no strip
            // for this character and side, the strip image is hidden and the fallback is shown.
            BattleRecordStrips strips = GetComponentInParent<BattleRecordStrips>(true);
            Sprite strip = (strips != null) ? strips.Get(characterId, _stripRightSide) : null;
            _imgStrip.gameObject.SetActive(strip != null);
            if (_fallbackCharacterRoot != null)
            {
                _fallbackCharacterRoot.SetActive(strip == null);
            }
            if (strip == null)
            {
                return false;
            }

            _imgStrip.sprite = strip;
            return true;
        }

        private void ApplyCharacterName(int characterId)
        {
            if (_txtCharacterName == null)
            {
                return;
            }

            CharacterClass character = CharacterTable.Inst.FindDataByID(characterId);
            // Only a positive CHARACTERS_NAME_ID is used, as a decimal-string localization key;
            // otherwise the name is cleared so a reused row drops the previous character's name.
            _txtCharacterName.text = (character != null && character.CHARACTERS_NAME_ID > 0)
                ? LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", character.CHARACTERS_NAME_ID))
                : string.Empty;
        }

        // 取角色的第一個皮膚；沒有皮膚資料時直接以 characterID 為預設值。
        internal static int GetDefaultSkinID(int characterID)
        {
            CharacterClass character = CharacterTable.Inst.FindDataByID(characterID);
            if (character != null && character.CHARACTERS_SKINS != null && character.CHARACTERS_SKINS.Count > 0)
            {
                return character.CHARACTERS_SKINS[0];
            }

            return characterID;
        }

        /// <summary>
        /// Walks the subtree, root and inactive nodes included, and returns the component T from
        /// the first node whose name matches. If that node lacks T, the result is null even when a
        /// later node with the same name has one.
        /// </summary>
        private static T FindDescendant<T>(Transform root, string childName) where T : Component
        {
            if (root == null)
            {
                return null;
            }

            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == childName)
                {
                    return transforms[i].GetComponent<T>();
                }
            }

            return null;
        }
    }
}
