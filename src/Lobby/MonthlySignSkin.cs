/*
 * Holds the monthly sign-in art set in the inspector: sprites for calendar cells in two grid
 * layouts, reward frames picked by rarity, titles picked by whether the locale is CJK, and text
 * colours. ApplyLocale moves and resizes the listed RectTransforms and their Text for non-CJK
 * locales, and puts the saved layout back when switching back to CJK. The layout is saved once, on
 * the first switch, and that snapshot is the baseline every later switch returns to.
 */
using System;
using System.Collections.Generic;
using Utility.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
  /// <summary>
  /// 每月簽到造型資產（格子、獎勵框、標題與語系版面調整）。
  /// </summary>
  public class MonthlySignSkin : MonoBehaviour
  {
    /// <summary>
    /// One full set of cell sprites. Normal and Six each carry their own set.
    /// </summary>
    [Serializable]
    public class CellSprites
    {
      public Sprite Signed;
      public Sprite Missed;
      public Sprite Future;
      public Sprite Today;
      public Sprite Locked;

      public Sprite TodayOverlay;
      public Sprite TodayOverlaySigned;

      /// <summary>格背後的獎勵框（N／R／SSR）。</summary>
      public Sprite FrameN;
      public Sprite FrameR;
      public Sprite FrameSSR;

      /// <summary>「補登」字條。</summary>
      public Sprite MakeupBar;
      /// <summary>已補登藍章。</summary>
      public Sprite StampMadeUp;

      /// <summary>依稀有度選獎勵框。</summary>
      public Sprite Frame(string rarity)
      {
        return PickFrame(rarity, FrameN, FrameR, FrameSSR);
      }
    }

    [Header("進度節點")]
    public Sprite NodeArrow;
    public Sprite NodeArrowGot;

    [Header("造型標題（只有中／英兩版圖）")]
    public Sprite TitleZh;
    public Sprite TitleEn;
    public Sprite RewardTitleZh;
    public Sprite RewardTitleEn;

    /// <summary>補登確認對話框與大獎的獎勵框；依獎勵稀有度選。</summary>
    [Header("獎勵框（補登確認 188／大獎 214）")]
    public Sprite DialogFrameN;
    public Sprite DialogFrameR;
    public Sprite DialogFrameSSR;
    public Sprite BigFrameN;
    public Sprite BigFrameR;
    public Sprite BigFrameSSR;

    [Header("補登確認")]
    public Sprite OkPaid;
    public Sprite OkFree;
    public Sprite CostBar;
    public Sprite CostBarPoor;

    [Header("格子")]
    public CellSprites Normal = new CellSprites();
    /// <summary>
    /// The tooltip below ties this set, with SixRowPitch, to months laid out in six rows.
    /// </summary>
    public CellSprites Six = new CellSprites();

    [Tooltip("六列月份格子間距（一般 272→227）")]
    public float SixRowPitch = 227f;

    [Header("補登條字色（底圖在 CellSprites.MakeupBar；字色照 V8 badge-text）")]
    public Color32 BadgeMakeupText = new Color32(53, 53, 53, 255);

    [Tooltip("已補藍章字色（與圓框同色）")]
    public Color32 StampMadeUpText = new Color32(73, 136, 202, 255);

    public Color32 DayText = new Color32(70, 99, 89, 255);
    public Color32 DayTextMissed = new Color32(59, 101, 82, 255);

    /// <summary>已簽／未入學格的獎勵透明度（配方 opacity group 0.4）</summary>
    [Tooltip("已簽／未入學格的獎勵透明度（配方 opacity group 0.4）")]
    public float RewardDimAlpha = 0.4f;

    public Color32 OkText = new Color32(53, 53, 53, 255);
    public Color32 OwnedText = new Color32(53, 53, 53, 255);
    public Color32 OwnedTextPoor = new Color32(190, 100, 118, 255);

    /// <summary>CJK 語系用中文標題圖，其餘用英文。</summary>
    public Sprite Title
    {
      get
      {
        return LocalizationMGR.IsCjkLocale ? TitleZh : TitleEn;
      }
    }

    public Sprite RewardTitle
    {
      get
      {
        return LocalizationMGR.IsCjkLocale ? RewardTitleZh : RewardTitleEn;
      }
    }

    public Sprite DialogFrame(string rarity)
    {
      return PickFrame(rarity, DialogFrameN, DialogFrameR, DialogFrameSSR);
    }

    public Sprite BigFrame(string rarity)
    {
      return PickFrame(rarity, BigFrameN, BigFrameR, BigFrameSSR);
    }

    /// <summary>
    /// Snapshot of one target's position, size and text settings, stored at the same index as its
    /// entry in En.
    /// </summary>
    private struct Original
    {
      public Vector2 Position;
      public Vector2 Size;
      public int FontSize;
      public int MaxSize;
      public int MinSize;
      public float LineSpacing;
    }

    /// <summary>非 CJK 語系的版面調整。</summary>
    [Header("英文版調整（非中日韓語系套用）")]
    public List<LocaleTweak> En = new List<LocaleTweak>();

    [Serializable]
    public class LocaleTweak
    {
      public RectTransform Target;

      /// <summary>字級（0＝不改）</summary>
      [Tooltip("字級（0＝不改）")]
      public int FontSize;

      /// <summary>x 位移</summary>
      [Tooltip("x 位移")]
      public float OffsetX;

      /// <summary>y 位移（往下為正）</summary>
      [Tooltip("y 位移（往下為正）")]
      public float OffsetY;

      /// <summary>加寬（左緣不動）</summary>
      [Tooltip("加寬（左緣不動）")]
      public float ExtraWidth;

      /// <summary>加高（上下置中）</summary>
      [Tooltip("加高（上下置中）")]
      public float ExtraHeight;

      /// <summary>行距（0＝不改）</summary>
      [Tooltip("行距（0＝不改）")]
      public float LineSpacing;
    }

    /// <summary>
    /// Filled lazily by Capture, one entry per En item.
    /// </summary>
    private Original[] _originals;
    /// <summary>
    /// Whether the non-CJK tweaks are in effect. It starts false, which matches the layout as
    /// built.
    /// </summary>
    private bool _enApplied;

    /// <summary>
    /// 非 CJK 語系套用 <see cref="En"/> 的調整；切回 CJK 時復原原始版面。
    /// </summary>
    public void ApplyLocale()
    {
      bool nonCjk = !LocalizationMGR.IsCjkLocale;
      // Does nothing when the requested mode is already in effect, so tweaks never pile up on top
      // of themselves.
      if (nonCjk == _enApplied)
      {
        return;
      }
      if (_originals == null)
      {
        // Because _enApplied starts false, the first real switch is to non-CJK, so this snapshot
        // records the untouched layout.
        _originals = Capture();
      }
      _enApplied = nonCjk;
      for (int i = 0; i < En.Count; i++)
      {
        LocaleTweak t = En[i];
        RectTransform rt = t.Target;
        if (rt == null)
        {
          continue;
        }
        Original o = _originals[i];
        Text txt = rt.GetComponent<Text>();
        // Restores the baseline before any tweak. Switching back to CJK only needs this step, and
        // switching to non-CJK applies its offsets to clean values.
        rt.anchoredPosition = o.Position;
        rt.sizeDelta = o.Size;
        if (txt != null)
        {
          txt.fontSize = o.FontSize;
          txt.resizeTextMaxSize = o.MaxSize;
          txt.resizeTextMinSize = o.MinSize;
          txt.lineSpacing = o.LineSpacing;
        }
        if (nonCjk)
        {
          // Adding ExtraWidth×pivot.x keeps the left edge in place. With pivot x 0.5 and
          // ExtraWidth 40, the width grows by 40 and the centre moves right by 20. OffsetY is
          // subtracted because a positive value means down.
          rt.anchoredPosition += new Vector2(
            t.OffsetX + t.ExtraWidth * rt.pivot.x,
            -t.OffsetY);
          // Height grows around pivot.y without moving the position, so it grows evenly up and
          // down only when pivot.y is 0.5.
          rt.sizeDelta += new Vector2(t.ExtraWidth, t.ExtraHeight);
          if (txt != null)
          {
            if (t.FontSize > 0)
            {
              txt.fontSize = t.FontSize;
              txt.resizeTextMaxSize = t.FontSize;
              // The minimum is the smaller of the original minimum and 60% of the new size. For
              // example, FontSize 30 with an original minimum of 20 gives 18.
              txt.resizeTextMinSize = Mathf.Min(o.MinSize, Mathf.RoundToInt(t.FontSize * 0.6f));
            }
            // A value of zero or less leaves the line spacing at its baseline.
            if (t.LineSpacing > 0f)
            {
              txt.lineSpacing = t.LineSpacing;
            }
          }
        }
      }
    }

    private Original[] Capture()
    {
      var result = new Original[En.Count];
      for (int i = 0; i < En.Count; i++)
      {
        RectTransform rt = En[i].Target;
        if (rt == null)
        {
          // A missing target leaves a default snapshot entry, and ApplyLocale skips that index
          // too.
          continue;
        }
        Text txt = rt.GetComponent<Text>();
        // Targets without Text save zero sizes and a line spacing of 1; ApplyLocale writes text
        // values only when a Text component is present.
        result[i] = new Original
        {
          Position = rt.anchoredPosition,
          Size = rt.sizeDelta,
          FontSize = txt != null ? txt.fontSize : 0,
          MaxSize = txt != null ? txt.resizeTextMaxSize : 0,
          MinSize = txt != null ? txt.resizeTextMinSize : 0,
          LineSpacing = txt != null ? txt.lineSpacing : 1f
        };
      }
      return result;
    }

    /// <summary>
    /// SR shares the R frame. Any other value, null included, gets the N frame.
    /// </summary>
    public static Sprite PickFrame(string rarity, Sprite n, Sprite r, Sprite ssr)
    {
      switch (rarity)
      {
        case "SSR":
          return ssr;
        case "SR":
        case "R":
          return r;
        default:
          return n;
      }
    }
  }
}
