/*
 * Checks Utilities.Select on a view with two Round children, each holding an img_RoundActive
 * child. A slash path reaches a nested node, a bare name resolves under each root on its own
 * although one cache dictionary is shared, and a name that is not found gives null.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Other;
using Xunit;

namespace Program.Tests.Framework
{
    [Collection("Engine")]
    public class SelectTests
    {
        [Fact]
        public void Select_finds_a_node_at_any_depth_and_a_shared_cache_keeps_each_root_apart()
        {
            var view = new GameObject("View");
            var rounds = new GameObject[2];
            for (int i = 0; i < 2; i++)
            {
                rounds[i] = new GameObject("Round" + i);
                rounds[i].transform.SetParent(view.transform);
                new GameObject("img_RoundActive").transform.SetParent(rounds[i].transform);
            }
            var cache = new Dictionary<string, GameObject>();

            Assert.Same(rounds[1].transform.GetChild(0).gameObject, Utilities.Select(cache, view.transform, "Round1/img_RoundActive"));
            // The same name under two different roots must return each root's own child, so cache
            // entries for one root must not answer for another.
            for (int i = 0; i < 2; i++)
                Assert.Same(rounds[i].transform.GetChild(0).gameObject, Utilities.Select(cache, rounds[i].transform, "img_RoundActive"));
            Assert.Null(Utilities.Select(cache, view.transform, "Missing"));
            // Destroying the view also destroys its children, so no objects stay behind for other
            // Engine tests.
            Object.DestroyImmediate(view);
        }
    }
}
