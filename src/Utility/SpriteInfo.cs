/*
 * Serializable data holders that bundle Spine skeleton assets, sprites and audio clips under
 * numeric IDs for buffs, skill effects, character skins, anomaly states and lobby skill icons.
 * None of the classes has methods; they only carry references and values. A GameSkinInfo nests a
 * list of GameSkeletonInfo entries, so one skin holds per-skill effect and sound assets beside its
 * own character skeleton and attack/defense art. AnomalyStateTimeInfo is the only class with no
 * asset reference, pairing an effect name and buff ID with an end time.
 */
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;

namespace Utility
{
    [Serializable]
    public class BuffEffectInfo
    {
        public int BuffID;
        public string EffectName;
        public SkeletonDataAsset SkeletonDataAsset;
    }
    /// <summary>
    /// Beside BuffID it carries Stack and StageName, so several entries may share one buff ID and
    /// differ only by stack count and stage.
    /// </summary>
    [Serializable]
    public class BuffStackEffectInfo
    {
        public int BuffID;
        public int Stack;
        public string StageName;
        public string EffectName;
        public SkeletonDataAsset SkeletonDataAsset;
    }
    
    [Serializable]
    public class GameSkeletonInfo
    {
        public int ID;
        public string SHOOT_ACT;
        public string SHOOT_FX;
        public Sprite Icon_UI;
        public Sprite Icon_Player;
        public Sprite Icon_User;
        public Sprite Icon_Frame;
        public Sprite Icon_Sorting;
        public SkeletonDataAsset CASTTIME_FX_DataAsset;
        public SkeletonDataAsset CHANNELING_FX_DataAsset;
        public SkeletonDataAsset SHOOT_FX_DataAsset;
        public SkeletonDataAsset HIT_FX_DataAsset;
        public SkeletonDataAsset HIT_SHIELD_FX_DataAsset;
        public AudioClip SOUND_HIT_SHIELD_Clip;
        public AudioClip SOUND_BREAK_SHIELD_Clip;
        public AudioClip SOUND_CASTTIME_ACT_Clip;
        public AudioClip SOUND_CASTTIME_ACT_LOOP_Clip;
        public AudioClip SOUND_SHOOT_Clip;
        /// <summary>
        /// Unlike the other sound fields, this one holds a list of clips rather than a single clip.
        /// </summary>
        public List<AudioClip> SOUND_SHIELD_Clips;
        public AudioClip SOUND_HIT_NORMAL_Clip;
        public AudioClip SOUND_HIT_STRIKE_Clip;
        /// <summary>
        /// Voice clips are looked up by string key rather than by position.
        /// </summary>
        public Dictionary<string, AudioClip> SOUND_VOICE_Clips;
    }

    [Serializable]
    public class GameSkinInfo
    {
        public int SkinID;
        public SkeletonDataAsset Character_DataAsset;
        public List<GameSkeletonInfo> SkillSkeletonInfo;
        public AudioClip SOUND_WIN_Clip;
        public AudioClip SOUND_LOSE_Clip;
        public AudioClip SOUND_STARTIN_Clip;
        public SkeletonDataAsset HIT_FX_DataAsset;
        public AudioClip SOUND_HIT_NORMAL_Clip;
        public AudioClip SOUND_HIT_STRIKE_Clip;

        public SkeletonDataAsset SpineAtk;
        public SkeletonDataAsset SpineDef;
        public SkeletonDataAsset SpineAreaDestory;
        public Sprite atk_light;
        public Sprite def_light;
        public Sprite atk_mini_symbol_light;
        public Sprite def_mini_symbol_light;
        public Sprite atk_mini_symbol;
        public Sprite def_mini_symbol;
        public Sprite atk_mini;
        public Sprite def_mini;
    }
    
    [Serializable]
    public class AnomalyStateInfo
    {
        public string EffectName;
        public string AnimationName;
        public AudioClip AudioClip;
        public SkeletonDataAsset SkeletonDataAsset;
    }
    
    [Serializable]
    public class AnomalyStateTimeInfo
    {
        public string EffectName;
        public int BuffID;
        public long EndTime;
    }
    
    [Serializable]
    public class LobbySkillSpriteInfo
    {
        public int ID;
        public Sprite Icon_Lobby;
    }
}
