/*
 * 事件接口
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using FancyScrollView;
using Cysharp.Threading.Tasks;

namespace Utility {
    /// <summary>
    /// EventTriggerType 負責所有UIEvent
    /// </summary>
    public static partial class EventTriggerType {
        /// <summary> 戰鬥提示 </summary>
        public static FightTipEvent FightTipEventType = new FightTipEvent();
    }
}
