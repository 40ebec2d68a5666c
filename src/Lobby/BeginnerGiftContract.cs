/*
 * Gathers the constants and small helpers shared by the beginner gift screens: child node names
 * and paths that the views look up, the pieces from which sprite names are built, texts fetched
 * from LocalizationMGR on every read, colors and timing values. BeginnerGiftEvent sends screen
 * notifications through EventMGR by overwriting one static instance. BeginnerGiftProductInfo is a
 * serializable product record. BeginnerGiftSectionIndex and BeginnerGiftCharacterSection define
 * how tab indices map to sections, and BeginnerGiftLeftActor relies on them when it builds and
 * highlights its tabs.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Localization;

namespace Lobby
{
	public static class BeginnerGiftConst
	{
		public const int BuyStatusPurchased = 1;
		public const int BuyStatusCanBuy    = 2;

		public const string ItemTypeFirstRecharge = "首充";
		public const string ItemTargetTopic       = "主題禮包";

		public const string UiNameLeftActor             = "LeftActor";
		public const string UiNameFirstRechargeController = "FirstRechargeController";
		public const string UiNameTopicController        = "TopicController";
		public const string UiNameCharacterController    = "CharacterController";

		public const string UiNameBtnBack          = "btn_CloseView";
		public const string UiNameSwitchLayoutTop  = "SwitchLayoutTop";

		/// <summary>
		/// Paths with slashes are resolved through every node along the way, so renaming or moving
		/// any intermediate node breaks the lookup, not just renaming the last one.
		/// </summary>
		public const string UiNameBtnFirstRecharge = "SwitchLayout/Layout/btn_FirstRecharge";
		public const string UiNameBtnFeatured      = "TabContent/btn_Featured";
		public const string UiNameBtnCharacter     = "TabContent/btn_Character";

		public const string UiNameImgFirstRechargeOnBtn = "SwitchLayout/Layout/btn_FirstRecharge/img_FirstRecharge";
		public const string UiNameImgFeaturedOnBtn      = "TabContent/btn_Featured/img_Featured";
		/// <summary>
		/// These two are looked up with Transform.Find on each cloned character button, not on the
		/// view root, so they are relative to the button. The title path runs through the image
		/// node, so the title text must stay a child of img_Character.
		/// </summary>
		public const string UiNameImgCharacterOnBtn     = "img_Character";

		public const string UiNameTxtFirstRechargeTitle = "txt_FirstRechargeTitle";
		public const string UiNameTxtFeaturedTitle      = "txt_FeaturedTitle";
		public const string UiNameTxtCharacterTitle     = "img_Character/txt_CharacterTitle";

		public const string UiNameImgTitleBox1       = "img_title_box_1";
		public const string UiNameImgTitleBox2       = "img_title_box_2";
		public const string UiNameImgTitleBox1Light  = "img_title_box_1_light";
		public const string UiNameImgTitleBox2Light  = "img_title_box_2_light";
		public const string UiNameImgPageBg          = "img_PageBg";
		public const string UiNameImgPromo           = "img_Promo";

		public const string UiNameTxtCharacterName = "txt_CharacterName";
		public const string UiNameTxtHeader        = "txt_Header";
		public const string UiNameTxtCharacterTag  = "txt_CharacterTag";
		public const string UiNameTxtSub           = "txt_Sub";
		public const string UiNameTxtContent       = "txt_Content";
		public const string LocKeyCharacterHeader  = "7169";
		public const string LocKeyCharacterSub     = "7170";
		public const string LocKeyCharacterTag     = "7171";
		public const string LocKeyCharacterContent = "7172";

		public const string UiNameItemDetail           = "ItemDetail";
		public const string UiNameStarField            = "StarField";
		public const string UiNameBtnDetailClose       = "btn_DetailClose";
		public const string UiNameTxtDetailTitle       = "txt_DetailTitle";
		public const string UiNameImgDetailFrame       = "img_DetailFrame";
		public const string UiNameImgDetailIcon        = "img_DetailIcon";
		public const string UiNameTxtDetailName        = "txt_DetailName";
		public const string UiNameTxtDetailTip         = "txt_DetailTip";
		public const string UiNameTxtDetailCloseHint   = "txt_DetailCloseHint";
		public const string UiNameImgFirstTitle        = "img_title";
		public const string UiNameTxtTopicTitle        = "img_title_box/txt_Title";
		public const string UiNameCharacterGiftInfo1   = "CharacterGiftInfo_1";
		public const string UiNameCharacterGiftInfo2   = "CharacterGiftInfo_2";
		public const string UiNameTopicScroll          = "TopicScroll";
		public const string UiNameContent              = "Content";
		public const string UiNameLayout               = "Layout";

		public const string UiNameImgBg                = "img_BG";
		public const string UiNameImgBlock             = "img_Block";
		public const string UiNameImgLock              = "img_lock";
		public const string UiNameImgTime              = "img_Time";
		public const string UiNameTxtTime              = "txt_Time";
		public const string UiNameTxtPrice             = "txt_Price";
		public const string UiNameTxtUnit              = "txt_Unit";
		public const string UiNameTxtSoldOut           = "txt_SoldOut";
		public const string UiNameTxtNameCurrent       = "txt_NameCurrent";
		public const string UiNameTxtOriginalPrice     = "txt_OriginalPrice";
		public const string UiNameBtnBuy               = "btn_Buy";
		public const string UiNameTxtBuy               = "txt_Buy";

		/// <summary>
		/// Tab image names are built as prefix + key + on/off suffix. For example, key first when
		/// selected gives limited_time_pack_first_on, and character id 1007 when not selected gives
		/// limited_time_pack_007_off.
		/// </summary>
		public const string SpritePrefixTab    = "limited_time_pack_";
		public const string SpriteSuffixOn     = "_on";
		public const string SpriteSuffixOff    = "_off";
		public const string SpriteSuffixUiBk   = "_ui_bk";

		public const string SpriteKeyFirst = "first";

		/// <summary>
		/// The selected tab image gets this anchoredPosition.x (12) and every other tab image is
		/// set back to 0. The shift is absolute, so repeated SwitchTab calls never accumulate it.
		/// </summary>
		public const float TabSelectedOffsetX = 12f;
		public const int   TabScrollFadeHeight = 56;
		public const int   TabScrollLeftBleed = 96;

		public const string SpritePrefixCharacterBg = "time_pack_";
		public const string SpriteSuffixBg1         = "_bg1";
		public const string SpriteSuffixBg2         = "_bg2";
		public const string SpriteSuffixPageBg      = "_bg";

		/// <summary>
		/// CharacterLayerNodes and CharacterLayerSuffixes are parallel arrays of five entries,
		/// where index i in one belongs with index i in the other. CharacterLayerIndexCharacter (2)
		/// points at img_Character and _char in both, so reordering or inserting in one array needs
		/// the same change in the other and in that index.
		/// </summary>
		public static readonly string[] CharacterLayerNodes    =
		    { "img_Line", "img_Veil", "img_Character", "img_Fade", "img_NameBar" };
		public const int CharacterLayerIndexCharacter = 2;
		public static readonly string[] CharacterLayerSuffixes =
		    { "_line", "_veil", "_char", "_fade", "_name" };

		public const string SpritePrefixBuyButton = "bt_";
		public const string SpriteSuffixBtn1       = "_1";
		public const string SpriteSuffixBtn2       = "_2";

		public const string SpriteKeySet1  = "limited_time_pack_set_1";
		public const string SpriteKeySet2  = "limited_time_pack_set_2";
		public const string SpriteKeyPromo = "limited_time_pack_promo";
		public const string SpriteKeyFirstTitle = "limited_time_pack_first_title";
		public const string SpriteSuffixLight = "_light";
		public const string SpriteFallbackSuffixTw = "_tw";

		/// <summary>
		/// This property and the other text properties call GetLocalizedString on every read
		/// instead of storing the result, so each access returns whatever the localization table
		/// holds at that moment.
		/// </summary>
		public static string TitleTextFirstRecharge =>
		    LocalizationMGR.Inst.GetLocalizedString("7173");

		/// <summary>
		/// 购买按钮文本格式化模板（{0}=价格值，loca id 7105）
		/// </summary>
		public static string FirstRechargeBuyTextFormat =>
		    LocalizationMGR.Inst.GetLocalizedString("7105");

		/// <summary>
		/// 购买按钮本地化格式化模板（loca id 7175）。<br/>
		/// 未配置 7175 或缺 {0} 占位符时，按语系兜底 fallback，避免拿到错误格式丢失价格。
		/// </summary>
		public static string FirstRechargeBuyLocalizedTextFormat {
			get {
				// Example: if key 7175 yields text without {0} outside a CJK locale, the result is
				// the pattern Only {0}, and formatting that with a price still shows the price.
				var text = LocalizationMGR.Inst.GetLocalizedString(LocKeyFirstRechargeBuyLocalizedFormat);
				if (!string.IsNullOrEmpty(text) && text.Contains(PricePlaceholder))
					return text;
				return LocalizationMGR.IsCjkLocale
				    ? FirstRechargeBuyLocalizedFallbackZh
				    : FirstRechargeBuyLocalizedFallbackEn;
			}
		}

		/// <summary>
		/// 价格格式 "NT$ {0}"（loca id 7147）。<br/>
		/// 未配置 7147 或缺 {0} 占位符时使用 fallback 兜底。
		/// </summary>
		public static string RealMoneyPriceFormat {
			get {
				// If key 7147 returns text without {0}, the fallback NT$ {0} is returned, and
				// formatting it with 120 gives NT$ 120. Localized text that does contain {0} is
				// returned unchanged.
				var text = LocalizationMGR.Inst.GetLocalizedString(LocKeyRealMoneyPriceFormat);
				if (!string.IsNullOrEmpty(text) && text.Contains(PricePlaceholder))
					return text;
				return RealMoneyPriceFormatFallback;
			}
		}

		public static string TextSoldOut     =>
		    LocalizationMGR.Inst.GetLocalizedString("154");

		public static string TitleTextTopic  =>
		    LocalizationMGR.Inst.GetLocalizedString("7104");

		public static string TitleTextItemDetail =>
		    LocalizationMGR.Inst.GetLocalizedString("8183");

		public static string HintTextTapToClose =>
		    LocalizationMGR.Inst.GetLocalizedString("825");

		/// <summary>
		/// Leaves the component untouched when the target is null or the value is null or empty, so
		/// a missing translation keeps whatever text the prefab or an earlier call put there.
		/// </summary>
		public static void ApplyText(UnityEngine.UI.Text text, string value)
		{
			if (text != null && !string.IsNullOrEmpty(value))
				text.text = value;
		}

		public static string TipPurchaseFail =>
		    LocalizationMGR.Inst.GetLocalizedString("162");

		public static string TipPurchaseFailNoProductCode =>
		    LocalizationMGR.Inst.GetLocalizedString("7106");

		public static string TipOrderIdEmpty =>
		    LocalizationMGR.Inst.GetLocalizedString("7107");

		public const float MeterEdgeThreshold = 0.01f;
		public const float MeterScrollEpsilon = 1.0f;
		public const float CountdownTickSeconds = 1f;
		public const float BuyClickCooldown     = 1.0f;

		public const string CountdownZeroDigit    = "00 : 00 : 00";
		public const string CountdownDigitFormat  = "{0:D2} : {1:D2} : {2:D2}";
		public const string CountdownZeroChinese  = "00時00分00秒";

		public const string CharacterColorDefault = "#FFFFFF";

		public const string OutlineHexFirstRecharge = "#5A2E14";
		/// <summary>
		/// The HexColor, TagHexColor and OutlineHexColor sets share the suffixes 001, 002, 003,
		/// 004, 007 and 009. For outlines, BeginnerGiftLeftActor maps characterId % 1000 to these
		/// suffixes, and a remainder with no entry gets no color.
		/// </summary>
		public const string HexColor001 = "#F73D1B";
		public const string HexColor002 = "#CD7F10";
		public const string HexColor003 = "#7E60FF";
		public const string HexColor004 = "#8D8D8D";
		public const string HexColor007 = "#B62DFC";
		public const string HexColor009 = "#2486E2";

		public const string TagHexColor001 = "#E891B3";
		public const string TagHexColor002 = "#BCA077";
		public const string TagHexColor003 = "#B79BD9";
		public const string TagHexColor004 = "#B4CDD9";
		public const string TagHexColor007 = "#969BE1";
		public const string TagHexColor009 = "#7DBDDC";
		public const string OutlineHexColor001 = "#720D33";
		public const string OutlineHexColor002 = "#72380D";
		public const string OutlineHexColor003 = "#4C1F7A";
		public const string OutlineHexColor004 = "#656565";
		public const string OutlineHexColor007 = "#42238E";
		public const string OutlineHexColor009 = "#1F3B7A";

		/// <summary>
		/// A single one-second WaitForSeconds that coroutines can yield again and again instead of
		/// creating a new one for every tick.
		/// </summary>
		public static readonly WaitForSeconds CountdownTickWait =
		    new WaitForSeconds(CountdownTickSeconds);

		public const int CountThousandThreshold = 1000;

		/// <summary>
		/// Both localized format getters accept a localized string only when it contains this exact
		/// token. A translation using another placeholder, such as {1}, is replaced by the
		/// fallback.
		/// </summary>
		public const string PricePlaceholder = "{0}";

		private const string LocKeyFirstRechargeBuyLocalizedFormat = "7175";
		private const string FirstRechargeBuyLocalizedFallbackZh   = "只要 {0}";
		private const string FirstRechargeBuyLocalizedFallbackEn   = "Only {0}";
		private const string LocKeyRealMoneyPriceFormat            = "7147";
		private const string RealMoneyPriceFormatFallback          = "NT$ {0}";

		public const string FakeReceiptToken = "ThisIsFakeReceiptData";

		public const int TopicItemPreloadCount = 10;

		public const int    AwardActorPoolSize = 10;
		public const float  AwardActorScale    = 1f;
	}

	/// <summary>
	/// Carries one screen notification. Which fields matter depends on the overload that filled it;
	/// the others hold reset values (null list, empty strings, zero ids).
	/// </summary>
	public struct BeginnerGiftEvent
	{
		public BeginnerGiftEventType    Type;
		public List<BeginnerGiftProductInfo> Products;
		public string OrderID;
		public int    GiftStoreID;
		public int    CharacterID;
		public string ItemName;

		/// <summary>
		/// One static instance reused by every Trigger overload. Each overload assigns all six
		/// fields before sending, so nothing from an earlier notification remains: after
		/// Trigger(type, orderId, 5), a following Trigger(type) resets GiftStoreID to 0 and OrderID
		/// to an empty string.
		/// </summary>
		private static BeginnerGiftEvent _event;

		public static void Trigger(BeginnerGiftEventType type)
		{
			_event.Type        = type;
			_event.Products    = null;
			_event.OrderID     = "";
			_event.GiftStoreID = 0;
			_event.CharacterID = 0;
			_event.ItemName    = "";
			Utility.Event.EventMGR.SendNotify(_event);
		}

		public static void Trigger(BeginnerGiftEventType type, int characterId)
		{
			_event.Type        = type;
			_event.Products    = null;
			_event.OrderID     = "";
			_event.GiftStoreID = 0;
			_event.CharacterID = characterId;
			_event.ItemName    = "";
			Utility.Event.EventMGR.SendNotify(_event);
		}

		public static void TriggerItemDetail(string itemName)
		{
			_event.Type        = BeginnerGiftEventType.ShowItemDetail;
			_event.Products    = null;
			_event.OrderID     = "";
			_event.GiftStoreID = 0;
			_event.CharacterID = 0;
			_event.ItemName    = itemName;
			Utility.Event.EventMGR.SendNotify(_event);
		}

		public static void Trigger(BeginnerGiftEventType type, List<BeginnerGiftProductInfo> products)
		{
			_event.Type        = type;
			// Stores the caller's list reference, not a copy, so receivers see any later changes
			// the caller makes to that list.
			_event.Products    = products;
			_event.OrderID     = "";
			_event.GiftStoreID = 0;
			_event.CharacterID = 0;
			_event.ItemName    = "";
			Utility.Event.EventMGR.SendNotify(_event);
		}

		public static void Trigger(BeginnerGiftEventType type, string orderID, int storeID)
		{
			_event.Type        = type;
			_event.Products    = null;
			_event.OrderID     = orderID;
			_event.GiftStoreID = storeID;
			_event.CharacterID = 0;
			_event.ItemName    = "";
			Utility.Event.EventMGR.SendNotify(_event);
		}
	}

	/// <summary>
	/// A plain record of public fields with no logic; the Serializable attribute lets serializers
	/// that require it read and write the type.
	/// </summary>
	[System.Serializable]
	public class BeginnerGiftProductInfo
	{
		public int    StoreID;
		public string ItemType;
		public int    ItemSort;
		public int    PurchaseCount;
		public int    PurchaseMadeCount;
		public string ResetTimeType;
		public string PurchaseCondition;
		public string PriceUnit;
		public int    PriceOffIcon;
		public int    ItemPriceShow;
		public int    ItemPrice;
		public int    PrizeID;
		public int    PrizeAmount;
		public string ItemName;
		public int    ItemAmount;
		public long   ResetTime;
		public int    ConditionType;
		public int    ConditionTargetID;
		public long   StartTime;
		public long   EndTime;
		public int    BuyStatus;
		public string AndroidProductCode;
		public string IosProductPrd;
		public string IosProductDev;
		public string IosProductQa;
	}

        /// <summary>
		/// 限時禮包主畫面的分區定位索引。固定 0 = 首充、1 = 精選、2 = 角色；
		/// 角色區間之後的索引一律視為角色分區。
		/// </summary>
		public static class BeginnerGiftSectionIndex
		{
			public const int FirstRecharge = 0;
			public const int Featured      = 1;
			public const int Character     = 2;

			/// <summary>
			/// Any index from 2 upward counts as a character section, so three characters can
			/// occupy 2, 3 and 4. A negative index is never a character section.
			/// </summary>
			public static bool IsCharacterSection(int index) => index >= Character;
		}

	/// <summary>
	/// Pairs a character with the tab index it occupies. BeginnerGiftLeftActor clones one button
	/// per entry, reports SectionIndex through OnTabSelected on click, and compares it with the
	/// index given to SwitchTab to choose the highlighted character tab.
	/// </summary>
	public class BeginnerGiftCharacterSection
	{
		public int SectionIndex;
		public int CharacterId;
	}
}
