using System.Collections.Generic;
using QUAMEDOR;
using Spine.Unity;
using UnityEngine;
using Xunit;

namespace Program.Tests.Client
{
    [Collection("Engine")]
    public class BattleViewTests
    {
        [Fact]
        public void Fight_tip_arrow_keeps_its_animation_after_refresh()
        {
            var cell = new GameObject("Cell");
            var arrows = new List<SkeletonGraphic>();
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

            Assert.NotNull(arrows[0].AnimationState.GetCurrent(0));
            Object.DestroyImmediate(cell);
        }
    }
}
