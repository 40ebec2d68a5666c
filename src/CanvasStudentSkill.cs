/*
 * A Unity UI controller for a student skill screen, listening for skill, lobby character, lobby,
 * back, store and base-service events. InitializeUI is the entry point. It looks up and caches
 * scene nodes by the name constants declared here, records baseline values such as the deck arrow
 * scale and the full-body Spine anchored position, and wires the buff, skill-type and experience
 * tips. It then builds the upgrade effect, pre-creates one skill cell per deck slot and sets up
 * the card pool and store purchase facade, and finally hides the canvas. Lookups that find no node
 * leave their field null, and later steps check for null before use.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Lobby;
using BaseService;
using SuperScrollView;
using Utility;
using Utility.Event;
using Utility.Other;
using Spine;
using Spine.Unity;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Firebase.Analytics;
using UnityEngine.U2D;

/// <summary>
/// 學員技能...
/// </summary>
public partial class CanvasStudentSkill : BaseUIController,
    IEventListener<StudentSkillEvent>,
    IEventListener<LobbyCharacterEvent>,
    IEventListener<LobbyEvent>,
    IEventListener<BackEvent>,
    IEventListener<StoreEvent>,
    IEventListener<BaseServiceEvent>
{
    #region Constants

    /// <summary>卡牌階位數量。</summary>
    private const int RANK_COUNT = 4;

    /// <summary>各卡牌階位的卡槽數（依序 1-4 階）。</summary>
    private static readonly int[] RANK_SLOT_COUNT = { 3, 3, 4, 5 };

    /// <summary>牌組數量。</summary>
    private const int DECK_GROUP_COUNT = 6;

    /// <summary>試打牌組數。</summary>
    private const int TRIAL_DECK_GROUP_COUNT = 3;

    /// <summary>技能最大等級。</summary>
    private const int MAX_SKILL_LEVEL = 10;

    /// <summary>按鈕點擊防連擊間距（秒）。</summary>
    private const float CLICK_INTERVAL = 0.3f;

    /// <summary>無選取。</summary>
    private const int NO_SELECTION = 0;

    /// <summary>學院幣 key。</summary>
    private const string GOLD_COIN_KEY = "0";

    /// <summary>SelfInfo 回應的 reconnect key。</summary>
    public const string SELF_INFO_RECONNECT_KEY = "StudentSkillReconnect";

    /// <summary>SkillList 回應的 reconnect key。</summary>
    private const string SKILL_LIST_RECONNECT_KEY = "StudentSkillReconnect";

    #endregion

    #region Mapping Constants

    /// <summary>Δ 值顯示格式。</summary>
    private const string DELTA_FORMAT = "{0} <color=#4CC94C>+{1}</color>";

    /// <summary>Δ 值顯示（含符號）。</summary>
    private const string DELTA_SIGNED_FORMAT = "{0} <color=#4CC94C>{1}</color>";

    /// <summary>連段數值 Δ 顯示（例：45+13 x3）。</summary>
    private const string MULTI_HIT_DELTA_FORMAT = "{0}<color=#4CC94C>+{1}</color> x{2}";

    /// <summary>服務端腳色數值縮放。</summary>
    private const float CHARACTER_VALUE_SCALE = 100f;

    /// <summary>服務端效果基礎值縮放。</summary>
    private const float BASE_VALUE_SCALE = 10000f;

    /// <summary>服務端抗破防數值縮放。</summary>
    private const float BREAK_VALUE_SCALE = 100f;

    /// <summary>抗破防顯示上限。</summary>
    private const float ANTI_BREAK_MAX_DISPLAY = 99f;

    /// <summary>無上限文字。</summary>
    private const string UNCAPPED_TEXT = "∞";

    /// <summary>取整數格式。</summary>
    private const string INT_FORMAT = "0";

    #endregion

    #region Type Chip Constants

    /// <summary>類型標籤底色飽和度。</summary>
    private const float CHIP_BG_SATURATION = 0.11f;

    /// <summary>類型標籤底色明度。</summary>
    private const float CHIP_BG_VALUE = 0.99f;

    /// <summary>類型標籤文字飽和度。</summary>
    private const float CHIP_LABEL_SATURATION = 0.49f;

    /// <summary>類型標籤文字明度。</summary>
    private const float CHIP_LABEL_VALUE = 0.76f;

    /// <summary>稀有度 R 文字色（青藍）。</summary>
    private const string CHIP_HEX_RARITY_R = "#bbedff";

    /// <summary>稀有度 SR 文字色（淡紫）。</summary>
    private const string CHIP_HEX_RARITY_SR = "#d4b7ff";

    /// <summary>稀有度 SSR 文字色（淡黃）。</summary>
    private const string CHIP_HEX_RARITY_SSR = "#ffe96c";

    /// <summary>效果類型「攻擊」文字色。</summary>
    private const string CHIP_HEX_TYPE_ATTACK = "#ffb7b7";

    /// <summary>效果類型「回復」文字色。</summary>
    private const string CHIP_HEX_TYPE_HEAL = "#8cff9c";

    /// <summary>效果類型「護盾」文字色。</summary>
    private const string CHIP_HEX_TYPE_SHIELD = "#efd2bb";

    /// <summary>效果類型「強化護盾/護盾升級」文字色。</summary>
    private const string CHIP_HEX_TYPE_RAISE = "#bbedff";

    /// <summary>效果類型「屹立護盾」文字色。</summary>
    private const string CHIP_HEX_TYPE_STAND = "#bbd1ff";

    /// <summary>稀有度 R 本地化 key。</summary>
    private const string LOC_KEY_RARITY_R = "105";

    /// <summary>稀有度 SR 本地化 key。</summary>
    private const string LOC_KEY_RARITY_SR = "106";

    /// <summary>稀有度 SSR 本地化 key。</summary>
    private const string LOC_KEY_RARITY_SSR = "107";

    /// <summary>效果類型「攻擊」本地化 key。</summary>
    private const string LOC_KEY_TYPE_ATTACK = "108";

    /// <summary>效果類型「回復」本地化 key。</summary>
    private const string LOC_KEY_TYPE_HEAL = "111";

    /// <summary>效果類型「護盾」本地化 key。</summary>
    private const string LOC_KEY_TYPE_SHIELD = "110";

    /// <summary>效果類型「強化護盾/護盾升級」本地化 key。</summary>
    private const string LOC_KEY_TYPE_RAISE = "109";

    /// <summary>效果類型「屹立護盾」本地化 key。</summary>
    private const string LOC_KEY_TYPE_STAND = "51";

    /// <summary>標題「攻擊類」本地化 key。</summary>
    private const string LOC_KEY_TITLE_ATTACK = "84";

    /// <summary>標題「回復類」本地化 key。</summary>
    private const string LOC_KEY_TITLE_HEAL = "85";

    /// <summary>標題「護盾類」本地化 key。</summary>
    private const string LOC_KEY_TITLE_SHIELD = "86";

    /// <summary>標題「強化護盾/護盾升級」本地化 key。</summary>
    private const string LOC_KEY_TITLE_RAISE_SHIELD = "87";

    /// <summary>標題「屹立護盾」本地化 key。</summary>
    private const string LOC_KEY_TITLE_STAND_SHIELD = "50";

    /// <summary>標題「詠唱」本地化 key。</summary>
    private const string LOC_KEY_TITLE_CAST = "88";

    /// <summary>標題「飛行」本地化 key。</summary>
    private const string LOC_KEY_TITLE_FLIGHT = "89";

    /// <summary>標題「打斷」本地化 key。</summary>
    private const string LOC_KEY_TITLE_INTERRUPT = "90";

    /// <summary>標題「抗破防」本地化 key。</summary>
    private const string LOC_KEY_TITLE_ANTI_BREAK = "91";

    /// <summary>「即時傷害」本地化 key。</summary>
    private const string LOC_KEY_INSTANT_HIT = "93";

    /// <summary>「詠唱瞬發」本地化 key。</summary>
    private const string LOC_KEY_INSTANT_CAST = "94";

    /// <summary>
    /// Localization key for the duration column title; the STATIC_TEXTS table reuses it for the
    /// Text_Duration node.
    /// </summary>
    private const string LOC_KEY_TITLE_DURATION = "8411"; // 時間欄「持續時間」
    /// <summary>
    /// Literal text kept next to the duration key, matching the key's title.
    /// </summary>
    private const string DURATION_FALLBACK = "持續時間"; // 本地化遺失時的顯示 fallback

    /// <summary>無持續型效果的時間欄顯示文字。</summary>
    private const string NO_DURATION_TEXT = "—";

    /// <summary>最少卡牌數本地化 key。</summary>
    private const string LOC_KEY_MIN_CARDS = "4";

    #endregion

    #region Fight Guard

    /// <summary>試戰入場防重送逾時（秒）。</summary>
    private const float TRY_FIGHT_GUARD_TIMEOUT = 5f;

    #endregion

    #region Display Helper Constants

    /// <summary>階位顯示文字格式（例：「RANK 1」）。</summary>
    private const string RANK_CHIP_FORMAT = "RANK {0}";

    /// <summary>秒級數值格式。</summary>
    private const string SECOND_FORMAT = "{0:0.##}s";

    /// <summary>秒級純數字格式。</summary>
    private const string SECOND_NUMBER_FORMAT = "0.##";

    /// <summary>等級格式（例：Lv.5）。</summary>
    private const string LEVEL_FORMAT = "Lv.{0}";

    /// <summary>毫秒轉秒。</summary>
    private const float MS_TO_SECOND = 1000f;

    /// <summary>被動技能圖標 key 格式。</summary>
    private const string PASSIVE_ICON_FORMAT = "character_passive_{0}";

    /// <summary>角色 ID 取餘基數。</summary>
    private const int CHARACTER_ID_MOD_BASE = 1000;

    /// <summary>被動技能標題格式。</summary>
    private const string PASSIVE_TITLE_FORMAT = "{0}｜{1}";

    /// <summary>被動技能區塊最小高度。</summary>
    private const float PASSIVE_MIN_HEIGHT = 235f;

    /// <summary>被動技能區塊底部留白。</summary>
    private const float PASSIVE_BOTTOM_PADDING = 26f;

    /// <summary>選取卡牌時捲動動畫時長（秒）。</summary>
    private const float SCROLL_PUSH_DURATION = 0.3f;

    #endregion

    #region Localization Keys

    /// <summary>HP 文字本地化 key。</summary>
    private const string LOCALIZATION_KEY_HP = "17";

    /// <summary>金幣不足提示訊息 key。</summary>
    private const string LOCALIZATION_KEY_GOLD_TIP = "7155";

    /// <summary>金幣購買確認訊息 key。</summary>
    private const string LOCALIZATION_KEY_GOLD_CONFIRM = "7156";

    /// <summary>金幣不足視窗標題（空白，如其他確認視窗）。</summary>
    private const string TITLE_STUDENT_SKILL_LEVEL_UP = "";

    /// <summary>出戰按鈕本地化 key。</summary>
    private const string LOC_KEY_SET_FIGHT = "8179";

    /// <summary>出戰中按鈕本地化 key。</summary>
    private const string LOC_KEY_IN_BATTLE = "13";

    /// <summary>購買按鈕本地化 key。</summary>
    private const string LOC_KEY_BUY = "7154";

    /// <summary>修練按鈕本地化 key。</summary>
    private const string LOC_KEY_DRILL = "212";

    /// <summary>取得按鈕本地化 key：主線關卡。</summary>
    private const string LOC_KEY_GET_FROM_STORY = "8381";

    /// <summary>取得按鈕本地化 key：試戰關卡。</summary>
    private const string LOC_KEY_GET_FROM_FIRST_RESERVE = "8382";

    /// <summary>取得按鈕本地化 key：活動內容。</summary>
    private const string LOC_KEY_GET_FROM_EVENT = "8383";

    /// <summary>取得 fallback（本地化遺失時）。</summary>
    private const string FALLBACK_GET = "取得";

    /// <summary>試打按鈕本地化 key。</summary>
    private const string LOC_KEY_FREE = "174";

    /// <summary>額度不足訊息本地化 key。</summary>
    private const string LOC_KEY_CURRENCY_NOT_ENOUGH = "45";

    /// <summary>資源不足本地化 key。</summary>
    private const string LOC_KEY_RESOURCE_NOT_ENOUGH = "8324";

    /// <summary>技能碎片不足提示本地化 key。</summary>
    private const string LOC_KEY_SHARD_NOT_ENOUGH = "8413";

    /// <summary>技能碎片不足 fallback 文字（本地化遺失時）。</summary>
    private const string FALLBACK_SHARD_NOT_ENOUGH = "技能碎片不足";

    /// <summary>學員技能介面 remark context：預設技能。</summary>
    private const string REMARK_CONTEXT_DEFAULT_SKILL = "StudentSkillDefault";

    /// <summary>購買確認訊息本地化 key。</summary>
    private const string LOC_KEY_PURCHASE_CONFIRM = "161";

    /// <summary>腳色購買來源 key。</summary>
    private const string PURCHASE_SOURCE_KEY = "InfoBuyCharacter";

    /// <summary>腳色購買來源 key（Select 介面進入）。</summary>
    private const string PURCHASE_SELECT_SOURCE_KEY = "StudentSkillBuyCharacter";

    /// <summary>Google 登入提供者類型。</summary>
    private const string PROVIDER_GOOGLE = "google";

    /// <summary>前往主線取得技能本地化 key。</summary>
    private const string LOC_KEY_GO_MAIN_STORY = "8374";

    /// <summary>靜態文字 staticId 與本地化 key。</summary>
    private static readonly (string nodeName, string key)[] STATIC_TEXTS =
    {
        ("Text_Description", "6"),
        ("Text_Duration", LOC_KEY_TITLE_DURATION),
        ("Text_Break", "50"),
        ("Text_Hit", "54"),
        ("Text_AntiBreak", "5"),
        ("Text_Mode", "9997"),
        ("Text_Element_Title", "8"),
        ("ContextRemark_StudentSkillDefault", "10011"),
    };

    /// <summary>被動技能區塊標題本地化 key。</summary>
    private const string LOC_KEY_PASSIVE = "8396";

    /// <summary>被動技能區塊標題 fallback（本地化遺失時）。</summary>
    private const string FALLBACK_PASSIVE = "被動技能";

    /// <summary>新增靜態文字。</summary>
    private static readonly (string nodeName, string key, string fallback)[] NEW_STATIC_TEXTS =
    {
        ("Text_GetFrom", LOC_KEY_GET_FROM_STORY, LOC_KEY_GET_FROM_STORY),
        ("Text_IconHint", LOC_KEY_GO_MAIN_STORY, LOC_KEY_GO_MAIN_STORY),
    };
    #endregion

    #region Deck Name Rename Constants

    /// <summary>牌組編號與牌組名 Code 的換算偏移。</summary>
    private const int DECK_NAME_CODE_OFFSET = 5;

    /// <summary>牌組名未設定時的 Code。</summary>
    private const int UNSET_NAME_CODE = -1;

    /// <summary>牌組名最大寬度。</summary>
    private const int DECK_NAME_MAX_WIDTH = 12;

    /// <summary>牌組名最大字元數。</summary>
    private const int DECK_NAME_MAX_CHARS = 12;

    /// <summary>改名輸入欄 X 位移。</summary>
    private const float DECK_RENAME_INPUT_SHIFT_X = -32f;

    #endregion

    #region Spine Key Constants

    /// <summary>角色全身 Spine Key 格式（`{角色碼}_FullBody`）。</summary>
    private const string SPINE_KEY_FORMAT = "{0}_FullBody";

    /// <summary>預設循環動畫候選清單。</summary>
    private static readonly string[] SPINE_IDLE_CANDIDATES = { "animation", "idle" };

    /// <summary>角色 Spine 的 SkeletonGraphic UI 路徑。</summary>
    private const string UI_SPINE_CHARACTER = "spine_Character";

    /// <summary>各角色 Spine 顯示位置微調（鍵=角色編號，anchoredPosition 偏移）。</summary>
    private static readonly Dictionary<int, Vector2> CHARACTER_SPINE_OFFSET = new Dictionary<int, Vector2>
    {
        { 3100, new Vector2(60f, 0f) },
    };

    #endregion

    #region UI Token Constants

    /// <summary>牌庫選單遮罩路徑。</summary>
    private const string UI_DECK_POPUP_MASK = "obj_DeckPopupMask";

    /// <summary>階位頁簽選中態上移量。</summary>
    private const float RANK_TAB_LIFT = 12f;

    /// <summary>選中態文字 Y 位置。</summary>
    private const float RANK_TAB_LABEL_ON_Y = 70f;

    /// <summary>頁簽升降補間時長（秒）。</summary>
    private const float RANK_TAB_LIFT_DURATION = 0.15f;

    /// <summary>升級按鈕暗色。</summary>
    private static readonly Color LEVEL_UP_DIM_COLOR = new Color(0.5f, 0.5f, 0.5f, 1f);

    /// <summary>試打模式停用按鈕色調。</summary>
    private static readonly Color TRIAL_DISABLED_TINT = new Color(0.5f, 0.5f, 0.5f, 1f);

    /// <summary>試打模式停用的按鈕。</summary>
    private static readonly string[] TRIAL_DISABLED_BUTTONS = { UI_BTN_EMOJI, UI_BTN_SKIN };

    /// <summary>按鈕文字節點後綴。</summary>
    private const string BUTTON_LABEL_SUFFIX = "_Label";

    /// <summary>區塊路徑。</summary>
    private const string UI_SECTION_DETAIL = "SectionSkillDetail";

    /// <summary>
    /// Node name of the left scroll area; InitializeUI reads its ScrollRect into _scrollBody.
    /// </summary>
    private const string UI_SCROLL_BODY = "ScrollView_Body";

    /// <summary>
    /// Node name of the background image.
    /// </summary>
    private const string UI_IMG_BACKGROUND = "img_background";

    /// <summary>
    /// Node name of the deck section.
    /// </summary>
    private const string UI_SECTION_DECK = "SectionDeck";

    /// <summary>
    /// Node name of the skill pool section.
    /// </summary>
    private const string UI_SECTION_POOL = "SectionSkillPool";

    /// <summary>
    /// Node name of the deck list popup; InitializeUI caches it into _popupDeckList before
    /// CacheDeckPopup runs.
    /// </summary>
    private const string UI_POPUP_DECK = "Popup_DeckList";

    /// <summary>牌組選擇按鈕路徑。</summary>
    private const string UI_DECK_SELECT = "btn_DeckSelect";

    /// <summary>
    /// Node name of the text label on the deck select button.
    /// </summary>
    private const string UI_DECK_SELECT_LABEL = "btn_DeckSelect_Label";

    /// <summary>
    /// Node name of the deck arrow; its localScale is captured once during InitializeUI.
    /// </summary>
    private const string UI_DECK_ARROW = "img_DeckArrow";

    /// <summary>牌組改名輸入欄路徑。</summary>
    private const string UI_INPUT_DECK_RENAME = "input_DeckRename";

    /// <summary>
    /// Node name of the edit-deck button, which InitializeUI deactivates.
    /// </summary>
    private const string UI_BTN_EDIT_DECK = "btn_EditDeckSkill";

    /// <summary>技能池區路徑。</summary>
    private const string UI_POOL_CONTENT = "Content_Pool";

    /// <summary>切換角色按鈕路徑。</summary>
    private const string UI_PREV_CHAR = "btn_PrevChar";

    /// <summary>
    /// Node name of the next-character button, the counterpart of UI_PREV_CHAR.
    /// </summary>
    private const string UI_NEXT_CHAR = "btn_NextChar";

    /// <summary>技能詳情區動作按鈕路徑。</summary>
    private const string UI_ACTION_LAYOUT = "ActionLayout";

    /// <summary>
    /// Emoji button node name; it is also listed in TRIAL_DISABLED_BUTTONS.
    /// </summary>
    private const string UI_BTN_EMOJI = "btn_Emoji";

    /// <summary>
    /// Node name of the trial button.
    /// </summary>
    private const string UI_BTN_TRIAL = "btn_Trial";

    /// <summary>
    /// Skin button node name; it is also listed in TRIAL_DISABLED_BUTTONS.
    /// </summary>
    private const string UI_BTN_SKIN = "btn_Skin";

    /// <summary>
    /// Node name of the set-fight button.
    /// </summary>
    private const string UI_BTN_SET_FIGHT = "btn_SetFight";

    /// <summary>
    /// Node name of the set-fight label; its starting font size is stored in
    /// _setFightLabelFontSize.
    /// </summary>
    private const string UI_BTN_SET_FIGHT_LABEL = "btn_SetFight_Label";

    /// <summary>
    /// Node name of the close button.
    /// </summary>
    private const string UI_BTN_CLOSE = "btn_CloseView";

    /// <summary>
    /// Node names of the skill action buttons; InitializeUI caches the level-up, change, use,
    /// practice and max-preview buttons from these names.
    /// </summary>
    private const string UI_BTN_LEVEL_UP = "btn_LevelUp";

    /// <summary>
    /// Node name of the change-skill button.
    /// </summary>
    private const string UI_BTN_CHANGE_SKILL = "btn_ChangeSkill";

    /// <summary>
    /// Node name of the use-skill button.
    /// </summary>
    private const string UI_BTN_USE_SKILL = "btn_UseSkill";

    /// <summary>
    /// Node name of the practice button.
    /// </summary>
    private const string UI_BTN_PRACTICE = "btn_Practice";

    /// <summary>
    /// Node name of the max-preview button.
    /// </summary>
    private const string UI_BTN_MAX_PREVIEW = "btn_MaxPreview";

    /// <summary>
    /// Node name of the cost text on the level-up button, cached into _txtCost.
    /// </summary>
    private const string UI_TXT_COST = "txt_Cost";
    /// <summary>升級按鈕金幣圖示群組路徑。</summary>
    private const string UI_LAYOUT_COIN = "layoutCoin";

    #endregion

    #region Upgrade Button Layout Constants

    /// <summary>升級按鈕文字區路徑。</summary>
    private const string UI_BTN_LEVEL_UP_LABEL = "btn_LevelUp_Label";

    /// <summary>左右留白像素。</summary>
    private const float LEVEL_UP_SIDE_PADDING = 40f;

    /// <summary>圖示與文字的固定間距。</summary>
    private const float LEVEL_UP_ROW_GAP = 12f;

    /// <summary>兩行模式內文相對金額列的上移量。</summary>
    private const float LEVEL_UP_LINE_OFFSET = 18f;

    /// <summary>兩行模式內文字高。</summary>
    private const int LEVEL_UP_TWO_LINE_LABEL_FONT_SIZE = 30;

    /// <summary>兩行模式金額列字高。</summary>
    private const int LEVEL_UP_TWO_LINE_COST_FONT_SIZE = 28;

    /// <summary>單行換雙行的字高下限。</summary>
    private const int LEVEL_UP_LABEL_MIN_FONT_SIZE = 20;
    #endregion

    #region Set Fight Button Layout Constants

    /// <summary>出戰按鈕價格列路徑。</summary>
    private const string UI_LAYOUT_PRICE = "layoutPrice";

    /// <summary>貨幣圖示路徑。</summary>
    private const string UI_IMG_PRICE_ICON = "img_PriceIcon";

    /// <summary>金額路徑。</summary>
    private const string UI_TXT_PRICE = "txt_Price";

    /// <summary>貨幣 Paid 圖示（學院石）sprite 名。</summary>
    private const string ITEM_ICON_DIAMOND = "system_item_paid_diamond";

    /// <summary>貨幣 Gold 圖示（學院幣）sprite 名。</summary>
    private const string ITEM_ICON_GOLD = "system_item_coin1";

    /// <summary>出戰按鈕文字與價格列間距（px）。</summary>
    private const float SET_FIGHT_PRICE_GAP = 10f;

    /// <summary>出戰按鈕文字字號下限。</summary>
    private const int SET_FIGHT_LABEL_MIN_FONT_SIZE = 24;

    #endregion

    #region Skill Detail UI Constants

    /// <summary>技能名稱文字路徑。</summary>
    private const string UI_TXT_SKILL_NAME = "txt_SkillName";

    /// <summary>技能說明文字路徑。</summary>
    private const string UI_TXT_DESCRIPTION = "txt_Description";

    /// <summary>階位 / 稀有度 / 類型 標籤路徑。</summary>
    private const string UI_CHIP_RANK = "chip_Rank_Label";

    /// <summary>
    /// Text node names for the rarity and skill-type chips; the matching _BG names point to the
    /// chip backgrounds.
    /// </summary>
    private const string UI_CHIP_RARITY = "chip_Rarity_Label";

    /// <summary>
    /// Node name of the skill-type chip text.
    /// </summary>
    private const string UI_CHIP_SKILL_TYPE = "chip_SkillType_Label";

    /// <summary>
    /// Node name of the rarity chip background.
    /// </summary>
    private const string UI_CHIP_RARITY_BG = "chip_Rarity";

    /// <summary>
    /// Node name of the skill-type chip background.
    /// </summary>
    private const string UI_CHIP_SKILL_TYPE_BG = "chip_SkillType";

    /// <summary>類型標籤說明浮層路徑。</summary>
    private const string UI_SKILL_TYPE_TIP = "SkillType_Tip";

    /// <summary>
    /// Node names of the button that opens the skill-type tip and the button that closes it.
    /// </summary>
    private const string UI_BTN_SKILL_TYPE_HINT = "btn_SkillType_Hint";

    /// <summary>
    /// Node name of the button that closes the skill-type tip.
    /// </summary>
    private const string UI_BTN_CLOSE_SKILL_TYPE_TIP = "btn_CloseSkillTypeTip";

    /// <summary>buff 區塊路徑。</summary>
    private const string UI_BUFF_TIP = "Buff_Tip";

    /// <summary>
    /// Node names of the button that closes the buff tip, the group whose children become
    /// _buffActors, and the Buff section that ApplyBuffTip shows or hides.
    /// </summary>
    private const string UI_BTN_CLOSE_BUFF_TIP = "btn_CloseBuffTip";

    /// <summary>
    /// Node name of the buff group; CacheBuffTip turns its direct children into _buffActors.
    /// </summary>
    private const string UI_BUFF_GROUP = "BuffGroup";

    /// <summary>
    /// Node name of the Buff section, which ApplyBuffTip shows only when at least one buff row is
    /// active.
    /// </summary>
    private const string UI_BUFF_SECTION = "Buff";

    /// <summary>經驗提示路徑。</summary>
    private const string UI_EXP_TIP = "Exp_Tip";

    /// <summary>底部按鈕群組路徑。</summary>
    private const string UI_FOOTER_BUTTONS = "Footer_Buttons";

    /// <summary>底部區塊路徑。</summary>
    private const string UI_BOTTOM_BAR = "Bottom";

    /// <summary>數值列標題文字路徑。</summary>
    private const string UI_STAT_TITLE_ATK = "txt_StatTitle_Atk";

    /// <summary>
    /// Title node names for the cast-time, hit-time, break and anti-break stat rows.
    /// </summary>
    private const string UI_STAT_TITLE_CAST = "txt_StatTitle_CastTime";

    /// <summary>
    /// Title node name of the hit-time stat row.
    /// </summary>
    private const string UI_STAT_TITLE_HIT = "txt_StatTitle_HitTime";

    /// <summary>
    /// Title node name of the break stat row.
    /// </summary>
    private const string UI_STAT_TITLE_BREAK = "txt_StatTitle_Break";

    /// <summary>
    /// Title node name of the anti-break stat row.
    /// </summary>
    private const string UI_STAT_TITLE_ANTI_BREAK = "txt_StatTitle_AntiBreak";

    /// <summary>數值列數值文字路徑。</summary>
    private const string UI_STAT_ATK = "txt_StatValue_Atk";

    /// <summary>
    /// Value node names matching the stat titles above, in the same order.
    /// </summary>
    private const string UI_STAT_CAST = "txt_StatValue_CastTime";

    /// <summary>
    /// Value node name of the hit-time stat row.
    /// </summary>
    private const string UI_STAT_HIT = "txt_StatValue_HitTime";

    /// <summary>
    /// Value node name of the break stat row.
    /// </summary>
    private const string UI_STAT_BREAK = "txt_StatValue_Break";

    /// <summary>
    /// Value node name of the anti-break stat row.
    /// </summary>
    private const string UI_STAT_ANTI_BREAK = "txt_StatValue_AntiBreak";

    /// <summary>大圖路徑。</summary>
    private const string UI_LARGE_ICON = "img_LargeIcon";

    /// <summary>
    /// Node name of the large icon background.
    /// </summary>
    private const string UI_LARGE_BK = "img_LargeBk";

    /// <summary>R 大圖放大倍數。</summary>
    private const float LARGE_ICON_SCALE_R = 2.111f;

    /// <summary>SR 大圖放大倍數。</summary>
    private const float LARGE_ICON_SCALE_SR = 1.967f;

    /// <summary>SSR 大圖放大倍數。</summary>
    private const float LARGE_ICON_SCALE_SSR = 1.449f;

    /// <summary>稀有度字串 SR。</summary>
    private const string RARITY_SR = "SR";

    /// <summary>稀有度字串 SSR。</summary>
    private const string RARITY_SSR = "SSR";

    /// <summary>效果類型角標路徑。</summary>
    private const string UI_LARGE_TYPE_BADGE = "img_LargeTypeBadge";

    /// <summary>等級提示按鈕路徑。</summary>
    private const string UI_LARGE_HINT = "img_LargeHint";

    /// <summary>技能等級經驗條路徑。</summary>
    private const string UI_LARGE_EXP_FILL_MASK = "img_FillMask";

    /// <summary>
    /// Node names of the skill experience bar, its fill image and its value text.
    /// </summary>
    private const string UI_LARGE_EXP_BAR = "bar_LargeExp";

    /// <summary>
    /// Node name of the fill image inside the skill experience bar.
    /// </summary>
    private const string UI_LARGE_EXP_FILL = "img_fill";

    /// <summary>
    /// Node name of the value text on the skill experience bar.
    /// </summary>
    private const string UI_LARGE_EXP_VALUE = "txt_LargeExpValue";

    /// <summary>技能碎片格式 {0}=持有量 {1}=升級所需。</summary>
    private const string SHARD_FORMAT = "{0}/{1}";

    /// <summary>滿等時顯示文字。</summary>
    private const string MAX_TEXT = "— MAX —";

    /// <summary>技能等級文字路徑。</summary>
    private const string UI_LARGE_LEVEL = "txt_LargeLevel";

    /// <summary>內容區路徑。</summary>
    private const string UI_CONTENT = "Content";

    /// <summary>
    /// Node names for the character experience fill mask, the experience slider and the max-level
    /// text.
    /// </summary>
    private const string UI_CHARACTER_EXP_FILL_MASK = "img_CharacterExpFillMask";

    /// <summary>
    /// Node name of the character experience slider.
    /// </summary>
    private const string UI_SLIDER_EXP = "Slider_Exp";

    /// <summary>
    /// Node name of the max-level text.
    /// </summary>
    private const string UI_TXT_LEVEL_MAX = "txt_LevelMax";

    /// <summary>角色經驗滿等文字。</summary>
    private const string CHARACTER_EXP_MAX_TEXT = "MAX";

    /// <summary>被動能力區塊路徑。</summary>
    private const string UI_SECTION_PASSIVE = "SectionPassive";

    /// <summary>
    /// Node names of the passive ability icon, title and description.
    /// </summary>
    private const string UI_PASSIVE_ICON = "img_PassiveIcon";

    /// <summary>
    /// Node name of the passive ability title.
    /// </summary>
    private const string UI_PASSIVE_TITLE = "txt_PassiveTitle";

    /// <summary>
    /// Node name of the passive ability description.
    /// </summary>
    private const string UI_PASSIVE_DESC = "txt_PassiveDesc";

    /// <summary>腳色名稱路徑。</summary>
    private const string UI_TXT_CHAR_NAME = "txt_CharacterName";

    /// <summary>腳色屬性圖示路徑。</summary>
    private const string UI_BTN_PROPERTY = "btn_property";

    /// <summary>
    /// Per-index property image name; with PROPERTY_ICON_COUNT of 3, the names formed are
    /// img_property_0 to img_property_2 if indexing starts at zero.
    /// </summary>
    private const string UI_IMG_PROPERTY_FORMAT = "img_property_{0}";

    /// <summary>
    /// Number of property icon nodes that UI_IMG_PROPERTY_FORMAT can address.
    /// </summary>
    private const int PROPERTY_ICON_COUNT = 3;

    /// <summary>腳色等級文字路徑。</summary>
    private const string UI_TXT_LEVEL = "txt_CharacterLevel";

    /// <summary>
    /// Node name of the HP text.
    /// </summary>
    private const string UI_TXT_HP = "txt_Hp";

    #endregion

    #region Deck List UI Constants

    /// <summary>卡牌槽路徑格式。</summary>
    private const string UI_SLOT_FORMAT = "Slot_R{0}_{1}";

    /// <summary>
    /// Per-rank label name; rank 1 gives "img_DeckRank1".
    /// </summary>
    private const string UI_RANK_TAB_LABEL_FORMAT = "img_DeckRank{0}";

    /// <summary>
    /// Per-rank slot row name; rank 3 gives "SlotRow3".
    /// </summary>
    private const string UI_SLOT_ROW_FORMAT = "SlotRow{0}";

    /// <summary>階位頁簽路徑格式。</summary>
    private const string UI_RANK_TAB_ON_FORMAT = "img_RankTabOn{0}";

    /// <summary>
    /// Per-rank names for the unselected tab and the pool background, formatted with the rank
    /// number.
    /// </summary>
    private const string UI_RANK_TAB_OFF_FORMAT = "img_RankTabOff{0}";

    /// <summary>
    /// Per-rank name of the pool background, formatted with the rank number.
    /// </summary>
    private const string UI_POOL_BG_FORMAT = "img_PoolBg_Rank{0}";

    /// <summary>牌組編號選項路徑格式。</summary>
    private const string UI_DECK_OPTION_FORMAT = "btn_DeckOption{0}";

    /// <summary>
    /// Per-deck option label and rename button names; deck 2 gives "btn_DeckOption2_Label" and
    /// "btn_DeckRename2".
    /// </summary>
    private const string UI_DECK_OPTION_LABEL_FORMAT = "btn_DeckOption{0}_Label";

    /// <summary>
    /// Per-deck rename button name, formatted with the deck number.
    /// </summary>
    private const string UI_DECK_RENAME_FORMAT = "btn_DeckRename{0}";

    #endregion

    /// <summary>
    /// Cell prefab for the skill pool; ObjectPool is built from it. CreateDeckCells also falls back
    /// to it when SkillCellUsingPrefab is unassigned.
    /// </summary>
    [SerializeField] private GameObject SkillCellPrefab;
    /// <summary>
    /// Prefab preferred for the pre-built deck slot cells.
    /// </summary>
    [SerializeField] private GameObject SkillCellUsingPrefab;
    /// <summary>
    /// Prefab handed to StudentSkillUpgradeFx.Create in CacheUpgradeFx.
    /// </summary>
    [SerializeField] GameObject _skillUpgradeFxPrefab;

    /// <summary>屬性圖集。</summary>
    [SerializeField] private SpriteAtlas _spriteAtlasAttribute;

    /// <summary>出戰按鈕各狀態 sprite。</summary>
    [SerializeField] private Sprite _spriteSetFightChoose;
    /// <summary>
    /// Sprites for the other set-fight button states, assigned in the inspector.
    /// </summary>
    [SerializeField] private Sprite _spriteSetFightNotUnlock;
    /// <summary>
    /// Set-fight button sprite for the get state, assigned in the inspector.
    /// </summary>
    [SerializeField] private Sprite _spriteSetFightGet;
    /// <summary>
    /// Set-fight button sprite for the in-battle state, assigned in the inspector.
    /// </summary>
    [SerializeField] private Sprite _spriteSetFightInBattle;
    /// <summary>
    /// Set-fight button sprite for the drill state, assigned in the inspector.
    /// </summary>
    [SerializeField] private Sprite _spriteSetFightDrill;

    /// <summary>目前牌組選項 sprite。</summary>
    [SerializeField] private Sprite _spriteDeckOptionCurrent;

    /// <summary>牌組重置 sprite。</summary>
    [SerializeField] private Sprite _spriteDeckReset;

    /// <summary>大圖經驗條收集中 sprite。</summary>
    [SerializeField] private Sprite _spriteLargeExpFillCollecting;

    /// <summary>大圖經驗條可升級 sprite。</summary>
    private Sprite _spriteLargeExpFillCanUpgrade;

    /// <summary>牌組重置遮罩 UI 節點。</summary>
    private const string UI_DECK_RESET_COVER = "img_DeckResetCover";

    /// <summary>牌組重置圖示 UI 節點。</summary>
    private const string UI_DECK_RESET_ICON = "img_DeckResetIcon";

    /// <summary>重置遮罩尺寸。</summary>
    private static readonly Vector2 DECK_RESET_COVER_SIZE = new Vector2(80f, 80f);

    /// <summary>重置遮罩位移。</summary>
    private static readonly Vector2 DECK_RESET_COVER_OFFSET = new Vector2(0f, 0f);

    /// <summary>重置圖示位移（右 3 像素）</summary>
    private static readonly Vector2 DECK_RESET_ICON_OFFSET = new Vector2(3f, 0f);

    /// <summary>重置圖示原生尺寸（69×63）。</summary>
    private static readonly Vector2 DECK_RESET_ICON_SIZE = new Vector2(69f, 63f);

    #region Fields - UI Management

    /// <summary>卡牌物件池。</summary>
    private ObjectPool<SkillCellActor> _cellPool;

    /// <summary>技能池 Content。</summary>
    private Transform _poolContent;

    /// <summary>詳情區塊。</summary>
    private GameObject _sectionDetail;

    /// <summary>牌庫選單。</summary>
    private GameObject _popupDeckList;
    /// <summary>
    /// Deck popup rect, layout group and a stored height value, kept alongside _popupDeckList.
    /// </summary>
    private RectTransform _popupDeckListRect;
    /// <summary>
    /// Layout group of the deck popup.
    /// </summary>
    private VerticalLayoutGroup _popupDeckListLayout;
    /// <summary>
    /// Height value stored for the deck popup.
    /// </summary>
    private float _deckPopupFullHeight;
    /// <summary>牌庫選單遮罩。</summary>
    private GameObject _deckPopupMask;

    /// <summary>牌組選擇箭頭。</summary>
    private RectTransform _deckArrow;

    /// <summary>牌組改名輸入欄。</summary>
    private InputField _inputDeckRename;

    /// <summary>技能動作按鈕。</summary>
    private GameObject _btnLevelUp;
    /// <summary>
    /// Remaining action buttons, cached by name in InitializeUI; each is null if its node is
    /// missing.
    /// </summary>
    private GameObject _btnChangeSkill;
    /// <summary>
    /// Use-skill button, cached by name in InitializeUI.
    /// </summary>
    private GameObject _btnUseSkill;
    /// <summary>
    /// Practice button, cached by name in InitializeUI.
    /// </summary>
    private GameObject _btnPractice;

    /// <summary>升級預覽按鈕。</summary>
    private GameObject _btnMaxPreview;

    /// <summary>動作按鈕群組。</summary>
    private GameObject _actionLayout;

    /// <summary>升級按鈕金額文字。</summary>
    private Text _txtCost;
    /// <summary>
    /// Coin row rect and its horizontal layout group on the level-up button.
    /// </summary>
    private RectTransform _layoutCoin;
    /// <summary>
    /// Horizontal layout group of the coin row.
    /// </summary>
    private HorizontalLayoutGroup _layoutCoinGroup;

    /// <summary>升級按鈕文字。</summary>
    private Text _txtLevelUpLabel;
    /// <summary>
    /// Stored position and alignment of the coin row.
    /// </summary>
    private Vector2 _layoutCoinBasePos;
    /// <summary>
    /// Stored alignment of the coin row.
    /// </summary>
    private TextAnchor _layoutCoinBaseAlign;

    /// <summary>升級按鈕標籤原始版面資料。</summary>
    private Vector2 _levelUpLabelBasePos;
    /// <summary>
    /// Stored size, alignment and font size of the level-up label, plus the cost text's font size.
    /// </summary>
    private Vector2 _levelUpLabelBaseSize;
    /// <summary>
    /// Stored alignment of the level-up label.
    /// </summary>
    private TextAnchor _levelUpLabelBaseAlign;
    /// <summary>
    /// Stored font size of the level-up label.
    /// </summary>
    private int _levelUpLabelBaseFontSize;
    /// <summary>
    /// Stored font size of the cost text.
    /// </summary>
    private int _costBaseFontSize;

    /// <summary>出戰按鈕文字。</summary>
    private Text _txtSetFightLabel;
    /// <summary>
    /// Font size the set-fight label had at initialization; it stays 0 if the label node is
    /// missing.
    /// </summary>
    private int _setFightLabelFontSize;

    /// <summary>左側捲動區。</summary>
    private ScrollRect _scrollBody;

    /// <summary>選取卡牌時的捲動 tween。</summary>
    private Tween _scrollPushTween;

    /// <summary>左側內容區佈局。</summary>
    private VerticalLayoutGroup _contentLayout;

    /// <summary>詳情區 LayoutElement。</summary>
    private LayoutElement _detailFill;

    #endregion

    #region Fields - State Management

    /// <summary>顯示中的腳色編號。</summary>
    private int _characterID;

    /// <summary>返回時的委派。</summary>
    private Action _onBack;

    /// <summary>返回的主畫面位置。</summary>
    private NowPosition _onBackPosition;

    /// <summary>返回的主畫面目標。</summary>
    private LobbyTarget _onBackLobbyTarget;

    /// <summary>目前詳情區展示的技能編號。</summary>
    private int _selectedSkillID;

    /// <summary>目前選取的牌組編號。</summary>
    private int _currentDeck;

    /// <summary>試打模式標記。</summary>
    private bool _isTrialMode;

    /// <summary>替換中的階位（0 代表未替換）。</summary>
    private int _replaceRank;

    /// <summary>替換中的技能編號（0 代表未替換）。</summary>
    private int _replaceSkillID;

    /// <summary>升級預覽狀態。</summary>
    private bool _isMaxPreviewing;

    /// <summary>角色切換讀取中標記。</summary>
    private bool _isCharacterLoading;

    /// <summary>可連續換購的次數。</summary>
    private int _affordableCount;

    /// <summary>上次按鈕點擊時間（防連擊）。</summary>
    private float _lastClickTime;

    /// <summary>待處理的牌組清單。</summary>
    private List<int> _pendingDeckList;

    /// <summary>全身 Spine 的基準錨定位置。</summary>
    private Vector2 _spineBasePosition;

    /// <summary>類型說明浮層元件。</summary>
    private SkillInfoSkillTypeView _skillTypeTipView;

    /// <summary>經驗提示元件。</summary>
    private CharacterExpTip _expTip;

    /// <summary>升級特效元件。</summary>
    private StudentSkillUpgradeFx _upgradeFx;
    /// <summary>
    /// Buff tip view. CacheBuffTip fetches it and calls InitializeUI on it once.
    /// </summary>
    private SkillInfoBuffTipView _buffTipView;


    // 浮層 Raycaster
    private GraphicRaycaster _skillTypeTipRaycaster;
    /// <summary>
    /// GraphicRaycaster on the buff tip object; null when the tip or the component is absent.
    /// </summary>
    private GraphicRaycaster _buffTipRaycaster;

    /// <summary>試戰入場中。</summary>
    private bool _isEnteringTryFight;

    /// <summary>牌組已明確選取。</summary>
    private bool _isDeckExplicit;

    #region Fields - Store / Purchase

    /// <summary>購買流程協調。</summary>
    private CharacterInfoStoreFacade _store;

    /// <summary>登入平台類型。</summary>
    private string _providerType;

    /// <summary>購買中的商店編號。</summary>
    private int _purchaseStoreID;

    /// <summary>購買中的商品代碼。</summary>
    private string _purchaseProductCode;

    /// <summary>目前訂單編號。</summary>
    private string _purchaseOrderID;

    /// <summary>是否購買腳色中。</summary>
    private bool _isPurchasingCharacter;

    /// <summary>是否已等待購買結果。</summary>
    private bool _isAwaitingIapResult;

    /// <summary>購買成功後等待腳色清單刷新。</summary>
    private bool _waitCharacterListAfterPurchase;
    #endregion

    #endregion

    #region Location

    /// <summary>未持有腳色的顯示等級。</summary>
    private const int UNOWNED_CHARACTER_LEVEL = 1;

    #endregion

    #region Unity Lifecycle

    /// <summary>
    /// Runs the one-time setup in a fixed order. Node and component fields are filled first, so the
    /// later steps can read them: InitializeObjectPool needs _poolContent, and CreateDeckCells runs
    /// after CacheDeckSlots. HideCanvas comes last, so the screen starts hidden once everything is
    /// cached.
    /// </summary>
    protected override void InitializeUI()
    {
        base.InitializeUI();

        // 區塊
        _sectionDetail = GetCachedGameObject(UI_SECTION_DETAIL);

        // 牌庫選單（含遮罩區）
        _popupDeckList = GetCachedGameObject(UI_POPUP_DECK);
        // Runs right after _popupDeckList is assigned, so the popup node is already cached.
        CacheDeckPopup();
        _deckPopupMask = GetCachedGameObject(UI_DECK_POPUP_MASK);

        // The arrow's starting localScale is kept in _deckArrowScale. When the arrow node is
        // missing, that field keeps its default value.
        _deckArrow = GetCachedComponent<RectTransform>(UI_DECK_ARROW);
        if (_deckArrow != null)
        {
            _deckArrowScale = _deckArrow.localScale;
        }

        CacheDeckRenameInput();

        // 技能動作按鈕
        _btnLevelUp = GetCachedGameObject(UI_BTN_LEVEL_UP);
        _btnChangeSkill = GetCachedGameObject(UI_BTN_CHANGE_SKILL);
        _btnUseSkill = GetCachedGameObject(UI_BTN_USE_SKILL);
        _btnPractice = GetCachedGameObject(UI_BTN_PRACTICE);
        _btnMaxPreview = GetCachedGameObject(UI_BTN_MAX_PREVIEW);

        _actionLayout = GetCachedGameObject(UI_ACTION_LAYOUT);

        // _txtCost and _layoutCoin are assigned before CacheLevelUpLayout runs.
        _txtCost = GetCachedComponent<Text>(UI_TXT_COST);
        _layoutCoin = GetCachedComponent<RectTransform>(UI_LAYOUT_COIN);
        CacheLevelUpLayout();

        // 出戰按鈕文字
        _txtSetFightLabel = GetCachedComponent<Text>(UI_BTN_SET_FIGHT_LABEL);
        // The baseline font size is read only when the label exists, so a missing node leaves
        // _setFightLabelFontSize at 0.
        if (_txtSetFightLabel != null)
        {
            _setFightLabelFontSize = _txtSetFightLabel.fontSize;
        }

        // Both button labels are excluded from LegacyTextAutoWrap.
        LegacyTextAutoWrap.Exclude(_txtSetFightLabel);
        LegacyTextAutoWrap.Exclude(_txtLevelUpLabel);

        // The edit-deck button always starts hidden.
        SetActive(GetCachedGameObject(UI_BTN_EDIT_DECK), false);

        // 技能池
        _poolContent = GetCachedGameObject(UI_POOL_CONTENT)?.transform;

        _scrollBody = GetCachedComponent<ScrollRect>(UI_SCROLL_BODY);

        _contentLayout = GetCachedComponent<VerticalLayoutGroup>(UI_CONTENT);
        // _detailFill is null when the detail section or its LayoutElement is absent.
        _detailFill = _sectionDetail == null ? null : _sectionDetail.GetComponent<LayoutElement>();

        // CacheSpineBaseTransform must run before any ApplyCharacterSpineOffset call, since every
        // offset is added to the position it records.
        CacheSpineBaseTransform();
        CacheSkillTypeTip();
        CacheBuffTip();
        CacheExpTip();
        CacheRankTabs();
        CacheDeckSlots();
        CreateDeckCells();

        InitializeObjectPool();
        InitializeStorePurchase();
        CacheUpgradeFx();
        HideCanvas();
    }

    /// <summary>快取類型說明浮層。</summary>
    private void CacheSkillTypeTip()
    {
        GameObject tip = GetCachedGameObject(UI_SKILL_TYPE_TIP);
        if (tip == null)
        {
            return;
        }

        _skillTypeTipView = tip.GetComponent<SkillInfoSkillTypeView>();
        if (_skillTypeTipView != null)
        {
            _skillTypeTipView.InitializeUI();
        }

        _skillTypeTipRaycaster = tip.GetComponent<GraphicRaycaster>();
    }

    /// <summary>
    /// Caches the buff tip view and raycaster, then rebuilds _buffActors from the direct children
    /// of the buff group.
    /// </summary>
    private void CacheBuffTip()
    {
        GameObject tip = GetCachedGameObject(UI_BUFF_TIP);
        if (tip != null)
        {
            _buffTipView = tip.GetComponent<SkillInfoBuffTipView>();
            if (_buffTipView != null)
            {
                _buffTipView.InitializeUI();
            }

            _buffTipRaycaster = tip.GetComponent<GraphicRaycaster>();
        }

        // The list is cleared before refilling, so a repeated call does not add duplicate actors.
        _buffActors.Clear();
        GameObject group = GetCachedGameObject(UI_BUFF_GROUP);
        if (group == null)
        {
            return;
        }

        // Children are collected in hierarchy order, and each list index is paired with the same
        // index of the data in ApplyBuffTip. Children without a SkillInfoBuffTipActor are skipped
        // and do not take an index.
        foreach (Transform child in group.transform)
        {
            SkillInfoBuffTipActor actor = child.GetComponent<SkillInfoBuffTipActor>();
            if (actor == null)
            {
                continue;
            }

            actor.InitializeUI();
            _buffActors.Add(actor);
        }
    }

    /// <summary>
    /// Fills each buff actor from the entry at the same index. Example: four actors and three valid
    /// pairs fill actors 0 to 2 and reset actor 3, and the section is shown.
    /// </summary>
    private void ApplyBuffTip(List<List<string>> buffTip)
    {
        bool shown = false;
        for (int i = 0; i < _buffActors.Count; i++)
        {
            SkillInfoBuffTipActor actor = _buffActors[i];
            if (actor == null)
            {
                continue;
            }

            // An entry counts only when it has exactly two strings, passed to SetData in that
            // order. Null, missing, or one- or three-element entries reset the actor instead.
            bool active = buffTip != null && i < buffTip.Count && buffTip[i] != null && buffTip[i].Count == 2;
            if (active)
            {
                actor.SetData(buffTip[i][0], buffTip[i][1]);
            }
            else
            {
                actor.Reset();
            }

            // Accumulates with OR, so a single active row is enough to show the section.
            shown |= active;
        }

        // A null or empty buffTip, or one with no two-element entry, hides the whole Buff section.
        SetActive(GetCachedGameObject(UI_BUFF_SECTION), shown);
    }

    /// <summary>
    /// 快取經驗提示浮層並預設隱藏。
    /// </summary>
    private void CacheExpTip()
    {
        // Stops at the first missing piece, either the node or its CharacterExpTip component.
        GameObject tip = GetCachedGameObject(UI_EXP_TIP);
        if (tip == null)
        {
            return;
        }

        _expTip = tip.GetComponent<CharacterExpTip>();
        if (_expTip == null)
        {
            return;
        }

        _expTip.InitializeUI();
        // The tip is initialized and then faded out, so it starts hidden.
        _expTip.FadeOut();
    }

    /// <summary>
    /// 建立升級特效並插入底部區塊之前。
    /// </summary>
    private void CacheUpgradeFx()
    {
        // The effect's parent is the footer's parent, looked up as a RectTransform.
        GameObject footer = GetCachedGameObject(UI_FOOTER_BUTTONS);
        RectTransform contentParent = footer == null ? null : footer.transform.parent as RectTransform;
        Transform bottom = contentParent == null ? null : contentParent.Find(UI_BOTTOM_BAR);
        // bottom can be non-null only if footer was found, so footer.transform is safe here.
        // Example: footer at index 5 and Bottom at 3 gives index 3, before Bottom. Bottom at 7
        // gives 5, before the footer.
        Transform insertAnchor = bottom != null && bottom.GetSiblingIndex() < footer.transform.GetSiblingIndex()
            ? bottom
            : (footer == null ? null : footer.transform);
        // With no anchor, such as a missing footer, the index falls back to 0 and the parent is
        // null.
        int siblingIndex = insertAnchor == null ? 0 : insertAnchor.GetSiblingIndex();
        // A null return, for example when the prefab is unassigned, ends the setup.
        _upgradeFx = StudentSkillUpgradeFx.Create(_skillUpgradeFxPrefab, contentParent, siblingIndex);
        if (_upgradeFx == null)
        {
            return;
        }

        // Every text in the effect is excluded from LegacyTextAutoWrap.
        foreach (Text t in _upgradeFx.GetTexts())
        {
            LegacyTextAutoWrap.Exclude(t);
        }
    }

    /// <summary>快取全身 Spine 的初始錨定位置。</summary>
    private void CacheSpineBaseTransform()
    {
        // Runs once during InitializeUI, so the recorded position is the layout's original one and
        // not an already offset one.
        SkeletonGraphic spine = GetCachedComponent<SkeletonGraphic>(UI_SPINE_CHARACTER);
        if (spine == null)
        {
            return;
        }

        RectTransform rt = spine.rectTransform;
        if (rt == null)
        {
            return;
        }

        // The recorded position is the base that ApplyCharacterSpineOffset adds per-character
        // offsets to.
        _spineBasePosition = rt.anchoredPosition;
    }

    /// <summary>
    /// 依角色編號套用 Spine 位置微調。
    /// </summary>
    private void ApplyCharacterSpineOffset(SkeletonGraphic spine, int characterID)
    {
        if (spine == null)
        {
            return;
        }

        RectTransform rt = spine.rectTransform;
        if (rt == null)
        {
            return;
        }

        // Characters with no table entry get a zero offset. Example: 3100 moves to base + (60, 0).
        // Every other ID sits at the base.
        Vector2 offset = CHARACTER_SPINE_OFFSET.TryGetValue(characterID, out Vector2 value)
            ? value
            : Vector2.zero;
        // The position is computed from the stored base and not from the current position, so
        // switching characters never accumulates offsets.
        rt.anchoredPosition = _spineBasePosition + offset;
    }

    /// <summary>初始化卡牌物件池。</summary>
    private void InitializeObjectPool()
    {
        // With either the prefab or the content missing, _cellPool stays null.
        if (SkillCellPrefab == null || _poolContent == null)
        {
            return;
        }

        // The pooled cells are parented under the skill pool content.
        _cellPool = new ObjectPool<SkillCellActor>(
            SkillCellPrefab,
            12,
            false,
            _poolContent);
    }

    #endregion

    /// <summary>初始化購物流程。</summary>
    private void InitializeStorePurchase()
    {
        // The provider type is detected once when the facade is created.
        _store = new CharacterInfoStoreFacade();
        _providerType = _store.DetectProviderType();
        // The lambda reads LastTransactionId when the payload arrives, not when it is subscribed,
        // so it sends the current transaction. PURCHASE_SOURCE_KEY is the source tag in each
        // request.
        _store.OnPayloadReady += (storeID, orderID, payload) =>
            ClientSend.Inst.StorePurchase(storeID, 1, orderID, payload, PURCHASE_SOURCE_KEY, _store.LastTransactionId);
    }

    #region Canvas Lifecycle

    /// <summary>
    /// 預建立牌組槽的技能格。
    /// </summary>
    private void CreateDeckCells()
    {
        // Falls back to the pool prefab when no deck-cell prefab is assigned. If neither is set,
        // no deck cells are built.
        GameObject prefab = SkillCellUsingPrefab != null ? SkillCellUsingPrefab : SkillCellPrefab;
        if (prefab == null)
        {
            return;
        }

        // Ranks 1 to 4 use the slot counts 3, 3, 4 and 5, which gives 15 cells. Slot names are
        // 1-based, so rank 2 and slot index 0 map to "Slot_R2_1". A missing holder is skipped.
        for (int rank = 1; rank <= RANK_COUNT; rank++)
        {
            for (int slot = 0; slot < RANK_SLOT_COUNT[rank - 1]; slot++)
            {
                GameObject holder = GetCachedGameObject(string.Format(UI_SLOT_FORMAT, rank, slot + 1));
                if (holder == null)
                {
                    continue;
                }

                GameObject cellObj = Instantiate(prefab, holder.transform);
                RectTransform cellRt = cellObj.transform as RectTransform;
                if (cellRt != null)
                {
                    // 撐滿牌組格
                    cellRt.anchorMin = Vector2.zero;
                    cellRt.anchorMax = Vector2.one;
                    cellRt.offsetMin = Vector2.zero;
                    cellRt.offsetMax = Vector2.zero;
                    cellRt.localScale = Vector3.one;
                }

                SkillCellActor cell = cellObj.GetComponent<SkillCellActor>();
                if (cell == null)
                {
                    continue;
                }

                // C# for loops share a single variable across iterations. Without these copies,
                // every click callback would see the final rank and slot values.
                int capturedRank = rank;
                int capturedSlot = slot;
                cell.Initialize(_ => OnClickDeckCell(capturedRank, capturedSlot));
                // The cell stays inactive until it is filled with data.
                cellObj.SetActive(false);
                // Cells without a SkillCellActor stay instantiated but are never stored here.
                _deckCells[ToFlatSlotIndex(rank, slot)] = cell;
            }
        }
    }
    #endregion
}
