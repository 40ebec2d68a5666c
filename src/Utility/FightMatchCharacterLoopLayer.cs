/*
 * Runs the looping match screen layer that shows the local player's full-body image and the bump
 * animations of both sides. InitializeUI must run first: it initializes the Character, finds the
 * image, the LoopCharacterActor and the two MatchBumpActors, forwards the 1p bump callback to the
 * public Callback, and ends with Reset. SetSelfInfo then picks the character and skin, loads the
 * sprite, positions it, and starts the loop and the bumps. MatchID passes the opponent on to
 * LoopCharacterActor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class FightMatchCharacterLoopLayer : MonoBehaviour
    {
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private Character character;

        private LoopCharacterActor loopCharacterActor;

        private Image img_character_1p;

        // true：Hero 預覽直接使用所選 skin 的 fullbody；false（預設）：使用角色預設 skin（CHARACTERS_SKINS[0]）的 fullbody。
        public static readonly bool UseSkinFullBody = false;

        public void InitializeUI()
        {

            character = GetComponent<Character>();
            character.Initialization();

            img_character_1p = Other.Utilities.Select(RootTransformCache, transform, "img_character_1p").GetComponent<Image>();
            loopCharacterActor = GetComponent<LoopCharacterActor>();

            loopCharacterActor.InitializeUI();

            rect_loop2p = Other.Utilities.Select(RootTransformCache, transform, "2p_loop").GetComponent<MatchBumpActor>();
            rect_loop1p = Other.Utilities.Select(RootTransformCache, transform, "1p_loop").GetComponent<MatchBumpActor>();

            rect_loop2p.InitializeUI();
            rect_loop1p.InitializeUI();

            // Only the 1p actor's callback is forwarded; the 2p bump raises nothing through this
            // layer.
            rect_loop1p.Callback += BumpCallback;

            // Reset depends on loopCharacterActor and character, which are assigned above.
            Reset();
        }

        private MatchBumpActor rect_loop2p;
        private MatchBumpActor rect_loop1p;

        public void UpdateData()
        {

        }

        public System.Action Callback;
        private void BumpCallback()
        {
            Callback?.Invoke();
        }

        public void SetSelfInfo(int setCharacterID = 0, int setSkinID = 0)
        {
            // 進遊戲一定會有一隻角色，這個是使用者選擇的結果
            int characterID = UserEditorHandler.Inst.FightCharacterID;

            //進遊戲一定會有一個 Skin，這個是使用者選擇的結果
            int equippedSkinID = UserEditorHandler.Inst.LobbySkinID;

            // option 功能，是為了Example功能
            if (setCharacterID != 0)
            {
                characterID = setCharacterID;
            }

            // option 功能，是為了Example功能
            if (setSkinID != 0)
            {
                equippedSkinID = setSkinID;
            }
            else
            {
                // Follows the same skin order as the idle layer: an explicit skin wins, then a
                // non-zero equipped skin for the character, then LobbySkinID.
                int equippedID = UserEditorHandler.Inst.GetEquippedSkinID(characterID);
                if (equippedID != 0)
                {
                    equippedSkinID = equippedID;
                }
            }

            // 依 UseSkinFullBody 決定 Hero 預覽使用哪個 skin 的 fullbody sprite
            int fullBodySkinID = ResolveFullBodySkinID(characterID, equippedSkinID);
            // The sprite is assigned in a callback, so it can arrive after the position, the loop
            // and MoveIn below have already run.
            ResourceService.Inst.GetSkinFullBodySprite(string.Format("{0}", fullBodySkinID), (sprite) =>
            {
                img_character_1p.sprite = sprite;
            });

            CharacterItem item = ResourceService.Inst.GetCharacterItem(characterID);
            RectTransform rect = img_character_1p.GetComponent<RectTransform>();
            // Places the image at the character's avatar center. For example, AvatarCenterX 40 and
            // AvatarCenterY -60 give a local position of (40, -60, 0).
            rect.localPosition = new Vector3(item.AvatarCenterX, item.AvatarCenterY, 0);

            loopCharacterActor.PlayLoop();

            MoveIn();
        }

        /// <summary>
        /// 依 UseSkinFullBody 解析 Hero 預覽要用哪個 skinID 取 fullbody sprite。
        /// true 直接使用傳入的 skinID；false（預設）使用角色的預設 skin（CHARACTERS_SKINS[0]），
        /// 查無角色或角色沒有 skin 時退回傳入的 skinID。
        /// </summary>
        public static int ResolveFullBodySkinID(int characterID, int skinID)
        {
            // With the flag false, a character whose CHARACTERS_SKINS is [701, 702] resolves to
            // 701, whatever skin was equipped.
            if (UseSkinFullBody) return skinID;
            CharacterClass characterClass = CharacterTable.Inst.FindDataByID(characterID);
            if (characterClass != null && characterClass.CHARACTERS_SKINS != null && characterClass.CHARACTERS_SKINS.Count > 0)
                return characterClass.CHARACTERS_SKINS[0];
            return skinID;
        }

        public void UnregisterEvent()
        {
            loopCharacterActor.UnregisterEvent();
        }

        public void MatchID(int id, int skin)
        {
            loopCharacterActor.MatchID(id, skin);
        }

        public void MoveIn()
        {
            rect_loop1p.Bump();
            rect_loop2p.Bump();
        }

        public void MoveOut()
        {
            foreach (CharacterMovement item in character.FindModules<CharacterMovement>())
            {
                item.DoOutMovement(null);
            }
        }

        public void Reset()
        {
            loopCharacterActor.Reset();
            // The loop actor is reset first, then every CharacterMovement module is returned to
            // its starting state.
            foreach (CharacterMovement item in character.FindModules<CharacterMovement>())
            {
                item.ResetModule();
            }
        }
    }
}
