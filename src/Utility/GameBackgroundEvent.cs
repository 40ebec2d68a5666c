/*
 * Carries background commands (show, hide, stop, start, play start effect) with a scene ID and a
 * time-sign key. Trigger fills one shared static instance and sends it through EventMGR. Outside
 * the Product environment a scene-ID override saved in PlayerPrefs can replace the scene ID the
 * caller passes.
 */
using UnityEngine;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    public struct GameBackgroundEvent
    {
        public GameBackgroundEventType Type; // 背景節點類型

        public int SceneID;

        /// <summary>
        /// timesign key
        /// </summary>
        public string TimeSignKey;

        private static GameBackgroundEvent _event;

        /// <summary>
        /// QA 強制指定戰鬥背景用的 SceneID（>0 時 Trigger 會改用此值取代呼叫端傳入的 sceneID）。
        /// 0 表示關閉覆寫（不影響原本行為）。
        /// 僅寫入 PlayerPrefs「QA_BattleSceneOverride」，不會動到遊戲配置本體。
        /// </summary>
        private const string PREFS_OVERRIDE_SCENE_ID = "QA_BattleSceneOverride";

        private static int? _overrideSceneID;

        /// <summary>
        /// Read lazily and cached. In the Product environment the getter yields 0 without reading
        /// PlayerPrefs, but the setter writes and caches its value in any environment.
        /// </summary>
        public static int OverrideSceneID
        {
            get
            {
                if (!_overrideSceneID.HasValue)
                {
                    _overrideSceneID = Singleton<StaticData>.Inst.Environment == Environment.Product
                        ? 0
                        : PlayerPrefs.GetInt(PREFS_OVERRIDE_SCENE_ID, 0);
                }

                return _overrideSceneID.Value;
            }
            set
            {
                _overrideSceneID = value;
                PlayerPrefs.SetInt(PREFS_OVERRIDE_SCENE_ID, value);
                PlayerPrefs.Save();
            }
        }

        public static void Trigger(GameBackgroundEventType type, int sceneID = 0, string timeSignKey = null)
        {
            // The override applies only to calls that carry a scene, so show and hide events with
            // ID 0 stay 0. For example, with override 5, Trigger(StartBackground, 12) sends 5.
            if (OverrideSceneID != 0 && sceneID != 0)
            {
                sceneID = OverrideSceneID;
            }

            // All three fields are overwritten on each call, so nothing from an earlier event
            // carries over.
            _event.Type = type;
            _event.SceneID = sceneID;
            _event.TimeSignKey = timeSignKey;

            EventMGR.SendNotify(_event);
        }
    }
}
