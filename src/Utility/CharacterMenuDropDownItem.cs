/*
 * Draws one sort option. Clicking it reports its serialized Index through SelectCallback. OnSelect
 * shows white text and the marker only when the given index equals its own Index; any other index
 * shows blue-tinted text and hides the marker.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 排序選項項目
    /// </summary>
    public class CharacterMenuDropDownItem : MonoBehaviour
    {
        [SerializeField] private int Index;
        [SerializeField] private Text txt_Title;
        [SerializeField] private Image img_Select;

        public Action<int> SelectCallback;

        private static readonly Color32 SelectedColor = new Color32(255, 255, 255, 255);
        private static readonly Color32 UnselectedColor = new Color32(153, 192, 237, 255);

        public void OnSelect(int index)
        {
            // Every item in the menu receives the same index, so exactly the matching item lights
            // up, assuming each item has a distinct Index.
            if (index == Index)
            {
                txt_Title.color = SelectedColor;
                img_Select.gameObject.SetActive(true);
            }
            else
            {
                txt_Title.color = UnselectedColor;
                img_Select.gameObject.SetActive(false);
            }
        }

        public int OptionIndex => Index;

        public void SetTitle(string title)
        {
            // Only SetTitle checks for a null text field; OnSelect expects both references to be
            // assigned.
            if (txt_Title != null)
            {
                txt_Title.text = title;
            }
        }

        public void OnClick()
        {
            // Nothing happens when no callback has been assigned.
            SelectCallback?.Invoke(Index);
        }
    }
}
