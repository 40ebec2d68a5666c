/*
 * Drives the lower board effect layer for the user and enemy sides. For each side it gathers board
 * candidates from a BoardStateResolver and has BoardStateResolver.ResolveSlots split them into one
 * whole-board pick and four per-row picks. Each pick goes to the matching LayerEffectActor. Both
 * sides share the _rows buffer, so each ApplySide call reads it right after resolving into it.
 * InitializeUI and ResetEffectLayer go over all ten actors, skipping any that are unassigned.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class LayerEffectBoardBottomMGR : MonoBehaviour
    {
        [SerializeField] private LayerEffectActor _actorSelf0;
        [SerializeField] private LayerEffectActor _actorSelf1;
        [SerializeField] private LayerEffectActor _actorSelf2;
        [SerializeField] private LayerEffectActor _actorSelf3;
        [SerializeField] private LayerEffectActor _actorSelfAll;
        [SerializeField] private LayerEffectActor _actorEnemy0;
        [SerializeField] private LayerEffectActor _actorEnemy1;
        [SerializeField] private LayerEffectActor _actorEnemy2;
        [SerializeField] private LayerEffectActor _actorEnemy3;
        [SerializeField] private LayerEffectActor _actorEnemyAll;

        /// <summary>
        /// Scratch buffer for the four row picks, reused by both sides. After Refresh it holds
        /// whatever the enemy side resolved last.
        /// </summary>
        private readonly BoardCandidate?[] _rows = new BoardCandidate?[4];

        public void InitializeUI()
        {
            // Unassigned or destroyed Unity objects test false, so a missing actor reference is
            // skipped instead of throwing.
            if (_actorSelf0) _actorSelf0.InitializeUI();
            if (_actorSelf1) _actorSelf1.InitializeUI();
            if (_actorSelf2) _actorSelf2.InitializeUI();
            if (_actorSelf3) _actorSelf3.InitializeUI();
            if (_actorSelfAll) _actorSelfAll.InitializeUI();
            if (_actorEnemy0) _actorEnemy0.InitializeUI();
            if (_actorEnemy1) _actorEnemy1.InitializeUI();
            if (_actorEnemy2) _actorEnemy2.InitializeUI();
            if (_actorEnemy3) _actorEnemy3.InitializeUI();
            if (_actorEnemyAll) _actorEnemyAll.InitializeUI();
        }

        public void ResetEffectLayer()
        {
            ResetEffectLayerCanvasGroup();
        }

        public void Refresh(BoardStateResolver resolver)
        {
            var userAccount = Singleton<GameData>.Inst.UserPlayerData.Account;
            var selfCandidates = resolver.GetCandidates(userAccount, "自身", 1f);
            // The user side also takes the candidates its account holds under "敵方", passed 0.3f
            // instead of 1f. The enemy side below takes only its "自身" candidates.
            selfCandidates.AddRange(resolver.GetCandidates(userAccount, "敵方", 0.3f));
            ApplySide(selfCandidates,
                new[] { _actorSelf0, _actorSelf1, _actorSelf2, _actorSelf3 }, _actorSelfAll);

            var enemyCandidates = resolver.GetCandidates(Singleton<GameData>.Inst.EnemyPlayerData.Account, "自身", 1f);
            ApplySide(enemyCandidates,
                new[] { _actorEnemy0, _actorEnemy1, _actorEnemy2, _actorEnemy3 }, _actorEnemyAll);
        }

        /// <summary>
        /// Row actor i receives _rows[i] for i from 0 to 3, so rowActors needs at least four
        /// entries. The whole-board actor gets the separate all result, with true as the second
        /// argument.
        /// </summary>
        private void ApplySide(List<BoardCandidate> candidates, LayerEffectActor[] rowActors, LayerEffectActor allActor)
        {
            BoardCandidate? all;
            // _rows is handed to ResolveSlots, and its entries are read afterwards as this side's
            // per-row result.
            BoardStateResolver.ResolveSlots(candidates, _rows, out all);

            if (allActor) allActor.Apply(all, true);
            for (int i = 0; i < 4; i++)
            {
                if (rowActors[i]) rowActors[i].Apply(_rows[i], false);
            }
        }
        
        private void ResetEffectLayerCanvasGroup()
        {
            // Mirrors InitializeUI: the same ten actors in the same order, each skipped when
            // unassigned.
            if (_actorSelf0) _actorSelf0.Reset();
            if (_actorSelf1) _actorSelf1.Reset();
            if (_actorSelf2) _actorSelf2.Reset();
            if (_actorSelf3) _actorSelf3.Reset();
            if (_actorSelfAll) _actorSelfAll.Reset();
            if (_actorEnemy0) _actorEnemy0.Reset();
            if (_actorEnemy1) _actorEnemy1.Reset();
            if (_actorEnemy2) _actorEnemy2.Reset();
            if (_actorEnemy3) _actorEnemy3.Reset();
            if (_actorEnemyAll) _actorEnemyAll.Reset();
        }
    }
}
