/*
 * Wraps the character story screen's UI prefabs in two plain view classes. StudentStoryCardView
 * drives a character card in the right-hand list and StudentStoryChapterView drives a chapter row
 * in the left-hand list. Each constructor resolves child objects by fixed paths and wires the
 * click callback, so the constructor must run before any setter. SetData fills content and resets
 * per-card flags, and callers apply state such as red points or SetState afterwards. Chapter
 * reward icons load asynchronously, and per-slot version counters make late callbacks for reused
 * or hidden slots do nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
  /// <summary>
  /// Sprites the chapter view picks from by lock, current and cleared state and by reward rarity.
  /// </summary>
  [Serializable]
  public class StudentStoryCanvasSprites
  {
    public Sprite ChapterFrame;
    public Sprite NumWhite;
    public Sprite NumCyan;
    public Sprite ButtonCurrent;
    public Sprite ButtonDone;
    public Sprite ButtonLocked;
    public Sprite ItemBoxN;
    public Sprite ItemBoxR;
    public Sprite ItemBoxSR;
    public Sprite ItemBoxSSR;
    public Sprite ClaimOn;
    public Sprite ClaimOff;
  }

  // 角色剧情卡片（Canvas 右侧列表项）
  public class StudentStoryCardView
  {
    /// <summary>
    /// Root of the card; every child lookup is a path relative to it.
    /// </summary>
    public readonly RectTransform Rect;

    private readonly Image        _imgBanner;
    private readonly GameObject   _objGeneric;
    private readonly Image        _imgAvatar;
    private readonly Image        _imgLine;
    private readonly Text         _txtName;
    private readonly Text         _txtStory;
    private readonly CanvasGroup  _toggleUp;
    private readonly GameObject   _objRedPoint;
    private readonly GameObject   _objClear;
    private readonly GameObject   _objBlock;
    private readonly Text         _txtBlock;

    /// <summary>
    /// Parallel lists where entry i of _dimBaseColors is the undimmed color of _dimGraphics[i];
    /// ApplyDim and SetBaseColor rely on both staying aligned.
    /// </summary>
    private readonly List<Graphic> _dimGraphics   = new List<Graphic>();
    private readonly List<Color>   _dimBaseColors = new List<Color>();
    /// <summary>
    /// Prefab line color, captured once so it can be restored when no art is given.
    /// </summary>
    private readonly Color         _lineDefaultColor;

    public string PlotKey       { get; private set; }
    public string CharacterId   { get; private set; }
    public string CharacterName { get; private set; }
    public string StoryName     { get; private set; }

    // 未获得时整卡压暗
    private const float NOT_OBTAINED_BRIGHTNESS = 0.55f;

    // 剧情标题字号
    private const int STORY_FONT    = 48;
    /// <summary>
    /// Smaller story font used when the current image suffix equals "_en".
    /// </summary>
    private const int STORY_FONT_EN = 37;
    private const string LOCALE_SUFFIX_EN = "_en";

    public StudentStoryCardView(RectTransform rect, Action<StudentStoryCardView> onClick)
    {
      Rect = rect;

      // Each path must exist in the prefab; a missing child makes Transform.Find return null and
      // the constructor throws.
      _imgBanner  = Find<Image>("img_Banner");
      _objGeneric = rect.Find("Generic").gameObject;
      _imgAvatar  = Find<Image>("Generic/img_Avatar");
      _imgLine    = Find<Image>("Generic/img_Line");
      _txtName    = Find<Text>("txt_Name");
      _txtStory   = Find<Text>("txt_Story");
      _toggleUp   = Find<CanvasGroup>("img_ToggleUp");
      _objRedPoint = rect.Find("img_RedPoint").gameObject;
      _objClear    = rect.Find("img_Clear").gameObject;
      _objBlock    = rect.Find("obj_Block").gameObject;
      _txtBlock    = Find<Text>("obj_Block/txt_Block");

      // 未获得压暗作用于除「遮罩/红点/通关」之外的所有元素
      // 按变换关系（而非索引顺序）判断，结构调整时避免错层
      Graphic[] graphics = rect.GetComponentsInChildren<Graphic>(true);
      foreach (Graphic graphic in graphics)
      {
        Transform tf = graphic.transform;
        if (tf.IsChildOf(_objBlock.transform)
          || tf.IsChildOf(_objRedPoint.transform)
          || tf.IsChildOf(_objClear.transform))
        {
          continue;
        }
        // Base colors come from the prefab, so dimming always scales from undimmed colors rather
        // than compounding.
        _dimGraphics.Add(graphic);
        _dimBaseColors.Add(graphic.color);
      }

      _lineDefaultColor = _imgLine.color;

      // The callback receives this card; a null onClick makes the click do nothing.
      rect.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => onClick?.Invoke(this);
    }

    public void SetData(string plotKey, string characterId, string characterName, string storyName,
                        bool obtained, string notObtainedText, StudentStoryArt art)
    {
      PlotKey       = plotKey;
      CharacterId   = characterId;
      CharacterName = characterName;
      StoryName     = storyName;

      // A banner sprite replaces the whole generic layout; without one the avatar shows only if
      // art has an avatar, and the line uses art.accent or the prefab color when art is null.
      bool hasBanner = art != null && art.banner != null;
      _imgBanner.gameObject.SetActive(hasBanner);
      _objGeneric.SetActive(!hasBanner);

      if (hasBanner)
      {
        _imgBanner.sprite = art.banner;
      }
      else
      {
        _imgAvatar.gameObject.SetActive(art != null && art.avatar != null);
        if (art != null && art.avatar != null)
          _imgAvatar.sprite = art.avatar;
        // This only records the base color; it is painted by ApplyDim below, so this call must
        // come before ApplyDim.
        SetBaseColor(_imgLine, art != null ? art.accent : _lineDefaultColor);
      }

      _txtName.text  = characterName;
      _txtStory.text = storyName;
      _txtStory.fontSize = LocalizationMGR.Inst.CurrentImageSuffix == LOCALE_SUFFIX_EN
                             ? STORY_FONT_EN
                             : STORY_FONT;

      _objBlock.SetActive(!obtained);
      _txtBlock.text = notObtainedText;
      ApplyDim(!obtained);

      // SetData always clears the toggle, red point and cleared mark, so callers must set them
      // after SetData.
      SetToggleOpen(0f);
      SetRedPoint(false);
      SetCleared(false);
    }

    public void SetToggleOpen(float alpha)
    {
      _toggleUp.alpha = alpha;
    }

    public void SetRedPoint(bool red)
    {
      // SetActive is called only when the state actually changes.
      if (_objRedPoint.activeSelf != red)
        _objRedPoint.SetActive(red);
    }

    public void SetCleared(bool cleared)
    {
      if (_objClear.activeSelf != cleared)
        _objClear.SetActive(cleared);
    }

    private T Find<T>(string path) where T : Component
    {
      return Rect.Find(path).GetComponent<T>();
    }

    // 仅记录底色，由 ApplyDim 统一上色
    private void SetBaseColor(Graphic graphic, Color color)
    {
      // A graphic excluded from dimming (inside the block, red point or clear objects) is not
      // found, and nothing is recorded.
      int index = _dimGraphics.IndexOf(graphic);
      if (index >= 0)
        _dimBaseColors[index] = color;
    }

    // 压暗只缩放颜色分量，保留每个元素原有的透明度层级
    private void ApplyDim(bool dim)
    {
      // With dimming a base color (1, 1, 1, 0.8) becomes (0.55, 0.55, 0.55, 0.8); without dimming
      // the base colors are restored as is.
      float factor = dim ? NOT_OBTAINED_BRIGHTNESS : 1f;
      for (int i = 0; i < _dimGraphics.Count; i++)
      {
        Color c = _dimBaseColors[i];
        _dimGraphics[i].color = new Color(c.r * factor, c.g * factor, c.b * factor, c.a);
      }
    }
  }

  // 章节卡片（Canvas 左侧列表）
  public class StudentStoryChapterView
  {
    /// <summary>
    /// Number of reward slots, matching the prefab children Reward_0 to Reward_2.
    /// </summary>
    public const int MAX_REWARD = 3;

    public readonly RectTransform Rect;
    public readonly CanvasGroup   Group;

    /// <summary>
    /// Set by SetData; SetState reads isDone from it, so before SetData a chapter never shows as
    /// cleared.
    /// </summary>
    public PlotChapterData Data { get; private set; }

    private readonly Image _imgFrame;
    private readonly Image _imgNum;
    private readonly Text  _txtNum;
    private readonly Text  _txtLabel;
    private readonly Text  _txtTitle;

    private readonly List<RectTransform> _rewardRoots   = new List<RectTransform>();
    private readonly List<Image>         _rewardFrames  = new List<Image>();
    private readonly List<Image>         _rewardIcons   = new List<Image>();
    private readonly List<Text>          _rewardCounts  = new List<Text>();
    /// <summary>
    /// Item names per slot, read by OnClickReward to open the item popup.
    /// </summary>
    private readonly string[]            _rewardItemNames = new string[MAX_REWARD];
    /// <summary>
    /// Per-slot counters bumped on every SetRewards; async icon callbacks compare against them.
    /// </summary>
    private readonly int[]               _rewardIconVersion = new int[MAX_REWARD];

    private readonly GameObject          _objClear;
    private readonly GameObject          _objStateMask;
    private readonly GameObject          _objNumMask;
    private readonly RectTransform       _btnRect;
    private readonly Image               _imgBtn;
    private readonly Text                _txtBtn;
    private readonly RectTransform       _lockRect;
    private readonly GameObject          _objRedPoint;

    private readonly StudentStoryCanvasSprites _sprites;

    // 章节内容可超过 2 行（如长后缀括号）；字号适配时换行区域用 2 行高
    private const float TITLE_Y            = -80f;
    private const float TITLE_HEIGHT       = 63f;
    private const float TITLE_Y_TWO_LINE   = -66f;
    private const float TITLE_HEIGHT_TWO_LINE = 82f;
    /// <summary>
    /// FitTitleSize tries sizes from 43 down; 24 is returned when none fits.
    /// </summary>
    private const int   TITLE_FONT_MAX     = 43;
    private const int   TITLE_FONT_MIN     = 24;

    // 章节标题里的后缀括号不换行（如「横滨篇(简中)」），用不换行空格拼接
    private const char NO_BREAK_SPACE = '\u00A0';

    // 按钮/标签按 Canvas 尺寸程序化排版
    private const float BUTTON_RIGHT        = 831f;
    private const float BUTTON_RIGHT_LOCKED = 827f;
    private const float BUTTON_PADDING      = 24f;
    private const float BUTTON_WIDTH        = 200f;
    private const float BUTTON_WIDTH_LOCKED = 222f;
    private const float BUTTON_PADDING_LOCKED = 28f;
    private const float BUTTON_HEIGHT       = 84f;
    private const float BUTTON_FONT         = 32f;
    private const float BUTTON_FONT_LOCKED  = 28f;
    private const float LOCK_ICON_SIZE      = 48f;
    private const float LOCK_ICON_GAP       = 8f;
    private const float REWARD_STEP         = 130f;

    private static readonly Color COLOR_LABEL        = new Color32(139, 126, 101, 255);
    private static readonly Color COLOR_LABEL_LOCKED = new Color32(95, 100, 105, 255);

    public StudentStoryChapterView(RectTransform rect, StudentStoryCanvasSprites sprites,
                                   Action<StudentStoryChapterView> onClick)
    {
      Rect  = rect;
      _sprites = sprites;
      Group = rect.GetComponent<CanvasGroup>();

      _imgFrame   = Find<Image>("Body/img_Frame");
      _imgNum     = Find<Image>("img_Num");
      _txtNum     = Find<Text>("img_Num/txt_Num");
      _txtLabel   = Find<Text>("Body/txt_Label");
      _txtTitle   = Find<Text>("Body/txt_Title");

      for (int i = 0; i < MAX_REWARD; i++)
      {
        // The cast requires each reward slot to be a RectTransform, and a missing slot throws
        // here.
        RectTransform root = (RectTransform)rect.Find(string.Format("Body/Rewards/Reward_{0}", i));
        _rewardRoots.Add(root);
        _rewardFrames.Add(root.Find("img_ItemFrame").GetComponent<Image>());
        _rewardIcons.Add(root.Find("img_Icon").GetComponent<Image>());
        _rewardCounts.Add(root.Find("txt_Count").GetComponent<Text>());

        // A copy of i gives each click lambda its own slot index instead of the shared loop
        // variable.
        int index = i;
        GameObject go = _rewardFrames[i].gameObject;
        go.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => OnClickReward(index);
        go.GetOrAddComponent<ButtonScaleEffect>();
      }

      _objClear     = rect.Find("Body/img_Clear").gameObject;
      _objStateMask = rect.Find("Body/img_StateMask").gameObject;
      _objNumMask   = rect.Find("img_Num/img_NumMask").gameObject;
      _btnRect      = (RectTransform)rect.Find("Body/btn_Read");
      _imgBtn       = Find<Image>("Body/btn_Read/img_Plate");
      _txtBtn       = Find<Text>("Body/btn_Read/txt_Read");
      _lockRect     = (RectTransform)rect.Find("Body/btn_Read/img_Lock");
      _objRedPoint  = rect.Find("Body/img_RedPoint").gameObject;

      rect.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => onClick?.Invoke(this);
    }

    /// <summary>
    /// displayIndex is padded to two digits (3 gives "03"); the title is laid out at the maximum
    /// size, and showReward false passes null so every reward slot is hidden.
    /// </summary>
    public void SetData(PlotChapterData data, int displayIndex, string label, string title, bool showReward)
    {
      Data = data;

      _txtNum.text   = displayIndex.ToString("00");
      _txtLabel.text = label;
      _txtTitle.text = KeepTrailingParenTogether(title);
      ApplyTitleSize(TITLE_FONT_MAX);

      SetRewards(showReward ? data.awards : null);
    }

    // 从最大字号逐档缩小，返回首个在 2 行高内放得下的字号；都放不下时返回最小字号
    public int FitTitleSize()
    {
      RectTransform rt = _txtTitle.rectTransform;
      Vector2 size     = new Vector2(rt.rect.width, 0f);
      TextGenerationSettings settings = _txtTitle.GetGenerationSettings(size);
      // Best fit is turned off so the generator measures at exactly the trial font size.
      settings.resizeTextForBestFit = false;

      for (int fontSize = TITLE_FONT_MAX; fontSize > TITLE_FONT_MIN; fontSize--)
      {
        settings.fontSize = fontSize;
        // Dividing by pixelsPerUnit converts generator pixels into rect units, comparable with the
        // 82 box height.
        float height = _txtTitle.cachedTextGeneratorForLayout
                                .GetPreferredHeight(_txtTitle.text, settings)
                               / _txtTitle.pixelsPerUnit;
        if (height <= TITLE_HEIGHT_TWO_LINE)
          return fontSize;
      }

      return TITLE_FONT_MIN;
    }

    // 统一字号后重新判定单/双行高
    public void ApplyTitleSize(int size)
    {
      _txtTitle.fontSize            = size;
      // Setting the best-fit maximum too keeps best fit, if the component uses it, from growing
      // past the chosen size.
      _txtTitle.resizeTextMaxSize   = size;
      // The single or double line box is picked again because the new size can change the line
      // count.
      LayoutTitle();
    }

    public void SetState(bool locked, bool isCurrent, string buttonText, StudentStoryCanvasSprites sprites)
    {
      // Cleared comes only from Data.isDone; locked overrides it for the button sprite, so the
      // order is locked, then done, then current.
      bool cleared = Data != null && Data.isDone;

      _imgFrame.sprite = sprites.ChapterFrame;
      _imgNum.sprite   = isCurrent ? sprites.NumCyan : sprites.NumWhite;
      _objNumMask.SetActive(locked);

      _objStateMask.SetActive(locked);
      _txtLabel.color = locked ? COLOR_LABEL_LOCKED : COLOR_LABEL;

      _objClear.SetActive(cleared);
      _imgBtn.sprite = locked ? sprites.ButtonLocked : (cleared ? sprites.ButtonDone : sprites.ButtonCurrent);

      _txtBtn.text     = buttonText;
      _txtBtn.fontSize = (int)(locked ? BUTTON_FONT_LOCKED : BUTTON_FONT);

      // 按钮宽度按文本重算：加长文本不溢出，右边缘固定
      float textWidth = _txtBtn.preferredWidth;
      // Unlocked with a 180 text width gives max(200, 180+48) = 228; locked with a 150 text width
      // gives max(222, 48+8+150+56) = 262.
      float width = locked
                      ? Mathf.Max(BUTTON_WIDTH_LOCKED, LOCK_ICON_SIZE + LOCK_ICON_GAP + textWidth + BUTTON_PADDING_LOCKED * 2f)
                      : Mathf.Max(BUTTON_WIDTH, textWidth + BUTTON_PADDING * 2f);

      float right     = locked ? BUTTON_RIGHT_LOCKED : BUTTON_RIGHT;
      // x is right minus width, so x + width stays at 831 (827 when locked); a width of 228 puts x
      // at 603.
      _btnRect.anchoredPosition = new Vector2(right - width, _btnRect.anchoredPosition.y);
      _btnRect.sizeDelta        = new Vector2(width, BUTTON_HEIGHT);

      _lockRect.gameObject.SetActive(locked);
      RectTransform btnTextRect = (RectTransform)_txtBtn.transform;
      if (locked)
      {
        // 锁图标与文本整体居中，文本排在图标之后
        float groupWidth = LOCK_ICON_SIZE + LOCK_ICON_GAP + textWidth;
        // With width 262 and a 150 text width, the group is 206 wide and starts at 28, so the lock
        // sits at 28 and the text at 84.
        float groupLeft  = (width - groupWidth) * 0.5f;
        _lockRect.anchoredPosition  = new Vector2(groupLeft, _lockRect.anchoredPosition.y);
        btnTextRect.anchoredPosition = new Vector2(groupLeft + LOCK_ICON_SIZE + LOCK_ICON_GAP, btnTextRect.anchoredPosition.y);
        // Four extra units of width give the text a little slack so it does not wrap at its
        // measured width.
        btnTextRect.sizeDelta        = new Vector2(textWidth + 4f, btnTextRect.sizeDelta.y);
      }
      else
      {
        // 无图标，文本水平居中
        btnTextRect.anchoredPosition = new Vector2((width - textWidth) * 0.5f, btnTextRect.anchoredPosition.y);
        btnTextRect.sizeDelta        = new Vector2(textWidth + 4f, btnTextRect.sizeDelta.y);
      }
    }

    public void SetRedPoint(bool red)
    {
      if (_objRedPoint.activeSelf != red)
        _objRedPoint.SetActive(red);
    }

    // 章节标题里的后缀括号用不换行空格拼接：防止「横滨篇(简中)」的括号被换到第二行
    // 仅当标题以「)」结尾、且含「(」时生效；否则原样返回
    private static string KeepTrailingParenTogether(string title)
    {
      if (string.IsNullOrEmpty(title) || !title.EndsWith(")"))
        return title;

      int left = title.LastIndexOf('(');
      if (left < 0)
        return title;

      return title.Substring(0, left) + title.Substring(left).Replace(' ', NO_BREAK_SPACE);
    }

    // 章节标题高度判定：自然高度超过单行框高时视为 2 行（框体 82px）
    // 调整锚点位置与框体大小
    private void LayoutTitle()
    {
      RectTransform rt = _txtTitle.rectTransform;
      Vector2 size     = new Vector2(rt.rect.width, 0f);
      TextGenerationSettings settings = _txtTitle.GetGenerationSettings(size);
      settings.resizeTextForBestFit = false;
      TextGenerator generator = _txtTitle.cachedTextGeneratorForLayout;
      float height = generator.GetPreferredHeight(_txtTitle.text, settings) / _txtTitle.pixelsPerUnit;

      // Measured against the single-line height 63; a natural height of 70 gives y -66 and height
      // 82, and 50 gives y -80 and height 63.
      bool twoLines = height > TITLE_HEIGHT;
      rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, twoLines ? TITLE_Y_TWO_LINE : TITLE_Y);
      rt.sizeDelta        = new Vector2(rt.sizeDelta.x, twoLines ? TITLE_HEIGHT_TWO_LINE : TITLE_HEIGHT);
    }

    // awards 结构：List<List<string>>，每项 [奖励ID, 奖励数量]；最多 3 项
    private void SetRewards(List<List<string>> awards)
    {
      for (int i = 0; i < MAX_REWARD; i++)
      {
        // 版本号自增：重设/停用都会让在途图标回调失效
        int version = ++_rewardIconVersion[i];
        // An entry needs at least an id and a count; extra elements are ignored, and a short or
        // null entry hides its slot.
        bool valid = awards != null && i < awards.Count
                                    && awards[i] != null && awards[i].Count >= 2;
        _rewardRoots[i].gameObject.SetActive(valid);
        if (!valid) continue;

        int index = i;
        _rewardItemNames[i] = awards[i][0];

        // A null itemClass means no icon is requested and the frame falls back to the N box, but
        // the count is still shown.
        ItemClass itemClass = ItemTable.Inst.FindDataByName(awards[i][0]);

        // 复用槽位时先清图，异步回调确认版本未变化后再显示
        _rewardIcons[i].enabled = false;
        // Any pending icon load on this Image is cancelled before a new request or a hidden icon.
        ResourceService.Inst.CancelItemIcon(_rewardIcons[i]);
        _rewardFrames[i].sprite = FrameSprite(itemClass);
        if (itemClass != null)
        {
          if (itemClass.PRIZE_TYPE == "SkillCurrency")
          {
            ResourceService.Inst.GetSkillIconByType(itemClass.PRIZE_TYPE, itemClass.TARGET_ID, (Sprite sprite) =>
            {
              // The callback is dropped if the slot was reset since, if the Image was destroyed,
              // or if no sprite came back.
              if (version != _rewardIconVersion[index]
                  || _rewardIcons[index] == null
                  || sprite == null)
              {
                return;
              }

              _rewardIcons[index].sprite  = sprite;
              _rewardIcons[index].enabled = true;
            });
          }
          else
          {
            // A local copy of the Image is captured for the callback.
            Image icon = _rewardIcons[i];
            ResourceService.Inst.SetItemIcon(icon, itemClass.PRIZE_TYPE, itemClass.TARGET_ID,
                                             _ => icon.enabled = icon.sprite != null);
            // The enabled state is set both here and in the callback, so the icon shows whether
            // its sprite is already on the Image after the call or arrives later.
            icon.enabled = icon.sprite != null;
          }
        }

        // A non-numeric count shows as "x0".
        int count = int.TryParse(awards[i][1], out int parsed) ? parsed : 0;
        _rewardCounts[i].text = "x" + FormatCount(count);

        // Slots are placed 130 apart: x 0, 130 and 260.
        _rewardRoots[i].anchoredPosition = new Vector2(i * REWARD_STEP, _rewardRoots[i].anchoredPosition.y);
      }
    }

    // 点击奖励项弹出奖励详情（复用全局 ItemInfo 弹窗）
    private void OnClickReward(int index)
    {
      string itemName = _rewardItemNames[index];
      // A slot that never held a valid reward has no name and does nothing when clicked.
      if (string.IsNullOrEmpty(itemName))
        return;

      BaseCreate.Inst.ShowItemInfo(0, itemName, null, null, null, false, ItemInfoButtonState.None, false);
    }

    private Sprite FrameSprite(ItemClass itemClass)
    {
      string rarity = null;
      if (itemClass != null)
      {
        // 技能碎片的品质取自被碎片化技能，不是道具自身的 RARITY
        rarity = itemClass.PRIZE_TYPE == "SkillCurrency"
                   ? SkillRarity(itemClass.TARGET_ID)
                   : itemClass.RARITY;
      }

      // A null or unknown rarity falls back to the N frame.
      switch (rarity)
      {
        case "SSR": return _sprites.ItemBoxSSR;
        case "SR":  return _sprites.ItemBoxSR;
        case "R":   return _sprites.ItemBoxR;
        default:    return _sprites.ItemBoxN;
      }
    }

    // 取 TARGET_ID 以「-」分隔的首段技能 ID 反查技能品质
    private static string SkillRarity(string targetID)
    {
      if (string.IsNullOrEmpty(targetID))
        return null;

      // "1024-3" gives skill 1024; a non-numeric first part gives null, and so an N frame.
      string[] splits = targetID.Split('-');
      if (!int.TryParse(splits[0], out int skillID))
        return null;

      SkillTable skillTable = SkillTable.Inst;
      // A missing table or an unknown skill id yields null.
      return skillTable != null ? skillTable.FindDataByID(skillID)?.RARITY : null;
    }

    private static string FormatCount(int count)
    {
      // 999 prints "999", 1500 prints "1.5K" and 12000 prints "12K"; negative counts print
      // unchanged.
      if (count < 1000)
        return count.ToString();

      float val = count / 1000f;
      // InvariantCulture keeps "." as the decimal separator whatever the device locale is.
      return val % 1f != 0
               ? val.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "K"
               : $"{(int)val}K";
    }

    private T Find<T>(string path) where T : Component
    {
      return Rect.Find(path).GetComponent<T>();
    }
  }
}
