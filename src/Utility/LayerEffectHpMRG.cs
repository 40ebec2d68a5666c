/*
 * Shows the half-HP effect on one actor per side. It gathers each side's "自身" and "敵方" candidates,
 * passing 0.3f only for the user's "敵方" ones. BoardStateResolver.PickHighest chooses one per side
 * among them, using HasEffect as its test, and the result is applied with false as the second
 * argument.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 半血狀態。自身/敵方 各管一支。
    /// </summary>
    public class LayerEffectHpMRG : MonoBehaviour
    {
        [SerializeField] private LayerEffectActor _actorSelf;
        [SerializeField] private LayerEffectActor _actorEnemy;

        public void InitializeUI()
        {
            if (_actorSelf) _actorSelf.InitializeUI();
            if (_actorEnemy) _actorEnemy.InitializeUI();
        }

        public void ResetEffectLayer()
        {
            ResetEffectLayerCanvasGroup();
        }

        public void Refresh(BoardStateResolver resolver)
        {
            var userAccount = Singleton<GameData>.Inst.UserPlayerData.Account;
            var enemyAccount = Singleton<GameData>.Inst.EnemyPlayerData.Account;

            var selfCandidates = resolver.GetCandidates(userAccount, "自身", 1f);
            // Appending to the returned list puts the user's "敵方" candidates into the same pool
            // PickHighest sees, while the enemy adds both groups at 1f.
            selfCandidates.AddRange(resolver.GetCandidates(userAccount, "敵方", 0.3f));
            var enemyCandidates = resolver.GetCandidates(enemyAccount, "自身", 1f);
            enemyCandidates.AddRange(resolver.GetCandidates(enemyAccount, "敵方", 1f));

            if (_actorSelf) _actorSelf.Apply(BoardStateResolver.PickHighest(selfCandidates, HasEffect), false);
            if (_actorEnemy) _actorEnemy.Apply(BoardStateResolver.PickHighest(enemyCandidates, HasEffect), false);
        }

        /// <summary>
        /// A candidate fails this test when its Board's UI_EFFECT_HP is null or the empty string.
        /// </summary>
        private static bool HasEffect(BoardCandidate candidate)
        {
            return !string.IsNullOrEmpty(candidate.Board.UI_EFFECT_HP);
        }

        private void ResetEffectLayerCanvasGroup()
        {
            if (_actorSelf) _actorSelf.Reset();
            if (_actorEnemy) _actorEnemy.Reset();
        }
    }
}
