/*
 * Builds a small debug panel entirely from code that lets a tester enter a monster ID, an optional
 * Lua name and an optional AI ID, then ask the server for a monster-test room through ClientSend.
 * Initialize must run first. It builds the hierarchy under this GameObject, can clone a button or
 * close template, and leaves the panel hidden. ShowCanvas reloads the three fields from
 * PlayerPrefs and refreshes the monster-name and fighter lines. Field text is saved back on
 * end-edit, on close, and just before a fight request. The fight path checks the environment, both
 * IDs and the active skill set before sending, then invokes actionCloseAll.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 客戶端「怪物測試」工具面板：輸入怪物 ID 後開打。
    /// 怪物名稱讀前端怪物表（MonsterTable）即時顯示；Lua／AI 留空時客戶端送 null，代表沿用原本怪物表。
    /// 出戰角色與技能由目前使用中的技能組決定（UserEditorHandler + CharacterRemarkTool）。
    /// 整個面板程式動態生成（Initialize(buttonTemplate)）。
    /// </summary>
    public class QA_MonsterTest : MonoBehaviour
    {
        private const float PANEL_WIDTH = 900f;
        private const float PANEL_HEIGHT = 1000f;
        /// <summary>
        /// ROW_HEIGHT is reused as the input-row height, the fixed button height and the side of
        /// the fallback close button.
        /// </summary>
        private const float ROW_HEIGHT = 100f;
        private const float LABEL_WIDTH = 220f;
        private const float BUTTON_WIDTH = 300f;
        /// <summary>
        /// The number of non-zero skill IDs the active skill set needs, since zero marks an empty
        /// slot. MSG_SKILL_NOT_ENOUGH spells out the same count in its text, so the two must change
        /// together.
        /// </summary>
        private const int MIN_SKILL_COUNT = 8;
        /// <summary>Lua 欄位輸入「-」代表停用該怪物的 Lua 演算。</summary>
        private const string LUA_DISABLE_MARK = "-";
        /// <summary>
        /// PlayerPrefs keys. The raw field text is stored under them, including text that would
        /// fail validation.
        /// </summary>
        private const string PREFS_MONSTER_ID = "QA_MonsterTest_MonsterID";
        private const string PREFS_LUA_NAME = "QA_MonsterTest_LuaName";
        private const string PREFS_AI_ID = "QA_MonsterTest_AiID";

        /// <summary>
        /// Shown as fade tips. TryGetFightSetting hands back the first two as its error text.
        /// </summary>
        private const string MSG_NO_CHARACTER_SET = "未設定出戰角色";
        private const string MSG_SKILL_NOT_ENOUGH = "出戰技能未滿 8 張";
        private const string MSG_MONSTER_ID_INVALID = "請輸入大於 0 的怪物 ID";
        private const string MSG_AI_ID_INVALID = "AI ID 需為整數（留空＝不覆蓋）";
        private const string MSG_ENV_NOT_ALLOWED = "怪物測試只開放 DEV／QA 環境";

        /// <summary>
        /// actionClose runs only from OnClickBack, after the panel has hidden itself.
        /// actionCloseAll runs after a fight request is sent, and this panel does not hide itself
        /// on that path.
        /// </summary>
        public Action actionClose;
        public Action actionCloseAll;

        /// <summary>
        /// When null, CreateButton falls back to building a plain coloured button.
        /// </summary>
        private GameObject _buttonTemplate;
        private Font _font;
        private CanvasGroup _canvasGroup;

        private InputField _inputMonsterID;
        private InputField _inputLuaName;
        private InputField _inputAiID;
        private Text _txtMonsterName;
        private Text _txtFighter;

        /// <summary>
        /// Guards Initialize so a second call does not build a duplicate hierarchy. Arguments
        /// passed to a later call are ignored.
        /// </summary>
        private bool _built;

        public void Initialize(GameObject buttonTemplate, GameObject closeTemplate = null)
        {
            if (_built) { return; }
            _built = true;

            _buttonTemplate = buttonTemplate;
            // The font must be resolved before any Build call, because ApplyText reads _font.
            _font = ResolveFont(buttonTemplate);
            _canvasGroup = EnsureCanvasGroup();

            GameObject panel = BuildPanel();
            BuildHeader(panel, closeTemplate);
            BuildBody(panel.transform);

            // Leaves the freshly built panel both inactive and transparent until ShowCanvas is
            // called.
            HideCanvas();
        }

        public void ShowCanvas()
        {
            gameObject.SetActive(true);
            // Both the GameObject and the CanvasGroup are turned back on, because HideCanvas turns
            // off both.
            SetVisible(true);

            // Reloaded on each show, so the fields match what was saved. The two refreshes then
            // pick up the loaded ID and any change to the skill set made while the panel was
            // hidden.
            LoadPrefs();
            RefreshMonsterName();
            RefreshFighter();
        }

        public void HideCanvas()
        {
            gameObject.SetActive(false);
            SetVisible(false);
        }

        public static bool IsAllowedEnvironment()
        {
            // Returns false when StaticData has no instance. It is public and static, so callers
            // can check it before opening the panel.
            return StaticData.Inst != null
                && (StaticData.Inst.Environment == Environment.DEV || StaticData.Inst.Environment == Environment.QA);
        }

        #region 面板結構

        /// <summary>
        /// A fixed 900×1000 panel centred in the parent, with a dark, nearly opaque background.
        /// </summary>
        private GameObject BuildPanel()
        {
            GameObject panel = NewUINode("Panel", transform);
            RectTransform rect = panel.transform as RectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(PANEL_WIDTH, PANEL_HEIGHT);

            Image bg = panel.AddComponent<Image>();
            bg.color = new Color(0.09f, 0.08f, 0.16f, 0.95f);

            return panel;
        }

        private void BuildHeader(GameObject panel, GameObject closeTemplate)
        {
            GameObject titleNode = NewUINode("txt_Title", panel.transform);
            RectTransform title = titleNode.transform as RectTransform;
            title.anchorMin = new Vector2(0f, 1f);
            title.anchorMax = new Vector2(1f, 1f);
            title.pivot = new Vector2(0.5f, 1f);
            // The title stretches across the top edge, from 10 to 100 units down. The 120-unit
            // right inset keeps it clear of the close button.
            title.offsetMin = new Vector2(24f, -100f);
            title.offsetMax = new Vector2(-120f, -10f);
            ApplyText(titleNode.AddComponent<Text>(), "怪物測試（DEV／QA）", 40, TextAnchor.MiddleLeft);

            BuildCloseButton(panel, closeTemplate);
        }

        private void BuildCloseButton(GameObject panel, GameObject closeTemplate)
        {
            GameObject closeNode;
            // A cloned template keeps its look but loses its Button component, so the ClickEvent
            // set below is the only click handler.
            if (closeTemplate != null)
            {
                closeNode = Instantiate(closeTemplate, panel.transform);
                closeNode.SetActive(true);
                Button closeButton = closeNode.GetComponent<Button>();
                if (closeButton != null) { Destroy(closeButton); }
            }
            else
            {
                closeNode = NewUINode("Button_Close", panel.transform);
                (closeNode.transform as RectTransform).sizeDelta = new Vector2(ROW_HEIGHT, ROW_HEIGHT);
                closeNode.AddComponent<Image>().color = new Color(0.72f, 0.18f, 0.18f, 0.92f);

                GameObject labelNode = NewUINode("Text", closeNode.transform);
                StretchFull(labelNode.transform as RectTransform);
                Text label = labelNode.AddComponent<Text>();
                ApplyText(label, "✕", 48, TextAnchor.MiddleCenter);
                // Turning off raycasts on the ✕ label lets clicks land on the red image behind it.
                label.raycastTarget = false;
            }

            closeNode.name = "Button_Close";
            RectTransform closeRect = closeNode.transform as RectTransform;
            // The button is pinned to the top-right corner and scaled to 0.7. The 100×100 fallback
            // therefore shows as 70×70.
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(1f, 1f);
            closeRect.anchoredPosition = new Vector2(-8f, -4f);
            closeRect.localScale = Vector3.one * 0.7f;

            // An existing ClickEvent from the template is reused rather than doubled. Assigning
            // OnClickCall replaces whatever handler it held.
            ClickEvent clickEvent = closeNode.GetComponent<ClickEvent>();
            if (clickEvent == null) { clickEvent = closeNode.AddComponent<ClickEvent>(); }
            clickEvent.OnClickCall = OnClickBack;
        }

        private void BuildBody(Transform panel)
        {
            GameObject bodyNode = NewUINode("Body", panel);
            RectTransform body = bodyNode.transform as RectTransform;
            StretchFull(body);
            // The body fills the panel with 32-unit margins and a 116-unit top gap, which sits
            // below the title's 100-unit band.
            body.offsetMin = new Vector2(32f, 32f);
            body.offsetMax = new Vector2(-32f, -116f);

            VerticalLayoutGroup layout = bodyNode.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 16f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childControlWidth = true;
            layout.childControlHeight = true;

            _inputMonsterID = CreateInputRow(bodyNode.transform, "怪物 ID *", InputField.ContentType.IntegerNumber);
            // The monster line updates on every keystroke, not just when editing ends.
            _inputMonsterID.onValueChanged.AddListener(delegate { RefreshMonsterName(); });

            _txtMonsterName = CreateInfoText(bodyNode.transform, "txt_MonsterName", 28);

            _inputLuaName = CreateInputRow(bodyNode.transform, "Lua 名稱", InputField.ContentType.Standard);
            _inputAiID = CreateInputRow(bodyNode.transform, "AI ID", InputField.ContentType.IntegerNumber);

            // Each field saves all three values when its edit ends, so a partly filled form
            // survives closing the app.
            _inputMonsterID.onEndEdit.AddListener(delegate { SavePrefs(); });
            _inputLuaName.onEndEdit.AddListener(delegate { SavePrefs(); });
            _inputAiID.onEndEdit.AddListener(delegate { SavePrefs(); });

            Text hint = CreateInfoText(bodyNode.transform, "txt_Hint", 24);
            hint.text = string.Format(
                "Lua／AI 留空＝不覆蓋怪物表；Lua 填「{0}」＝停用 Lua；AI 填 0 也算覆蓋", LUA_DISABLE_MARK);
            hint.color = new Color(1f, 1f, 1f, 0.6f);

            _txtFighter = CreateInfoText(bodyNode.transform, "txt_Fighter", 26);

            GameObject buttonRow = NewUINode("ButtonRow", bodyNode.transform);
            // The row is 120 tall so the 100-tall fixed-size buttons fit with some slack.
            buttonRow.AddComponent<LayoutElement>().preferredHeight = 120f;
            HorizontalLayoutGroup buttonLayout = buttonRow.AddComponent<HorizontalLayoutGroup>();
            buttonLayout.spacing = 40f;
            buttonLayout.childAlignment = TextAnchor.MiddleCenter;
            buttonLayout.childForceExpandWidth = false;
            buttonLayout.childForceExpandHeight = false;
            buttonLayout.childControlWidth = true;
            buttonLayout.childControlHeight = true;

            // 按鈕固定寬 300×高 100：以 LayoutElement 鎖定尺寸，避免過寬或左右相蓋。
            GameObject fightButton = CreateButton(buttonRow.transform, "開打", () => OnClickFight());
            SetFixedSize(fightButton, BUTTON_WIDTH, ROW_HEIGHT);
            GameObject backButton = CreateButton(buttonRow.transform, "關閉", () => OnClickBack());
            SetFixedSize(backButton, BUTTON_WIDTH, ROW_HEIGHT);
        }

        /// <summary>
        /// Setting min and preferred to the same value and flexible to 0 makes a controlling layout
        /// group give exactly this size. Two 300-wide buttons plus 40 spacing take 640 of the
        /// body's 836 width (900 − 2×32).
        /// </summary>
        private static void SetFixedSize(GameObject node, float width, float height)
        {
            LayoutElement element = node.GetComponent<LayoutElement>();
            if (element == null) { element = node.AddComponent<LayoutElement>(); }
            element.minWidth = width;
            element.preferredWidth = width;
            element.flexibleWidth = 0f;
            element.minHeight = height;
            element.preferredHeight = height;
            element.flexibleHeight = 0f;
        }

        /// <summary>
        /// Builds one label-plus-input row. The label is held at 220 wide and the input takes the
        /// rest through flexibleWidth 1. In the 836-wide body that leaves 836 − 220 − 16 = 600 for
        /// the input.
        /// </summary>
        private InputField CreateInputRow(Transform parent, string label, InputField.ContentType contentType)
        {
            GameObject rowNode = NewUINode("Row_" + label, parent);
            rowNode.AddComponent<LayoutElement>().preferredHeight = ROW_HEIGHT;
            HorizontalLayoutGroup rowLayout = rowNode.AddComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 16f;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = true;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;

            GameObject labelNode = NewUINode("txt_Label", rowNode.transform);
            ApplyText(labelNode.AddComponent<Text>(), label, 32, TextAnchor.MiddleLeft);
            LayoutElement labelLayout = labelNode.AddComponent<LayoutElement>();
            labelLayout.minWidth = LABEL_WIDTH;
            labelLayout.preferredWidth = LABEL_WIDTH;
            labelLayout.flexibleWidth = 0f;

            GameObject inputNode = NewUINode("input", rowNode.transform);
            inputNode.AddComponent<Image>().color = new Color(0.16f, 0.15f, 0.26f, 1f);
            inputNode.AddComponent<LayoutElement>().flexibleWidth = 1f;

            GameObject textNode = NewUINode("Text", inputNode.transform);
            RectTransform textRect = textNode.transform as RectTransform;
            StretchFull(textRect);
            // Insets the typed text 16 units from the sides and 4 from the top and bottom of the
            // input background.
            textRect.offsetMin = new Vector2(16f, 4f);
            textRect.offsetMax = new Vector2(-16f, -4f);
            Text inputText = textNode.AddComponent<Text>();
            ApplyText(inputText, "", 32, TextAnchor.MiddleLeft);
            inputText.supportRichText = false;
            // Set after ApplyText, which always sets Overflow, so long input wraps inside the
            // field.
            inputText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The InputField is added only after its Text child exists, and is then linked to it
            // through textComponent.
            InputField inputField = inputNode.AddComponent<InputField>();
            inputField.textComponent = inputText;
            inputField.contentType = contentType;
            inputField.lineType = InputField.LineType.SingleLine;

            return inputField;
        }

        private Text CreateInfoText(Transform parent, string nodeName, int fontSize)
        {
            GameObject node = NewUINode(nodeName, parent);
            // The row height follows the font size. For example, a 28-point line gets 52 units.
            node.AddComponent<LayoutElement>().preferredHeight = fontSize + 24f;
            Text text = node.AddComponent<Text>();
            ApplyText(text, "", fontSize, TextAnchor.MiddleLeft);
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            return text;
        }

        private GameObject CreateButton(Transform parent, string label, Action onClick)
        {
            GameObject buttonNode;
            if (_buttonTemplate != null)
            {
                buttonNode = Instantiate(_buttonTemplate, parent);
                Button templateButton = buttonNode.GetComponent<Button>();
                // As with the close button, the template's Button is removed so that only
                // ClickEvent handles clicks.
                if (templateButton != null) { Destroy(templateButton); }
            }
            else
            {
                buttonNode = NewUINode("Button", parent);
                (buttonNode.transform as RectTransform).sizeDelta = new Vector2(260f, ROW_HEIGHT);
                buttonNode.AddComponent<Image>().color = new Color(0.22f, 0.22f, 0.3f, 1f);

                GameObject labelNode = NewUINode("Text", buttonNode.transform);
                StretchFull(labelNode.transform as RectTransform);
                ApplyText(labelNode.AddComponent<Text>(), "", 30, TextAnchor.MiddleCenter);
            }

            buttonNode.name = "Button_" + label;
            // Templates may be stored inactive, so the clone is activated, and its scale is reset
            // in case the template was scaled.
            buttonNode.SetActive(true);
            buttonNode.transform.localScale = Vector3.one;

            // The label goes onto the first Text found, inactive ones included. A template with no
            // Text keeps no label.
            Text valueText = buttonNode.GetComponentInChildren<Text>(true);
            if (valueText != null) { valueText.text = label; }

            ClickEvent clickEvent = buttonNode.GetComponent<ClickEvent>();
            if (clickEvent == null) { clickEvent = buttonNode.AddComponent<ClickEvent>(); }
            clickEvent.OnClickCall = delegate { if (onClick != null) { onClick(); } };

            return buttonNode;
        }

        #endregion

        #region 操作

        /// <summary>
        /// The checks run in a fixed order: environment, monster ID, AI ID, then the fighter setup.
        /// The first failure shows its tip and returns before anything is saved or sent.
        /// </summary>
        private void OnClickFight()
        {
            if (!IsAllowedEnvironment())
            {
                TipEvent.Trigger(TipEventType.Fade, MSG_ENV_NOT_ALLOWED);
                return;
            }

            // The ID is parsed as a long in the invariant culture. Empty text, "0" and "-5" are
            // all rejected; the IntegerNumber field still allows a leading minus.
            if (!long.TryParse(_inputMonsterID.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long monsterID) || monsterID <= 0)
            {
                TipEvent.Trigger(TipEventType.Fade, MSG_MONSTER_ID_INVALID);
                return;
            }

            // A null aiID means no override. Whitespace-only text counts as empty, while "0"
            // parses to 0 and is sent as an override.
            long? aiID = null;
            string aiText = _inputAiID.text?.Trim();
            if (!string.IsNullOrEmpty(aiText))
            {
                if (!long.TryParse(aiText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedAi))
                {
                    TipEvent.Trigger(TipEventType.Fade, MSG_AI_ID_INVALID);
                    return;
                }
                aiID = parsedAi;
            }

            // May be null, "" or a name; see ResolveLuaName.
            string luaName = ResolveLuaName(_inputLuaName.text);

            if (!TryGetFightSetting(out int characterID, out List<int> skillList, out string error))
            {
                TipEvent.Trigger(TipEventType.Fade, error);
                return;
            }

            // Saves before sending, so the values used for the fight are the ones restored next
            // time.
            SavePrefs();
            ClientSend.Inst.RoomMonsterTest(monsterID, luaName, aiID, characterID, skillList);
            if (actionCloseAll != null) { actionCloseAll(); }
        }

        /// <summary>
        /// Lua 欄位：留空 → null（沿用怪物表）；「-」→ ""（停用）；其餘字串 → 指定演算法名稱。
        /// </summary>
        private static string ResolveLuaName(string raw)
        {
            // " " gives null, " - " gives "", and " boss " gives "boss". Only a trimmed value of
            // exactly "-" disables Lua.
            string trimmed = raw?.Trim();
            if (string.IsNullOrEmpty(trimmed)) { return null; }
            if (trimmed == LUA_DISABLE_MARK) { return ""; }
            return trimmed;
        }

        /// <summary>由目前使用中的技能組推導出戰角色與技能。</summary>
        private static bool TryGetFightSetting(out int characterID, out List<int> skillList, out string error)
        {
            // Defaults are set first, so every early exit leaves out values that the caller can
            // test.
            characterID = 0;
            skillList = null;
            error = "";

            // The character ID is read only when a user remark exists. The skill list comes from
            // the first of that character's shortcut sets marked isUsing; if none is marked, the
            // list stays null.
            if (UserEditorHandler.Inst.GetUserRemark() != null)
            {
                characterID = UserEditorHandler.Inst.FightCharacterID;
                if (CharacterRemarkTool.Inst.GetCharacterRemarkData().Count > 0)
                {
                    RemarkCharacterGetClass characterData = CharacterRemarkTool.Inst.GetCharacterRemarkData(characterID);
                    if (characterData != null)
                    {
                        foreach (RemarkShortCutData shortcut in characterData.SkillDatas)
                        {
                            if (shortcut.isUsing)
                            {
                                skillList = shortcut.SkillList;
                                break;
                            }
                        }
                    }
                }
            }

            // A missing character is reported before any skill shortage is checked.
            if (characterID == 0)
            {
                error = MSG_NO_CHARACTER_SET;
                return false;
            }

            // Counts filled slots only. A 10-slot list with 7 non-zero IDs gives 7 < 8 and fails.
            // Eight non-zero IDs pass, with duplicates counted each time. A null list counts as 0.
            int filledCount = 0;
            if (skillList != null)
            {
                foreach (int skillID in skillList)
                {
                    if (skillID != 0) { filledCount += 1; }
                }
            }

            if (filledCount < MIN_SKILL_COUNT)
            {
                error = MSG_SKILL_NOT_ENOUGH;
                return false;
            }

            return true;
        }

        private void RefreshMonsterName()
        {
            // The listener on the ID field is attached before this Text is created, so the guard
            // covers any call made in between.
            if (_txtMonsterName == null) { return; }

            // An empty or non-positive ID shows the placeholder rather than a lookup error.
            if (!int.TryParse(_inputMonsterID.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int monsterID) || monsterID <= 0)
            {
                _txtMonsterName.text = "怪物：—";
                return;
            }

            // With no MonsterTable instance the lookup yields null, which is reported the same way
            // as an unknown ID.
            MonsterClass monsterData = MonsterTable.Inst?.FindDataByID(monsterID);
            if (monsterData == null)
            {
                _txtMonsterName.text = "怪物：前端怪物表查無此 ID";
                return;
            }

            // MONSTER_NAME is used as a localization key. An empty key, or an empty localized
            // result, is shown as "(未填名稱)" next to the HP.
            string localizedName = string.IsNullOrEmpty(monsterData.MONSTER_NAME)
                ? ""
                : Utility.Localization.LocalizationMGR.Inst.GetLocalizedString(monsterData.MONSTER_NAME);

            _txtMonsterName.text = string.Format("怪物：{0}　HP {1}",
                string.IsNullOrEmpty(localizedName) ? "(未填名稱)" : localizedName, monsterData.MONSTER_HP);
        }

        private void RefreshFighter()
        {
            if (_txtFighter == null) { return; }

            // Reuses TryGetFightSetting, so this line shows the same error the fight button would
            // hit. The skill list itself is discarded.
            if (TryGetFightSetting(out int characterID, out _, out string error))
            {
                _txtFighter.text = string.Format("出戰角色：{0}（使用中的技能組）", characterID);
            }
            else
            {
                _txtFighter.text = "出戰設定：" + error;
            }
        }

        private void LoadPrefs()
        {
            // A missing key loads as an empty field.
            _inputMonsterID.text = PlayerPrefs.GetString(PREFS_MONSTER_ID, "");
            _inputLuaName.text = PlayerPrefs.GetString(PREFS_LUA_NAME, "");
            _inputAiID.text = PlayerPrefs.GetString(PREFS_AI_ID, "");
        }

        private void SavePrefs()
        {
            // The null-coalescing keeps every stored value a string. PlayerPrefs.Save writes the
            // values to disk straight away rather than waiting for the app to quit.
            PlayerPrefs.SetString(PREFS_MONSTER_ID, _inputMonsterID.text ?? "");
            PlayerPrefs.SetString(PREFS_LUA_NAME, _inputLuaName.text ?? "");
            PlayerPrefs.SetString(PREFS_AI_ID, _inputAiID.text ?? "");
            PlayerPrefs.Save();
        }

        private void OnClickBack()
        {
            // Saves first, then hides, and only then notifies the owner, which sees a panel
            // already closed.
            SavePrefs();
            HideCanvas();
            if (actionClose != null) { actionClose(); }
        }

        #endregion

        #region 共用工具

        /// <summary>
        /// Gives every label the same font, white colour and overflow in both directions. Callers
        /// that need wrapping override horizontalOverflow afterwards.
        /// </summary>
        private void ApplyText(Text text, string content, int fontSize, TextAnchor anchor)
        {
            text.text = content;
            text.font = _font;
            text.fontSize = fontSize;
            text.alignment = anchor;
            text.color = Color.white;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
        }

        /// <summary>
        /// Takes the font of the template's first Text, inactive ones included. Otherwise it falls
        /// back to the built-in LegacyRuntime.ttf.
        /// </summary>
        private static Font ResolveFont(GameObject template)
        {
            if (template != null)
            {
                Text templateText = template.GetComponentInChildren<Text>(true);
                if (templateText != null && templateText.font != null)
                {
                    return templateText.font;
                }
            }
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        private static GameObject NewUINode(string nodeName, Transform parent)
        {
            GameObject node = new GameObject(nodeName, typeof(RectTransform));
            // Passing false keeps local values, so the anchors and offsets set afterwards are
            // measured against the parent.
            node.transform.SetParent(parent, false);
            return node;
        }

        private static void StretchFull(RectTransform rect)
        {
            // Null-tolerant because callers pass the result of an `as RectTransform` cast.
            if (rect == null) { return; }
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private void SetVisible(bool visible)
        {
            if (_canvasGroup == null) { _canvasGroup = EnsureCanvasGroup(); }
            // Alpha 0 alone would still catch clicks, so raycasts and interaction are switched
            // along with it.
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable = visible;
        }

        private CanvasGroup EnsureCanvasGroup()
        {
            // Reuses a CanvasGroup already on the object instead of adding a second one.
            CanvasGroup group = GetComponent<CanvasGroup>();
            if (group == null) { group = gameObject.AddComponent<CanvasGroup>(); }
            return group;
        }

        #endregion
    }
}
