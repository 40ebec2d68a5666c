/*
 * Uses per-skin pixel measurements of a 1282 by 2002 full-body image to place a full-body icon
 * inside a display frame, and returns a localPosition component for each axis. Each aligner
 * converts a frame point into the icon parent's space and scales source pixels by the icon's size
 * and scale. X alignment falls back to the middle column for unmeasured skins, but Y alignment
 * fails for any skin without a head-top row.
 */
using UnityEngine;

/// <summary>
/// 對齊用的人物本次量測資料。其他場景不要修改。
/// </summary>
namespace Utility
{
public static class FullBodyHeadTop
{
    /// <summary>
    /// Both aligners divide the icon's sizeDelta by these values to get parent units per source
    /// pixel.
    /// </summary>
    public const float SourceWidth = 1282f;
    public const float SourceHeight = 2002f;

    /// <summary>
    /// Rows are counted from the image top, and only exact skin ID matches count.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, float> HeadTopRowBySkin =
        new System.Collections.Generic.Dictionary<int, float>
    {
        { 100001, 327f },
        { 100101, 443f },
        { 100201, 240f },
        { 100301, 563f },
        { 100401, 447f },
        { 100501, 552f },
        { 100601, 467f },
        { 100701, 468f },
        { 100801, 457f },
        { 100901, 632f },
        { 101001, 435f },
        { 101101, 543f },
        { 101201, 241f },
        { 101301, 463f },
        { 101401, 437f },
        { 101501, 618f },
        { 101601, 473f },
        { 190901, 260f },
    };

    static readonly System.Collections.Generic.Dictionary<int, float> FaceCenterColumnBySkin =
        new System.Collections.Generic.Dictionary<int, float>
    {
        { 100001, 639f },
        { 100101, 633f },
        { 100102, 635f },
        { 100201, 627f },
        { 100202, 641f },
        { 100301, 627f },
        { 100302, 628f },
        { 100303, 622f },
        { 100401, 637f },
        { 100402, 625f },
        { 100501, 634f },
        { 100601, 627f },
        { 100701, 636f },
        { 100702, 640f },
        { 100801, 625f },
        { 100901, 632f },
        { 100902, 631f },
        { 101001, 631f },
        { 101101, 628f },
        { 101201, 628f },
        { 101301, 642f },
        { 101302, 628f },
        { 101401, 624f },
        { 101501, 629f },
        { 101601, 641f },
        { 190901, 624f },
    };

    public static float GetFaceColumn(int skinID)
    {
        // Unmeasured skins get column 641, the image centre, so horizontal alignment still
        // succeeds for them.
        return FaceCenterColumnBySkin.TryGetValue(skinID, out float column) ? column : SourceWidth * 0.5f;
    }

    /// <summary>
    /// 以顯示框中心（加上 frameLocalX 偏移）對齊人臉中心欄位，回傳 localPosition.x。
    /// </summary>
    public static bool TryGetFaceAlignedX(
        RectTransform iconRect, RectTransform frame, int skinID, float frameLocalX, out float x)
    {
        x = 0f;
        // The result is a position in the icon parent's space, so the method fails when that
        // parent is not a RectTransform.
        if (iconRect == null || frame == null || !(iconRect.parent is RectTransform parent))
        {
            return false;
        }

        Vector3 worldCenter = frame.TransformPoint(new Vector3(frame.rect.center.x + frameLocalX, frame.rect.center.y, 0f));
        float centerInIconParent = parent.InverseTransformPoint(worldCenter).x;
        float unitPerPixel = iconRect.sizeDelta.x / SourceWidth * Mathf.Abs(iconRect.localScale.x);
        // Moves the icon so its face column, measured from the pivot, sits on the frame centre.
        // For example, width 641, scale 1, pivot 0.5 and column 633 give 0.5 units per pixel and
        // (633 - 641) * 0.5 = -4, so x is the centre plus 4.
        x = centerInIconParent - (GetFaceColumn(skinID) - iconRect.pivot.x * SourceWidth) * unitPerPixel;
        return true;
    }

    /// <summary>
    /// 來源像素是上排 y=0；此值直接對應查圖軟體的 row。
    /// </summary>
    public static bool TryGetRow(int skinID, out float row)
    {
        return HeadTopRowBySkin.TryGetValue(skinID, out row);
    }

    public static float UnitsPerRow(RectTransform iconRect)
    {
        return iconRect.sizeDelta.y / SourceHeight * Mathf.Abs(iconRect.localScale.y);
    }

    /// <summary>
    /// 回傳 RectTransform.localPosition.y。
    /// 以 frame 的上緣對齊頭頂位置。
    /// marginRows=8 代表比可視上緣低 8 格。
    /// </summary>
    public static bool TryGetAlignedY(
        RectTransform iconRect, RectTransform frame, int skinID, float marginRows, out float y)
    {
        y = 0f;
        if (iconRect == null || frame == null || !TryGetRow(skinID, out float row) ||
            !(iconRect.parent is RectTransform parent))
        {
            return false;
        }

        Vector3 worldFrameTop = frame.TransformPoint(new Vector3(0f, frame.rect.yMax, 0f));
        float frameTopInIconParent = parent.InverseTransformPoint(worldFrameTop).y;
        float unitPerRow = UnitsPerRow(iconRect);
        // This is the distance from the pivot up to the image's top edge, in parent units.
        float visualTopFromPivot = (1f - iconRect.pivot.y) * SourceHeight * unitPerRow;

        // Puts the head-top row marginRows below the frame top. For example, height 1001, scale 1,
        // pivot 0.5, row 327 and margin 8 give y = frameTop - 4 + 163.5 - 500.5 = frameTop - 341,
        // which leaves the head 4 units under the frame top.
        y = frameTopInIconParent - marginRows * unitPerRow + row * unitPerRow - visualTopFromPivot;
        return true;
    }
}
}
