/*
 * Displays one mission row and reports taps. Initialize runs once per pooled object to find its
 * two texts and hook the click. ConfigureCell swaps in new data each time the scroll reuses the
 * row.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.UI;

namespace Utility
{
    /// <summary>One mission row of the newbie (Tiro) lists: its text and progress; a tap reports the row and its transform.</summary>
    public class TiroFrameLoopScrollItem : MonoBehaviour
    {
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private Text _txtContent;
        private Text _txtQuantity;
        private TiroFrameItemInfo _info;
        private Action<TiroFrameItemInfo, Transform> _onClick;
        private bool _initialized;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            if (_initialized) return;
            _initialized = true;
            _txtContent = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_Content").GetOrAddComponent<Text>();
            _txtQuantity = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_Quantity").GetOrAddComponent<Text>();
            // The handler reads the row's info at tap time, so it follows the latest
            // ConfigureCell. A row configured with null info ignores taps and keeps its previous
            // texts.
            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => { if (_info != null) _onClick?.Invoke(_info, transform); };
        }

        public void ConfigureCell(TiroFrameItemInfo info, int index)
        {
            _info = info;
            if (info == null) return;
            _txtContent.text = info.content;
            // Progress is capped at the goal; for example, a current count of 7 with a goal of 5
            // shows 5/5.
            _txtQuantity.text = $"{Mathf.Min(info.currentQuantity, info.achievedQuantity)}/{info.achievedQuantity}";
        }

        public void RegisterEvent(Action<TiroFrameItemInfo, Transform> onClick)
        {
            _onClick = onClick;
        }
    }
}
