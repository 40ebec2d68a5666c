/*
 * Shows the two Spine idle characters of the match screen: the local player on the 1p side and the
 * opponent on the 2p side. InitializeUI must run first to find both SkeletonGraphic children and
 * record the starting anchored positions that stand offsets are added to. SetSelfInfo loads and
 * plays the 1p entrance at once, while SetPlayerInfo only stores the opponent's IDs. The 2p
 * entrance waits for an OnMatchCharacterID event, received after RegisterEvent, and then makes the
 * 1p side strike its pose as well.
 */
using Cysharp.Threading.Tasks;
using Spine.Unity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{

    public class FightMatchCharacterCharacterIdleLayer : MonoBehaviour, Event.IEventListener<FightMatchCharacterEvent>
    {
        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// ApplyStandOffset searches this list in order, and the first entry with a matching
        /// characterID wins, so any later duplicates are ignored.
        /// </summary>
        [Tooltip("角色站位 Y 微調：腳底沒踩在光圈中心的角色在此補差值（只影響有填的 prefab）")]
        [SerializeField]
        private List<StandOffset> standOffsets = new List<StandOffset>();

        [System.Serializable]
        public class StandOffset
        {
            public int characterID;
            public float offsetY;
        }

        /// <summary>
        /// These positions are captured once in InitializeUI, so each ApplyStandOffset starts from
        /// the prefab position instead of piling offsets on top of earlier ones.
        /// </summary>
        private Vector2 idle1pBasePosition;
        private Vector2 idle2pBasePosition;

        private Character character;

        private SkeletonGraphic idle_1p;
        private SkeletonGraphic idle_2p;

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            if (events.Type == FightMatchCharacterEventType.OnMatchCharacterID)
            {
                PlayEnterIdle2();
            }
        }

        public void InitializeUI()
        {
            idle_1p = Other.Utilities.Select(RootTransformCache, transform, "1p_idle").GetComponent<SkeletonGraphic>();
            idle_2p = Other.Utilities.Select(RootTransformCache, transform, "2p_idle").GetComponent<SkeletonGraphic>();

            idle1pBasePosition = idle_1p.rectTransform.anchoredPosition;
            idle2pBasePosition = idle_2p.rectTransform.anchoredPosition;
        }

        public void SetSelfInfo(bool again, int setCharacterID = 0, int setSkinID = 0)
        {
            isAgain = again;

            //進遊戲一定會有一隻角色，這個是使用者選擇的結果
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
                // With no explicit skin, a non-zero skin equipped for this character overrides
                // LobbySkinID. For example, a character whose equipped skin is 0 keeps the lobby
                // skin.
                int equippedID = UserEditorHandler.Inst.GetEquippedSkinID(characterID);
                if (equippedID != 0)
                {
                    equippedSkinID = equippedID;
                }
            }

            SkinClass table = null;

            // 使用者選擇的角色
            table = SkinTable.Inst.FindDataByCharacterID(string.Format("{0}", characterID), string.Format("{0}", equippedSkinID));

            if (table != null)
            {
                // The Spine data is loaded under the key "<SKIN_ID>_character" and arrives in a
                // callback. A null result leaves the 1p idle hidden and silent, and when no skin
                // table row is found nothing is loaded at all.
                SpineCacheData.Inst.LoadData(string.Format("{0}_character", table.SKIN_ID), (info) =>
                {
                    if (info != null)
                    {
                        Utility.SoundEvent.Trigger(SoundEventType.Stage, SceneType.Fight, SoundStateType.Redal, "P1_footstep");

                        idle_1p.skeletonDataAsset = info;
                        ApplyStandOffset(idle_1p, idle1pBasePosition, characterID);

                        idle_1p.gameObject.SetActive(true);
                        // Initialize(true) rebuilds the skeleton from the newly assigned data
                        // asset before the enter animation is set on track 0.
                        idle_1p.Initialize(true);
                        // When the non-looping enter clip completes, track 0 switches to the
                        // looping wait clip.
                        idle_1p.AnimationState.SetAnimation(0, "1p_vs_enter", false).Complete +=  (v) =>
                        {
                            idle_1p.AnimationState.SetAnimation(0, "1p_vs_wait01", true);
                        };
                    }
                }, true);
            }
        }

        public void SetPlayerInfo(int id, int skin)
        {
            enemyCharacterID = id;
            enemySkinID = skin;
        }

        /// <summary>
        /// Hides both idles and clears isAgain; the assigned data assets are left in place.
        /// </summary>
        public void Reset()
        {
            isAgain = false;

            idle_1p.gameObject.SetActive(false);
            idle_2p.gameObject.SetActive(false);
        }

        private void ApplyStandOffset(SkeletonGraphic idle, Vector2 basePosition, int characterID)
        {
            // The default offset of 0 keeps the recorded base position for characters without an
            // entry. For example, a base of (0, -120) with offsetY 15 gives (0, -105).
            float offsetY = 0f;
            for (int i = 0; i < standOffsets.Count; i++)
            {
                // Null entries in the list are skipped rather than dereferenced.
                if (standOffsets[i] == null) continue;
                if (standOffsets[i].characterID == characterID)
                {
                    offsetY = standOffsets[i].offsetY;
                    break;
                }
            }
            idle.rectTransform.anchoredPosition = basePosition + new Vector2(0f, offsetY);
        }

        private async void PlayEnterIdle2()
        {
            PlayFlyIn();
        }

        private void PlayFlyIn()
        {
            SkinClass table = null;

            //  對手的characterID與snin
            table = SkinTable.Inst.FindDataByCharacterID(string.Format("{0}", enemyCharacterID), string.Format("{0}", enemySkinID));

            if (table != null)
            {
                SpineCacheData.Inst.LoadData(string.Format("{0}_character", table.SKIN_ID), (info) =>
                {
                    if (info != null)
                    {
                        Utility.SoundEvent.Trigger(SoundEventType.Stage, SceneType.Fight, SoundStateType.Redal, "P2_footstep");

                        idle_2p.skeletonDataAsset = info;
                        ApplyStandOffset(idle_2p, idle2pBasePosition, enemyCharacterID);

                        idle_2p.gameObject.SetActive(true);
                        idle_2p.Initialize(true);
                        idle_2p.AnimationState.SetAnimation(0, "2p_vs_enter", false).Complete += (v) =>
                        {
                            // After the 2p entrance, each side is reinitialized and plays its
                            // non-looping pose clip, then loops its wait clip. The 1p side is
                            // posed only if SetSelfInfo has already loaded its data asset.
                            idle_2p.Initialize(true);
                            idle_2p.AnimationState.SetAnimation(0, "2p_vs_pose01", false).Complete += (a) =>
                            {
                                idle_2p.AnimationState.SetAnimation(0, "2p_vs_wait01", true);
                            };
                            if (idle_1p.skeletonDataAsset != null)
                            {
                                idle_1p.Initialize(true);
                                idle_1p.AnimationState.SetAnimation(0, "1p_vs_pose01", false).Complete += (b) =>
                                {
                                    idle_1p.AnimationState.SetAnimation(0, "1p_vs_wait01", true);
                                };
                            }
                        };
                    }
                }, true);
            }
        }

        /// <summary>
        /// This layer has no exit movement of its own.
        /// </summary>
        public void MoveOut()
        {
        }

        private bool isAgain;
        private int enemyCharacterID;
        private int enemySkinID;

        public void RegisterEvent()
        {
            Event.EventMGR.Subscribe(this);
        }

        public void UnregisterEvent()
        {
            Event.EventMGR.UnSubscribe(this);
        }
    }
}
