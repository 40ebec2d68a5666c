/*
 * An editor-creatable ScriptableObject asset holding per-character display settings: an enable
 * flag and ID, avatar centre coordinates, a name colour, sprites for the attack and defense skill,
 * their in-use and info variants, and a UI list position.
 */
using System;
using UnityEngine;

namespace Utility
{
    [CreateAssetMenu(fileName = "CharacterObject", menuName = "ScriptableObject/CharacterObject", order = 1)]
    public class CharacterObject : ScriptableObject
    {
        public CharacterItem[] Data;
    }

    [Serializable]
    public class CharacterItem
    {
        public bool IsEnable;
        public int ID;
        public float AvatarCenterX;
        public float AvatarCenterY;
        public Color32 CharacterNameColor;
        public Sprite Sprite_Skill_Attack;
        public Sprite Sprite_Skill_Defense;
        public Sprite Sprite_Use_Skill_Attack;
        public Sprite Sprite_Use_Skill_Defense;
        public Sprite Sprite_Info_Skill_Attack;
        public Sprite Sprite_Info_Skill_Defense;
        public Vector3 CharacterUI_List_V3;
    }
}
