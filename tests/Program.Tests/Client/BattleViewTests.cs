/*
 * Checks two pieces of client battle code. A ready reply that carries an error code and message
 * must be announced through EventMGR as exactly one ReadyRejected GroupMatchEvent. A
 * FightTipItem's top arrow must still have an animation on track 0 after its type is set and it is
 * refreshed.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using QUAMEDOR;
using Spine.Unity;
using UnityEngine;
using Utility;
using Utility.Event;
using Xunit;

namespace Program.Tests.Client
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, and these tests share static state such
    /// as CacheData.Inst, EventMGR and the engine's objects.
    /// </summary>
    [Collection("Engine")]
    public class BattleViewTests
    {
        /// <summary>
        /// Records the event types in arrival order, so the assertion also fails on extra or
        /// repeated events.
        /// </summary>
        private class ReadyListener : IEventListener<GroupMatchEvent>
        {
            public readonly List<GroupMatchEventType> Heard = new List<GroupMatchEventType>();

            public void OnEventTrigger(GroupMatchEvent e)
            {
                Heard.Add(e.Type);
            }
        }

        [Fact]
        public void Ready_reply_with_an_error_is_raised_as_rejected()
        {
            CacheData.Inst.SetCardGameType(0);
            var listener = new ReadyListener();
            EventMGR.Subscribe<GroupMatchEvent>(listener);

            new UserReadyComment().Process(JObject.Parse("{\"e\":3,\"ErrString\":\"not ready\"}"));
            // Unsubscribing before the assertion keeps the listener from staying registered for
            // later tests when the assertion fails.
            EventMGR.UnSubscribe<GroupMatchEvent>(listener);

            Assert.Equal(new[] { GroupMatchEventType.ReadyRejected }, listener.Heard);
        }

        [Fact]
        public void Fight_tip_arrow_keeps_its_animation_after_refresh()
        {
            var cell = new GameObject("Cell");
            var arrows = new List<SkeletonGraphic>();
            // The four named arrow children exist under the cell before Initialization runs;
            // arrows[0] is the top arrow checked below.
            foreach (var name in new[] { "spine_ArrowTop", "spine_ArrowBottom", "spine_ArrowLeft", "spine_ArrowRight" })
            {
                var arrow = new GameObject(name);
                arrow.transform.SetParent(cell.transform);
                arrows.Add(arrow.AddComponent<SkeletonGraphic>());
            }
            var item = cell.AddComponent<FightTipItem>();
            item.Initialization();

            item.Type = FightTipItemType.Top;
            item.Refresh();

            // A non-null current entry on track 0 means an animation is set there.
            Assert.NotNull(arrows[0].AnimationState.GetCurrent(0));
            Object.DestroyImmediate(cell);
        }
    }
}
