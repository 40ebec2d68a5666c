/*
 * Builds a QA panel entirely in code and uses it to adjust every Spine SkeletonGraphic under the
 * lobby background's test layer while the game runs: each one's anchoredPosition.y and its uniform
 * localScale. Initialize builds the panel and hides it, and only its first call does anything.
 * ShowCanvas reveals the panel, hides the QA menu and rebuilds the rows on each open, so
 * characters spawned later still get rows; HideCanvas undoes this. Both background layers are
 * found by child name through the lobby service locator. The static SetTestOn and IsTestOn decide
 * which layer shows by CanvasGroup alpha, and row entries keep their first-seen defaults across
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
	/// <summary>
	/// QA 背景／角色位置・縮放即時調整面板
	/// 調整大廳背景<b>測試角色層</b>（TestSafeAreaRoot）底下每隻角色的高度與縮放
	/// 切換測試層時會一併隱藏／還原商品角色顯示層（SafeAreaRoot）
	/// </summary>
	public class QA_BackgroundTest : MonoBehaviour
	{
		/// <summary>
		/// TryGetRoots passes these names to Transform.Find on CanvasBackground's transform, so
		/// they are matched as direct children.
		/// </summary>
		private const string NODE_SAFE_AREA_ROOT 	  = "SafeAreaRoot";
		private const string NODE_TEST_SAFE_AREA_ROOT = "TestSafeAreaRoot";

		private const float PANEL_HEIGHT = 1100;	// 面板高度（調過比較好讀）
		private const float ROW_HEIGHT	 = 120;		// 每隻角色一列高度

		/// <summary>
		/// ApplyScale ignores any parsed value below this, so typing 0 or a negative leaves the
		/// scale as it was, and the field is rewritten with the current value.
		/// </summary>
		private const float MIN_SCALE = 0.01f;		// 縮放低於 0 整隻會反鏡像，擋掉

		/// <summary>
		/// Per-row state. RebuildRows uses the Rect reference as the key to carry an entry, and its
		/// defaults, across rebuilds, while the two input fields are replaced by new ones each time
		/// the row is rebuilt.
		/// </summary>
		private class CharacterEntry
		{
			public RectTransform	Rect;
			public string			Label;			// 顯示用職業名稱
			public float			DefaultY;		// 進面板時記下的原始 anchoredPosition.y，供「預設」還原
			public Vector3			DefaultScale;	// 進面板時記下的原始 localScale，供「預設」還原
			public InputField		HeightInput;	// anchoredPosition.y 高度
			public InputField		ScaleInput;		// localScale 縮放（XYZ 等比，只看一個數字就好）
		}

		/// <summary>關閉鈕回呼</summary>
		public Action actionClose;

		/// <summary>
		/// Order matches the row order and the displayed numbers, and FocusCharacter turns an index
		/// in this list into a scroll position.
		/// </summary>
		private readonly List<CharacterEntry> _entries = new();

		private GameObject	_buttonTemplate;
		private GameObject	_qaBlock;
		private Font		_font;
		private CanvasGroup _canvasGroup;

		private Transform		_listContent;
		private ScrollRect		_testScroll;		// 測試角色層那條 ScrollRect（橫向），用來「看」鈕對焦捲動
		private GameObject		_body;
		private Text			_toggleText;
		private Text			_statusText;
		private Text			_collapseText;

		/// <summary>
		/// Set once by Initialize and never cleared.
		/// </summary>
		private bool _built;

		#region 初始化

		/// <summary>
		/// 由 QA_Block 呼叫一次性建構出這個面板
		/// buttonTemplate：拿來當「按鈕」的素材（逐個生出測試按鈕）
		/// closeTemplate ：角落關閉鈕的素材
		/// qaBlock       ：開啟時隱藏、關閉時再顯示出來的主選單
		/// </summary>
		public void Initialize(GameObject buttonTemplate, GameObject closeTemplate = null, GameObject qaBlock = null)
		{
			// Later calls return here, so templates passed to a second Initialize are ignored.
			if (_built)
				return;

			_built = true;

			_buttonTemplate = buttonTemplate;
			_qaBlock		= qaBlock;
			// Resolved before any Text is created, because ApplyText assigns _font to every label.
			_font			= ResolveFont(buttonTemplate);

			_canvasGroup = EnsureCanvasGroup();

			// BuildBody creates _statusText and _listContent, which RebuildRows writes to, so rows
			// can only be built after this; that happens in ShowCanvas.
			var panel = BuildPanel();
			BuildHeader(panel, closeTemplate);
			BuildBody(panel);

			// 先藏起來，等 ShowCanvas 才顯示
			HideCanvas();
		}

		public void ShowCanvas()
		{
			// Hiding both deactivates the object and zeroes its CanvasGroup, so showing has to
			// restore both.
			gameObject.SetActive(true);
			SetVisible(true);

			if (_qaBlock != null)
				_qaBlock.SetActive(false);

			// 每次打開都重抓一次，才能捕捉到「角色模型」下載後才生出來的 Spine
			RebuildRows();
			// The test layer can also be switched by the static SetTestOn, so the label is read
			// from the real state on each open.
			RefreshToggleText();
		}

		public void HideCanvas()
		{
			gameObject.SetActive(false);
			SetVisible(false);

			if (_qaBlock != null)
				_qaBlock.SetActive(true);
		}

		#endregion

		#region 測試層的開關（給外部呼叫）

		/// <summary>目前測試角色層是否開著</summary>
		public static bool IsTestOn()
		{
			// If either layer can't be found, the test layer counts as off.
			if (!TryGetRoots(out _, out var testRoot))
				return false;

			var group = testRoot.GetComponent<CanvasGroup>();

			// On means the test layer is active and, if it has a CanvasGroup, its alpha is above
			// zero; an active layer with no group counts as visible.
			return 	testRoot.gameObject.activeSelf &&
					(group == null || group.alpha > 0f);
		}

		/// <summary>
		/// 切換測試角色層
		/// 開的時候隱藏商品角色層（避免同時看到兩層角色）
		/// 關的時候隱藏並停用測試層，還原商品角色層
		/// </summary>
		public static bool SetTestOn(bool on)
		{
			// Returns the requested state on success; false is also returned when the roots can't
			// be found, and then neither layer is touched.
			if (!TryGetRoots(out var safeRoot, out var testRoot))
			{
				Debug.LogWarning($"[QA] 找不到 CanvasBackground 的 {NODE_SAFE_AREA_ROOT}／{NODE_TEST_SAFE_AREA_ROOT}，無法切換");
				return false;
			}

			// The test layer is activated before its group is made visible. When switching off, it
			// is deactivated only after both groups are swapped, so the product layer ends at
			// alpha 1 in either direction.
			if (on)
				testRoot.gameObject.SetActive(true);

			SetGroupVisible(testRoot, on);
			SetGroupVisible(safeRoot, !on);

			if (!on)
				testRoot.gameObject.SetActive(false);	// 關閉時整個測試層停用

			return on;
		}

		#endregion

		#region 版面

		private GameObject BuildPanel()
		{
			GameObject panelObj = NewUINode("Panel", transform);
			RectTransform panel = panelObj.transform as RectTransform;

			// 固定高度、貼底
			panel.anchorMin				= new Vector2(0, 0);
			panel.anchorMax				= new Vector2(1, 0);
			panel.pivot					= new Vector2(0.5f, 0);
			panel.offsetMin				= new Vector2(16, 0);
			panel.offsetMax				= new Vector2(-16, 0);
			// The zero y offsets with both y anchors at 0 give a zero height, so this sets the
			// height to 1100 and keeps the x delta of -32 made by the 16-unit side margins.
			panel.sizeDelta				= new Vector2(panel.sizeDelta.x, PANEL_HEIGHT);
			// The pivot is at the bottom, so this lifts the panel 40 units above the bottom edge;
			// x = 0 keeps the margins even.
			panel.anchoredPosition		= new Vector2(0, 40);

			var panelImage				= panelObj.AddComponent<Image>();
			panelImage.color			= new Color(0.09f, 0.08f, 0.16f, 0.82f);

			return panelObj;
		}

		private void BuildHeader(GameObject panel, GameObject closeTemplate)
		{
			// 標題右側留空給右上角的關閉鈕
			const float max_width		 = 180;

			// 標題列
			GameObject titleObj			 = NewUINode("txt_Title", panel.transform);
			RectTransform title			 = titleObj.transform as RectTransform;

			title.anchorMin				 = new Vector2(0, 1);
			title.anchorMax				 = new Vector2(1, 1);
			title.pivot					 = new Vector2(0.5f, 1);
			// The title spans 10 to 100 units below the panel top and the button bar spans 110 to
			// 220. OnClickCollapse's 240-unit height keeps both visible when the body is hidden.
			title.offsetMin				 = new Vector2(24, -100);
			title.offsetMax				 = new Vector2(-max_width, -10);

			var titleText				 = titleObj.AddComponent<Text>();

			ApplyText(titleText, "背景測試角色", 44, TextAnchor.MiddleLeft);

			// 功能鈕列
			GameObject barObj			 = NewUINode("ButtonBar", panel.transform);
			RectTransform bar			 = barObj.transform as RectTransform;

			bar.anchorMin				 = new Vector2(0, 1);
			bar.anchorMax				 = new Vector2(1, 1);
			bar.pivot					 = new Vector2(0.5f, 1);
			bar.offsetMin				 = new Vector2(16, -220);
			bar.offsetMax				 = new Vector2(-16, -110);

			var barLayout				 = barObj.AddComponent<HorizontalLayoutGroup>();

			barLayout.spacing			 = 12;
			barLayout.childForceExpandWidth  = true;
			barLayout.childForceExpandHeight = true;
			barLayout.childControlWidth  = true;
			barLayout.childControlHeight = true;

			var onButton   = CreateButton(barObj.transform, "測試角色",   OnClickToggle);
			// Kept so RefreshToggleText can rewrite the label; passing true also searches inactive
			// children.
			_toggleText    = onButton.GetComponentInChildren<Text>(true);
			CreateButton(barObj.transform, "全部回復預設", OnClickResetAll);

			var collapseButton = CreateButton(barObj.transform, "收合", OnClickCollapse);
			// Kept so OnClickCollapse can switch the label between 收合 and 展開.
			_collapseText  = collapseButton.GetComponentInChildren<Text>(true);

			BuildCloseButton(panel, closeTemplate);
		}

		private void BuildBody(GameObject panel)
		{
			// 功能鈕列以下
			_body				= NewUINode("Body", panel.transform);
			RectTransform body	= _body.transform as RectTransform;

			StretchFull(body);
			body.offsetMin		= new Vector2(16, 16);
			// The top inset of 232 starts the body just under the button bar, which ends at 220.
			body.offsetMax		= new Vector2(-16, -232);

			// 狀態文字
			GameObject statusObj	= NewUINode("txt_Status", _body.transform);
			RectTransform status	= statusObj.transform as RectTransform;

			status.anchorMin		= new Vector2(0, 1);
			status.anchorMax		= new Vector2(1, 1);
			status.pivot			= new Vector2(0.5f, 1);
			status.offsetMin		= new Vector2(8, -50);
			status.offsetMax		= new Vector2(-8, 0);

			_statusText				= statusObj.AddComponent<Text>();

			ApplyText(_statusText, "", 26, TextAnchor.MiddleLeft);
			_statusText.color		= new Color(0.75f, 0.75f, 0.85f, 1);

			// 捲動清單
			GameObject holderObj		 = NewUINode("ScrollHolder", _body.transform);
			RectTransform holder         = holderObj.transform as RectTransform;

			StretchFull(holder);
			// The top inset of 56 leaves room for the 50-unit status line.
			holder.offsetMax			 = new Vector2(0, -56);

			_listContent				 = BuildScroll(holderObj.transform);
		}

		private void BuildCloseButton(GameObject panel, GameObject closeTemplate)
		{
			// 和測試工具角落的關閉鈕同款素材，縮小一點
			GameObject closeButtonObj;

			if (closeTemplate != null)
			{
				closeButtonObj = UnityEngine.Object.Instantiate(closeTemplate, panel.transform);
				closeButtonObj.SetActive(true);

				// 點擊改由 ClickEvent 處理，拆掉原本的 Button
				Button button = closeButtonObj.GetComponent<Button>();
				if (button != null)
					UnityEngine.Object.Destroy(button);
			}
			else
			{
				// 沒素材就退回純文字按鈕
				closeButtonObj = NewUINode("Button_Close", panel.transform);
				(closeButtonObj.transform as RectTransform).sizeDelta = new Vector2(100, 100);

				var bg         = closeButtonObj.AddComponent<Image>();
				bg.color       = new Color(0.72f, 0.18f, 0.18f, 0.92f);

				GameObject txt = NewUINode("Text", closeButtonObj.transform);
				StretchFull(txt.transform as RectTransform);

				var text       = txt.AddComponent<Text>();
				ApplyText(text, "✕", 48, TextAnchor.MiddleCenter);
				text.raycastTarget = false;
			}

			closeButtonObj.name		= "Button_Close";

			RectTransform rect			  = closeButtonObj.transform as RectTransform;
			// Pinned to the panel's top-right corner, 8 units in and 4 down, at 0.7 scale, inside
			// the 180 units that BuildHeader keeps clear of the title.
			rect.anchorMin				  = rect.anchorMax = new Vector2(1, 1);
			rect.pivot					  = new Vector2(1, 1);
			rect.anchoredPosition		  = new Vector2(-8, -4);
			rect.localScale				  = Vector3.one * 0.7f;

			// Reuses a ClickEvent already on the template or adds one; assigning OnClickCall
			// replaces any previous handler.
			ClickEvent click			  = closeButtonObj.GetComponent<ClickEvent>();
			if (click == null)
				click					  = closeButtonObj.AddComponent<ClickEvent>();

			click.OnClickCall			  = OnClickBack;
		}

		/// <summary>
		/// 建一條縱向捲動清單
		/// 底板用近全透明的顏色，才吃得到指向
		/// </summary>
		private Transform BuildScroll(Transform parent)
		{
			GameObject scrollObj		= NewUINode("Scroll", parent);
			StretchFull(scrollObj.transform as RectTransform);

			var background				= scrollObj.AddComponent<Image>();
			background.color			= new Color(0, 0, 0, 0.004f);

			var scroll					= scrollObj.AddComponent<ScrollRect>();

			// Viewport
			GameObject viewportObj		= NewUINode("Viewport", scrollObj.transform);
			RectTransform viewport		= viewportObj.transform as RectTransform;

			StretchFull(viewport);
			// RectMask2D clips rows that scroll outside the viewport.
			viewportObj.AddComponent<RectMask2D>();

			// Content
			GameObject contentObj		= NewUINode("Content", viewportObj.transform);
			RectTransform content		= contentObj.transform as RectTransform;

			// Content is pinned to the top and grows downward. The ContentSizeFitter sets its
			// height from the VerticalLayoutGroup's preferred size, so a scroll range appears once
			// the rows are taller than the viewport.
			content.anchorMin			= new Vector2(0, 1);
			content.anchorMax			= new Vector2(1, 1);
			content.pivot				= new Vector2(0.5f, 1);
			content.offsetMin			= Vector2.zero;
			content.offsetMax			= Vector2.zero;

			var contentLayout			= contentObj.AddComponent<VerticalLayoutGroup>();

			contentLayout.spacing		= 10;
			contentLayout.padding		= new RectOffset(4, 4, 4, 4);
			contentLayout.childForceExpandWidth   = true;
			contentLayout.childForceExpandHeight  = false;
			contentLayout.childControlWidth  = true;
			contentLayout.childControlHeight = true;

			var fitter					= contentObj.AddComponent<ContentSizeFitter>();
			fitter.verticalFit			= ContentSizeFitter.FitMode.PreferredSize;

			// ScrollRect
			scroll.viewport				= viewport;
			scroll.content				= content;
			scroll.horizontal			= false;
			scroll.vertical				= true;
			scroll.movementType			= ScrollRect.MovementType.Clamped;
			scroll.scrollSensitivity	= 40;

			return content.transform;
		}

		/// <summary>
		/// 重新抓一次測試角色層底下的 Spine 系清單
		/// 角色模型是晚點才生的，不能只在 Initialize 抓一次
		/// </summary>
		private void RebuildRows()
		{
			// 先記下原本的項目，角色重抓後才能對回原本的預設值
			var remembered = new List<CharacterEntry>(_entries);

			// Walks the children backward and schedules each old row for destruction.
			for (int i = _listContent.childCount - 1; i >= 0; i--)
				UnityEngine.Object.Destroy(_listContent.GetChild(i).gameObject);

			_entries.Clear();
			// Cleared so that if the lookup fails, FocusCharacter has nothing to scroll.
			_testScroll = null;

			if (!TryGetRoots(out var safeRoot, out var testRoot))
			{
				_statusText.text = $"找不到大廳背景（CanvasBackground／{NODE_TEST_SAFE_AREA_ROOT}）";
				return;
			}

			// The first ScrollRect anywhere under the test layer, inactive ones included; if none
			// is found, the 看 buttons do nothing.
			_testScroll		= testRoot.GetComponentInChildren<ScrollRect>(true);

			// Inactive characters are included too, and hierarchy order sets the row numbers and
			// focus positions.
			var spines		= testRoot.GetComponentsInChildren<Spine.Unity.SkeletonGraphic>(true);

			foreach (var spine in spines)
			{
				var rect            = spine.rectTransform;
				// Matched by RectTransform reference. Entries whose character is gone are dropped,
				// and a character seen for the first time records its current values as its
				// defaults, so edits made before a reopen never become defaults.
				CharacterEntry entry = remembered.Find(e => e.Rect == rect);

				// 新來的角色記下原始位置當「預設」
				if (entry == null)
				{
					entry				= new CharacterEntry();
					entry.Rect          = rect;
					entry.Label			= ResolveLabel(spine);
					entry.DefaultY      = rect.anchoredPosition.y;
					entry.DefaultScale  = rect.localScale;
				}

				_entries.Add(entry);
				// The index is the entry's position in _entries; the row shows it plus one.
				BuildRow(entry, _entries.Count - 1);
			}

			_statusText.text   = spines.Length == 0
				? $"{NODE_TEST_SAFE_AREA_ROOT} 底下沒有 Spine 角色"
				: $"共 {spines.Length} 隻｜高度＝anchoredPosition.y，縮放＝localScale（等比）｜輸入完按 Enter 或點別處套用";
		}

		/// <summary>
		/// Each row holds a flexible name, two labeled inputs, and fixed-width 看 and 預設 buttons.
		/// </summary>
		private void BuildRow(CharacterEntry entry, int index)
		{
			GameObject rowObj		= NewUINode($"Row_{index}", _listContent);
			var rowImage			= rowObj.AddComponent<Image>();
			rowImage.color			= new Color(1, 1, 1, 0.05f);

			var rowSize				= rowObj.AddComponent<LayoutElement>();
			rowSize.preferredHeight	= ROW_HEIGHT;

			var rowLayout			= rowObj.AddComponent<HorizontalLayoutGroup>();
			rowLayout.spacing		= 10;
			rowLayout.padding		= new RectOffset(10, 10, 10, 10);
			rowLayout.childAlignment = TextAnchor.MiddleLeft;
			rowLayout.childForceExpandWidth   = false;
			rowLayout.childForceExpandHeight  = true;
			rowLayout.childControlWidth  = true;
			rowLayout.childControlHeight = true;

			// 職業名稱
			GameObject nameObj		= NewUINode("txt_Name", rowObj.transform);

			var nameText			= nameObj.AddComponent<Text>();
			// Best fit shrinks long names from 26 down to 16 instead of widening the row.
			ApplyText(nameText, $"{index + 1}. {entry.Label}", 26, TextAnchor.MiddleLeft);
			nameText.horizontalOverflow = HorizontalWrapMode.Wrap;
			nameText.resizeTextForBestFit = true;
			nameText.resizeTextMinSize    = 16;
			nameText.resizeTextMaxSize    = 26;

			var nameSize			= nameObj.AddComponent<LayoutElement>();
			nameSize.flexibleWidth	= 1;
			nameSize.minWidth		= 160;		// 防止 flexibleWidth 把後面的輸入框寬度吞掉，導致顯示超出面板造成遮擋

			// 高度輸入框
			CreateLabeledInput(rowObj.transform, "高", out entry.HeightInput);

			// 縮放輸入框
			CreateLabeledInput(rowObj.transform, "縮放", out entry.ScaleInput);

			// 套用（Enter 或離開輸入框）
			entry.HeightInput.onEndEdit.AddListener(value => ApplyHeight(entry, value));
			entry.ScaleInput.onEndEdit.AddListener(value => ApplyScale(entry, value));

			// 看 ─ 把測試層的捲動推到這隻角色的位置好對焦
			SetFixedWidth(CreateButton(rowObj.transform, "看",    () => FocusCharacter(index)), 90);

			// 重設
			SetFixedWidth(CreateButton(rowObj.transform, "預設", () => ResetEntry(entry)),     110);

			// Fills both fields with the character's current values; SetTextWithoutNotify keeps
			// this from triggering the apply listeners.
			RefreshEntry(entry);
		}

		#endregion

		#region 套用

		private void ApplyHeight(CharacterEntry entry, string value)
		{
			// A parse failure or a destroyed Rect leaves the position as it was, and RefreshEntry
			// then overwrites the typed text with the real value; x is always kept.
			if (entry.Rect != null && TryParse(value, out float height))
			{
				var position		   = entry.Rect.anchoredPosition;
				entry.Rect.anchoredPosition = new Vector2(position.x, height);
			}

			RefreshEntry(entry);
		}

		private void ApplyScale(CharacterEntry entry, string value)
		{
			// A parsed value is applied to all three axes, so a scale that was flipped or
			// non-uniform becomes uniform until 預設 restores DefaultScale. For example, 0.005 fails
			// the MIN_SCALE check and the field reverts.
			if (entry.Rect != null && TryParse(value, out float scale) && scale >= MIN_SCALE)
				entry.Rect.localScale = new Vector3(scale, scale, scale);

			RefreshEntry(entry);
		}

		private void ResetEntry(CharacterEntry entry)
		{
			if (entry.Rect != null)
			{
				var position		   = entry.Rect.anchoredPosition;
				// Only y and the scale are restored; the current x position stays.
				entry.Rect.anchoredPosition = new Vector2(position.x, entry.DefaultY);
				entry.Rect.localScale       = entry.DefaultScale;
			}

			RefreshEntry(entry);
		}

		private static void RefreshEntry(CharacterEntry entry)
		{
			// If the character was destroyed, the fields keep their last text.
			if (entry.Rect == null)
				return;

			// Uses the invariant culture. Height keeps up to two decimals and scale up to three,
			// so 123.456 shows as "123.46" and 1 as "1"; only the x scale is shown.
			entry.HeightInput.SetTextWithoutNotify(entry.Rect.anchoredPosition.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
			entry.ScaleInput.SetTextWithoutNotify(entry.Rect.localScale.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// 把測試層那條 ScrollRect 的 horizontalNormalizedPosition 推到這隻角色的位置好對焦
		/// 依清單序號平均分配到 0 ~ 1
		/// </summary>
		private void FocusCharacter(int index)
		{
			// With zero or one entry there is no range to spread indexes across, and this also
			// avoids dividing by zero.
			if (_testScroll == null || _entries.Count <= 1)
				return;

			_testScroll.StopMovement();

			// Indexes are spread evenly, not by where the characters actually sit: with 5 entries,
			// index 2 gives 2/4 = 0.5 and index 4 gives 1.
			_testScroll.horizontalNormalizedPosition = (float)index / (_entries.Count - 1);
		}

		#endregion

		#region 按鈕

		private void OnClickToggle()
		{
			// Reads the layer's real state instead of a stored flag, so changes made elsewhere are
			// respected.
			SetTestOn(!IsTestOn());
			RefreshToggleText();
		}

		private void OnClickResetAll()
		{
			foreach (var entry in _entries)
				ResetEntry(entry);
		}

		private void OnClickCollapse()
		{
			// The body's own active state serves as the expanded flag.
			bool expand				   = !_body.activeSelf;
			_body.SetActive(expand);

			var panel				   = _body.transform.parent as RectTransform;
			// The panel pivot is at the bottom, so the bottom edge stays put and the top moves
			// down; the top-anchored title and bar move with it.
			panel.sizeDelta			   = new Vector2(panel.sizeDelta.x, expand ? PANEL_HEIGHT : 240);

			_collapseText.text		   = expand ? "收合" : "展開";
		}

		private void OnClickBack()
		{
			// Hides first, which also shows the QA menu again, then tells the owner.
			HideCanvas();
			actionClose?.Invoke();
		}

		private void RefreshToggleText()
		{
			if (_toggleText != null)
				_toggleText.text = IsTestOn() ? "測試角色：開" : "測試角色：關";
		}

		#endregion

		#region 共用工具

		/// <summary>
		/// 找出大廳背景（CanvasBackground）底下的兩個子層
		/// 透過大廳服務定位器取得 CanvasBackground
		/// </summary>
		private static bool TryGetRoots(out Transform safeRoot, out Transform testRoot)
		{
			safeRoot = null;
			testRoot = null;

			// Fails when the service isn't registered or the background object has been destroyed.
			if (!LobbyServiceLocator.Inst.TryGetService(out CanvasBackground background) ||
				background == null)
				return false;

			var canvasTransform = background.transform;

			safeRoot = canvasTransform.Find(NODE_SAFE_AREA_ROOT);
			testRoot = canvasTransform.Find(NODE_TEST_SAFE_AREA_ROOT);

			// Both must exist; on a partial match the result is false, though the found layer may
			// still be in its out parameter.
			return safeRoot != null && testRoot != null;
		}

		private static void SetGroupVisible(Transform root, bool visible)
		{
			// Adds a CanvasGroup if missing, so after the first toggle IsTestOn always finds one
			// on the test layer.
			var canvasGroup			 = root.GetComponent<CanvasGroup>();
			if (canvasGroup == null)
				canvasGroup			 = root.gameObject.AddComponent<CanvasGroup>();

			canvasGroup.alpha		 = visible ? 1 : 0;
			canvasGroup.blocksRaycasts = visible;
			canvasGroup.interactable   = visible;
		}

		/// <summary>顯示用職業名稱（查角色表與多語名稱，找不到就退回皮膚 ID）</summary>
		private static string ResolveLabel(Spine.Unity.SkeletonGraphic spine)
		{
			if (spine.skeletonDataAsset == null)
				return spine.name;

			// The asset name without the _SkeletonData suffix is used as the skin ID. Fallbacks:
			// with no asset the label is the object's name; with no character or name ID, or an
			// empty localized string, it is the skin name alone.
			string spine_name		= spine.skeletonDataAsset.name.Replace("_SkeletonData", "");
			int character_id		= SkinTable.Inst.FindCharacterIDBySkinID(spine_name);
			CharacterClass data		= character_id > 0 ? CharacterTable.Inst.FindDataByID(character_id) : null;

			if (data == null || data.CHARACTERS_NAME_ID <= 0)
				return spine_name;

			string name				= LocalizationMGR.Inst.GetLocalizedString(data.CHARACTERS_NAME_ID.ToString());

			if (!string.IsNullOrEmpty(name))
				return $"{name} {spine_name}";		// 名稱＋皮膚名，對得回角色模型命名

			return spine_name;
		}

		private static bool TryParse(string value, out float result)
		{
			// NumberStyles.Float with the invariant culture accepts "1.5", "-20" or "1e2", but not
			// "1,5".
			return float.TryParse(value, System.Globalization.NumberStyles.Float,
								  System.Globalization.CultureInfo.InvariantCulture, out result);
		}

		/// <summary>一排「標籤＋輸入框」</summary>
		private void CreateLabeledInput(Transform parent, string label, out InputField input)
		{
			GameObject labelObj		= NewUINode($"txt_{label}", parent);

			var labelText			= labelObj.AddComponent<Text>();
			ApplyText(labelText, label, 26, TextAnchor.MiddleRight);
			// "縮放" has two characters and gets 60 units; "高" gets 34.
			SetFixedWidth(labelObj, label.Length > 1 ? 60 : 34);	// 「縮放」兩個字比「高」寬

			// 輸入框：深色底 + 白字
			GameObject fieldObj		= NewUINode($"input_{label}", parent);

			var fieldBg				= fieldObj.AddComponent<Image>();
			fieldBg.color			= new Color(0.16f, 0.15f, 0.26f, 1f);

			SetFixedWidth(fieldObj, 150);

			GameObject textObj		= NewUINode("Text", fieldObj.transform);
			RectTransform textRect  = textObj.transform as RectTransform;
			StretchFull(textRect);
			textRect.offsetMin		= new Vector2(10, 4);
			textRect.offsetMax		= new Vector2(-10, -4);

			var text				= textObj.AddComponent<Text>();
			ApplyText(text, "", 28, TextAnchor.MiddleCenter);
			text.supportRichText    = false;

			input					= fieldObj.AddComponent<InputField>();
			input.textComponent		= text;
			// DecimalNumber limits what can be typed, but the text is still parsed again on end
			// edit.
			input.contentType		= InputField.ContentType.DecimalNumber;
			input.lineType			= InputField.LineType.SingleLine;
		}

		private GameObject CreateButton(Transform parent, string label, Action onClick)
		{
			// 有素材就直接複製主選單的按鈕（圖片、字體都跟大廳這顆一樣）
			GameObject obj;
			if (_buttonTemplate != null)
			{
				// The copy keeps the template's images, font and any ClickEvent; its Button is
				// removed just below.
				obj = UnityEngine.Object.Instantiate(_buttonTemplate, parent);

				// 點擊改由 ClickEvent 處理，拆掉原本的 Button
				Button button = obj.GetComponent<Button>();
				if (button != null)
					UnityEngine.Object.Destroy(button);
			}
			else
			{
				obj = NewUINode("Button", parent);

				var bg		= obj.AddComponent<Image>();
				bg.color	= new Color(0.22f, 0.22f, 0.30f, 1f);

				GameObject txt = NewUINode("Text", obj.transform);
				StretchFull(txt.transform as RectTransform);

				var fallbackText = txt.AddComponent<Text>();
				ApplyText(fallbackText, "", 30, TextAnchor.MiddleCenter);
			}

			obj.name = "Button_" + label;
			obj.SetActive(true);
			obj.transform.localScale = Vector3.one;	// 大廳按鈕可能有按下動畫在縮放，副本一律重置

			// Only the first Text found, inactive ones included, gets the label.
			var text = obj.GetComponentInChildren<Text>(true);
			if (text != null)
				text.text = label;

			ClickEvent click = obj.GetComponent<ClickEvent>();
			if (click == null)
				click = obj.AddComponent<ClickEvent>();

			// Wrapped so a null onClick is simply ignored.
			click.OnClickCall = () => onClick?.Invoke();

			return obj;
		}

		private static void SetFixedWidth(GameObject node, float width)
		{
			LayoutElement element = node.GetComponent<LayoutElement>();
			if (element == null)
				element = node.AddComponent<LayoutElement>();

			// Equal min and preferred widths with zero flexibility keep the node at exactly this
			// width in a layout group.
			element.minWidth		= width;
			element.preferredWidth  = width;
			element.flexibleWidth   = 0;
		}

		private void ApplyText(Text text, string content, int fontSize, TextAnchor anchor)
		{
			text.text				 = content;
			text.font				 = _font;
			text.fontSize			 = fontSize;
			text.alignment			 = anchor;
			text.color				 = Color.white;
			// By default text neither wraps nor clips; BuildRow switches the name text back to
			// Wrap.
			text.horizontalOverflow  = HorizontalWrapMode.Overflow;
			text.verticalOverflow    = VerticalWrapMode.Overflow;
		}

		/// <summary>
		/// 字型優先借自大廳按鈕的 Text
		/// 找不到才退回內建的 LegacyRuntime.ttf
		/// </summary>
		private static Font ResolveFont(GameObject template)
		{
			Text source = null;
			if (template != null)
				source = template.GetComponentInChildren<Text>(true);

			if (source != null && source.font != null)
				return source.font;

			// Built-in font used when the template is null or has no Text with a font.
			return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
		}

		private static GameObject NewUINode(string nodeName, Transform parent)
		{
			// Given a RectTransform so it can be laid out as UI; the false in SetParent keeps its
			// local values relative to the parent rather than to the world.
			var node			= new GameObject(nodeName, typeof(RectTransform));
			node.transform.SetParent(parent, false);

			return node;
		}

		private static void StretchFull(RectTransform rect)
		{
			if (rect == null)
				return;

			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.pivot     = new Vector2(0.5f, 0.5f);
			rect.offsetMin = Vector2.zero;
			rect.offsetMax = Vector2.zero;
		}

		private void SetVisible(bool visible)
		{
			// Creates the group on demand if it isn't there yet.
			if (_canvasGroup == null)
				_canvasGroup = EnsureCanvasGroup();

			_canvasGroup.alpha		   = visible ? 1 : 0;
			_canvasGroup.blocksRaycasts = visible;
			_canvasGroup.interactable   = visible;
		}

		private CanvasGroup EnsureCanvasGroup()
		{
			var group				   = GetComponent<CanvasGroup>();
			if (group == null)
				group				   = gameObject.AddComponent<CanvasGroup>();

			return group;
		}

		#endregion
	}
}
