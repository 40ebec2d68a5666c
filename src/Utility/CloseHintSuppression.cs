/*
 * Lets one owner at a time hide the close hints of other UI beneath it. Begin disables the
 * Graphics under each registered hint transform, and every active Text showing the localized hint
 * message, when they sit on another root canvas drawn below the owner's. End re-enables exactly
 * those Graphics. Hints registered while an owner is active are hidden at once, but matching Texts
 * are searched only at Begin.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public static class CloseHintSuppression
    {
        private const string HintMessageId = "825";
        private static readonly List<Transform> _hints = new List<Transform>();
        /// <summary>
        /// Holds only graphics this class disabled; graphics that were already disabled are
        /// skipped, so End never enables one turned off elsewhere.
        /// </summary>
        private static readonly List<Graphic> _hidden = new List<Graphic>();
        private static readonly List<Graphic> _buffer = new List<Graphic>();
        private static Transform _owner;
        private static Canvas _ownerCanvas;

        public static void Register(Transform hint)
        {
            if (hint == null || _hints.Contains(hint)) return;
            Prune();
            _hints.Add(hint);
            if (_owner != null) Hide(hint);
        }

        public static void Unregister(Transform hint)
        {
            if (hint == null) return;
            _hints.Remove(hint);
            // Re-enables hidden graphics on or under the unregistered hint, since IsChildOf also
            // matches the transform itself, and drops destroyed entries.
            for (int i = _hidden.Count - 1; i >= 0; i--)
            {
                Graphic g = _hidden[i];
                if (g == null) _hidden.RemoveAt(i);
                else if (g.transform.IsChildOf(hint)) { g.enabled = true; _hidden.RemoveAt(i); }
            }
        }

        public static void Begin(Transform owner)
        {
            if (owner == null || _owner == owner) return;
            // Switching owners restores the previous owner's hidden graphics before hiding for the
            // new one.
            if (_owner != null) End();
            _owner = owner;
            Canvas c = owner.GetComponentInParent<Canvas>(true);
            _ownerCanvas = c != null ? c.rootCanvas : null;
            Prune();
            for (int i = 0; i < _hints.Count; i++) Hide(_hints[i]);
            HideByText();
        }

        public static void End()
        {
            _owner = null;
            _ownerCanvas = null;
            for (int i = 0; i < _hidden.Count; i++)
                if (_hidden[i] != null) _hidden[i].enabled = true;
            _hidden.Clear();
        }

        private static void Hide(Transform hint)
        {
            // Hints inside the owner are kept, so the owner's own hint stays visible.
            if (hint == null || _owner == null || hint.IsChildOf(_owner) || !IsBelowOwner(hint)) return;
            hint.GetComponentsInChildren<Graphic>(true, _buffer);
            for (int i = 0; i < _buffer.Count; i++) HideGraphic(_buffer[i]);
            _buffer.Clear();
        }

        private static void HideByText()
        {
            string text = FallbackText.Get(HintMessageId, "點擊空白處關閉", "点击空白处关闭", "Tap anywhere to close");
            if (string.IsNullOrEmpty(text)) return;
            UnityEngine.Object[] texts = UnityEngine.Object.FindObjectsByType(typeof(Text), FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < texts.Length; i++)
            {
                Text t = texts[i] as Text;
                if (t == null || t.text != text || t.transform.IsChildOf(_owner) || !IsBelowOwner(t.transform)) continue;
                HideGraphic(t);
            }
        }

        private static bool IsBelowOwner(Transform hint)
        {
            // With no owner canvas, or a hint outside any canvas, the hint counts as below;
            // sharing the owner's root canvas counts as not below.
            if (_ownerCanvas == null) return true;

            Canvas canvas = hint.GetComponentInParent<Canvas>(true);
            if (canvas == null) return true;
            canvas = canvas.rootCanvas;
            if (canvas == _ownerCanvas) return false;
            if (canvas.sortingLayerID != _ownerCanvas.sortingLayerID)
            {
                return SortingLayer.GetLayerValueFromID(canvas.sortingLayerID) < SortingLayer.GetLayerValueFromID(_ownerCanvas.sortingLayerID);
            }
            // On the same sorting layer, ties count as below: an owner at order 10 hides hints at
            // order 10 but not at 11.
            return canvas.sortingOrder <= _ownerCanvas.sortingOrder;
        }

        private static void HideGraphic(Graphic graphic)
        {
            if (graphic == null || !graphic.enabled || _hidden.Contains(graphic)) return;
            graphic.enabled = false;
            _hidden.Add(graphic);
        }

        private static void Prune()
        {
            // Destroyed transforms compare equal to null; removing from the back keeps the
            // remaining indices valid.
            for (int i = _hints.Count - 1; i >= 0; i--)
                if (_hints[i] == null) _hints.RemoveAt(i);
        }
    }
}
