/*
 * Drives the background layer of the match screen. InitializeUI must run first, since it
 * initializes the attached Character and caches the 1p and 2p MatchBumpActor children that MoveIn
 * bumps. MoveOut instead plays the out movement of every CharacterMovement module on that
 * Character.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    public class FightMatchCharacterBackgroundLayer : MonoBehaviour
    {
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private Character character;

        public void InitializeUI()
        {
            character = GetComponent<Character>();
            character.Initialization();

            rect_loop2p = Other.Utilities.Select(RootTransformCache, transform, "2p_loop").GetComponent<MatchBumpActor>();
            rect_loop1p = Other.Utilities.Select(RootTransformCache, transform, "1p_loop").GetComponent<MatchBumpActor>();
            rect_loop2p.InitializeUI();
            rect_loop1p.InitializeUI();
        }

        private MatchBumpActor rect_loop2p;
        private MatchBumpActor rect_loop1p;

        public void MoveIn()
        {
            rect_loop1p.Bump();
            rect_loop2p.Bump();
        }

        public void MoveOut()
        {
            // Unlike MoveIn, the exit goes through the Character's modules rather than the bump
            // actors, so it needs the Character set by InitializeUI.
            foreach (CharacterMovement item in character.FindModules<CharacterMovement>())
            {
                item.DoOutMovement(null);
            }
        }
    }
}
