using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Simple callback for a scroll example.
/// </summary>
public class ScrollIndexCallback3 : MonoBehaviour
{
    public Text text;

    /// <summary>
    /// Shows "Cell " plus idx; does nothing when text is unassigned.
    /// </summary>
    void ScrollCellIndex(int idx)
    {
        var str = "Cell " + idx;
        if (text != null)
        {
            text.text = str;
        }
    }
}
