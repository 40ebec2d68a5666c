/*
 * Keeps the close hints in a static list in push order and makes only the last one active.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lobby
{
    /// <summary>
    /// 社團面板疊開時只顯示最上層面板的「點擊空白處關閉」提示：
    /// Push 隱藏原本最上層的提示並顯示新的，Pop 移除後恢復新的最上層。
    /// </summary>
    public static class SocietiesCloseHintStack
    {
        private static readonly List<Component> _stack = new List<Component>();

        public static void Push(Component hint)
        {
            if (hint == null) return;
            // Removing the hint first means pushing it again moves it to the top instead of
            // duplicating it; destroyed hints fall out through Unity's null check.
            _stack.RemoveAll(x => x == null || x == hint);
            if (_stack.Count > 0) _stack[_stack.Count - 1].gameObject.SetActive(false);
            _stack.Add(hint);
            hint.gameObject.SetActive(true);
        }

        public static void Pop(Component hint)
        {
            if (hint == null) return;
            // A popped hint that is not on top is still removed, and the popped hint itself is not
            // deactivated here.
            _stack.RemoveAll(x => x == null || x == hint);
            if (_stack.Count > 0) _stack[_stack.Count - 1].gameObject.SetActive(true);
        }
    }
}
