/*
 * Carries everything a listener may need about a character effect, and its static Trigger sends
 * one through Event.EventMGR.SendNotify. Trigger writes every field of one shared static instance
 * from named optional arguments, so callers pass only what their event type uses, and each field
 * they leave out is reset to its default rather than keeping the previous event's value. StrikeMGR
 * and the status actors raise their events through this method.
 */
using System.Collections.Generic;

using Spine.Unity;

using UnityEngine;

namespace Utility
{
    public struct CharacterSkillEvent
    {
        public CharacterSkillEventType Type;
        /// <summary>
        /// True on the forced Idle events sent when a faint or sleep state ends.
        /// </summary>
        public bool IsForce;
        
        public int CharacterID;
        public int SkillID;
        public int ReleaseID;
        public int RemoveReleaseID;

        /// <summary>
        /// Side identifier; the callers in this code pass "1p" or "2p".
        /// </summary>
        public string Target;
        public string EndAnimation;
        
        public bool ShieldEnd;
        public bool HitShield;
        
        /// <summary>
        /// StrikeMGR also fills this slot for normal strikes and buff strikes, not only for
        /// powerful ones.
        /// </summary>
        public SkeletonDataAsset PowerfulStrikeSkeletonDataAsset;
        /// <summary>
        /// StrikeMGR puts the shield hit effect asset in this slot for BreakShield and HitShield
        /// events.
        /// </summary>
        public SkeletonDataAsset SquelchSkeletonDataAsset;
        public SoundListSO SoundList;
        public SoundListSO ListVO;
        public AudioClip AudioClip;
        
        public GameObject PrefabIdle;
        public GameObject PrefabHit;
        
        public CustomizationActor CustomizationActor;
        public string Layer;
        
        public int BuffStack;
        /// <summary>
        /// For shield events StrikeMGR passes the SKILL_TYPE of the skill that created the shield,
        /// or 0 when that skill is not in the table.
        /// </summary>
        public int SkillType;
        public BuffClass BuffClass;
        public List<List<int>> SkillIDs;
        
        public string BreakType;
        public int Duration;

        /// <summary>
        /// One shared instance is reused by every Trigger call instead of building a new event each
        /// time.
        /// </summary>
        private static CharacterSkillEvent s_event;
        
        /// <summary>
        /// 特效事件處理。
        /// </summary>
        /// <param name="type">動畫類型。</param>
        /// <param name="characterID">角色ID。</param>
        /// <param name="skillID">技能ID。</param>
        /// <param name="releaseID">魔法ID。</param>
        /// <param name="removeReleaseID">移除魔法ID。</param>
        /// <param name="isForce">強制執行。</param>
        /// <param name="target">放這個動畫的目標。</param>
        /// <param name="shieldEnd">護盾已結束。</param>
        /// <param name="prefabIdle">閒置動畫 Prefab。</param>
        /// <param name="prefabHit">受擊動畫 Prefab。</param>
        /// <param name="buffClass">魔法資料。</param>
        /// <param name="powerfulStrikeSkeletonDataAsset">必殺動畫 SkeletonDataAsset。</param>
        /// <param name="squelchSkeletonDataAsset">沉默動畫 SkeletonDataAsset。</param>
        /// <param name="soundList">音效清單。</param>
        /// <param name="listVO">語音清單。</param>
        /// <param name="skillIDs">該技能清單的技能ID。</param>
        /// <param name="customizationActor">角色動畫Actor。</param>
        public static void Trigger(CharacterSkillEventType type, 
            int characterID = 0,
            int skillID = 0,
            int releaseID = 0,
            int removeReleaseID = 0,
            bool isForce = false, 
            string target = null,
            bool shieldEnd = false,
            
            GameObject prefabIdle = null, 
            GameObject prefabHit = null, 
            BuffClass buffClass = null,
            SkeletonDataAsset powerfulStrikeSkeletonDataAsset = null,
            SkeletonDataAsset squelchSkeletonDataAsset = null,
            SoundListSO soundList = null,
            SoundListSO listVO = null,
            List<List<int>> skillIDs = null,
            CustomizationActor customizationActor = null,
            string layer = null,
            string endAnimation = null,
            AudioClip audioClip = null,
            bool hitShield = false,
            
            string breakType = null,
            int buffStack = 0,
            int skillType = 0,
            int duration = 0
            )
        {
            // All 25 fields are assigned on each call, so no value from an earlier trigger carries
            // over into this one.
            s_event.Type = type;
            s_event.CharacterID = characterID;
            s_event.SkillID = skillID;
            s_event.ReleaseID = releaseID;
            s_event.RemoveReleaseID = removeReleaseID;
            s_event.IsForce = isForce;
            s_event.Target = target;
            s_event.ShieldEnd = shieldEnd;
            s_event.PrefabIdle = prefabIdle;
            s_event.PrefabHit = prefabHit;
            s_event.BuffClass = buffClass;
            s_event.PowerfulStrikeSkeletonDataAsset = powerfulStrikeSkeletonDataAsset;
            s_event.SquelchSkeletonDataAsset = squelchSkeletonDataAsset;
            s_event.SoundList = soundList;
            s_event.ListVO = listVO;
            s_event.SkillIDs = skillIDs;
            s_event.CustomizationActor = customizationActor;
            s_event.Layer = layer;
            s_event.EndAnimation = endAnimation;
            s_event.AudioClip = audioClip;
            s_event.HitShield = hitShield;
            s_event.BreakType = breakType;
            s_event.BuffStack = buffStack;
            s_event.SkillType = skillType;
            s_event.Duration = duration;
            
            Event.EventMGR.SendNotify(s_event);
        }
    }
}
