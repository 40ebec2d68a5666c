/*
 * Loads a mini-game prefab through LobbyCreate's clone callback and checks that the clone's root
 * has an IThemeMiniGame of the requested type. It then initializes the clone's controller once,
 * aborts any other running game, and starts the session. _pending records the latest Open request,
 * so a callback for an older request, or for a session that has already closed, is discarded.
 * AbortCurrent clears both the pending request and the current game.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 小遊戲 Prefab 的載入者（進入點）。
    /// 一個時間只允許存在一局；重複開局時直接中止舊局。
    /// </summary>
    public static class ThemeMiniGameHost
    {
        /// <summary>
        /// Instance IDs of clones whose BaseUIController has gone through EnsureInitialized;
        /// entries are never removed.
        /// </summary>
        private static readonly HashSet<int> _initialized = new HashSet<int>();
        /// <summary>
        /// Latest session requested through Open; a clone callback continues only while its session
        /// is still this one.
        /// </summary>
        private static ThemeMiniGameSession _pending;

        /// <summary>目前正在進行的小遊戲。</summary>
        public static IThemeMiniGame Current { get; private set; }

        /// <summary>載入並開啟小遊戲 Prefab。</summary>
        public static void Open(ThemeMiniGameSession session, Action<bool> onOpened = null)
        {
            // A null session or the Unknown type reports failure at once, without loading
            // anything.
            if (session == null || session.Type == ThemeMiniGameType.Unknown)
            {
                Debug.LogError("[ThemeMiniGame] session 未指定款式，不開局");
                onOpened?.Invoke(false);
                return;
            }

            // Overwrites any earlier request. If Open is called for A and then for B before A's
            // clone arrives, A's callback finds _pending is B and cancels itself.
            _pending = session;
            string address = ThemeMiniGameDefine.PrefabAddress(session.Type);
            Singleton<LobbyCreate>.Inst.CloneThemeMiniGame(address, instance =>
            {
                // Also cancels when Finish, Retry or Quit closed the session before the prefab
                // arrived.
                if (!ReferenceEquals(_pending, session) || session.IsClosed)
                {
                    // HideCanceled aborts the stray clone unless it is already the current game.
                    HideCanceled(instance);
                    onOpened?.Invoke(false);
                    return;
                }

                // Cleared before validation, so a failed check below does not leave a stale
                // pending request.
                _pending = null;

                IThemeMiniGame minigame = instance != null
                    ? instance.GetComponent<IThemeMiniGame>() : null;
                if (minigame == null)
                {
                    Debug.LogError("[ThemeMiniGame] " + address + " 載入失敗或根節點沒有 IThemeMiniGame");
                    onOpened?.Invoke(false);
                    return;
                }

                if (minigame.Type != session.Type)
                {
                    Debug.LogError(string.Format(
                        "[ThemeMiniGame] {0} 的款式是 {1}，與 session {2} 不符",
                        address,
                        minigame.Type,
                        session.Type));
                    onOpened?.Invoke(false);
                    return;
                }

                EnsureInitialized(instance);

                // A destroyed Unity component can still be held through the interface reference.
                // The cast lets Unity's overloaded == detect it, so the dead reference is dropped
                // instead of being aborted.
                if (Current is UnityEngine.Object currentObject && currentObject == null)
                {
                    Current = null;
                }

                // Skips the abort when the same component instance is reused for a new session.
                if (Current != null && !ReferenceEquals(Current, minigame))
                {
                    Current.Abort();
                }

                // Set before Begin, so the new game is already current while Begin runs.
                Current = minigame;
                minigame.Begin(session);
                onOpened?.Invoke(true);
            });
        }

        /// <summary>外部場景切換、強制關閉或伺服器驗證失敗時，取消目前那局。</summary>
        public static void AbortCurrent()
        {
            // Dropping _pending makes any in-flight clone callback cancel itself.
            _pending = null;

            if (Current is UnityEngine.Object currentObject && currentObject == null)
            {
                Current = null;
            }

            if (Current == null)
            {
                return;
            }

            IThemeMiniGame current = Current;
            // Cleared before Abort, so the host already has no current game while Abort runs.
            Current = null;
            current.Abort();
        }

        private static void HideCanceled(GameObject instance)
        {
            IThemeMiniGame minigame = instance != null ? instance.GetComponent<IThemeMiniGame>() : null;
            // Never aborts the running game, and ignores clones without IThemeMiniGame.
            if (minigame == null || ReferenceEquals(minigame, Current))
            {
                return;
            }

            // Initialized before Abort, as on the normal start path.
            EnsureInitialized(instance);
            minigame.Abort();
        }

        private static void EnsureInitialized(GameObject instance)
        {
            // 每個 clone 根節點的 BaseUIController 只初始化一次，避免重複註冊 listener。
            if (!_initialized.Add(instance.GetInstanceID()))
            {
                return;
            }

            // Initialize receives null. Roots without a BaseUIController are still recorded, so
            // they are not checked again.
            if (instance.TryGetComponent<BaseUIController>(out var controller))
            {
                controller.Initialize(null);
            }
        }
    }
}
