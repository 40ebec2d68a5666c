/*
 * Runs the background for matchmaking: while searching it cycles background sprites every 80 ms
 * with audio playing, and on a match it plays three one-shot Spine effects and shows the matched
 * skin's full-body art. InitializeUI subscribes to sound events so mute and volume follow
 * settings, and UnregisterEvent must be called to drop that subscription. isLoop is the shared
 * flag that both starts the sprite cycle and lets MatchID stop it. When the matched sprite
 * finishes loading, an OnMatchCharacterID event is raised.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Spine.Unity;
using UnityEngine.UI;

namespace Utility
{
    public class LoopCharacterActor : MonoBehaviour, Utility.Event.IEventListener<SoundEvent>
    {
        public RectTransform rect_BackgroundImage;
        public Image img_Background;
        public AudioSource audioSource;
        public System.Collections.Generic.List<Sprite> backgroundSprites = new System.Collections.Generic.List<Sprite>();
        private int spriteIndex = 0;
        private int matchID = 0;
        private bool isLoop = false;
        public SkeletonGraphic spine_1;
        public SkeletonGraphic spine_2;
        public SkeletonGraphic spine_3;
        
        /// <summary>
        /// A BGM event mutes the source when the effect is off; a Volume event copies its volume.
        /// </summary>
        public void OnEventTrigger(SoundEvent events)
        {
            switch (events.StateType)
            {
                case SoundStateType.BGM:
                    audioSource.mute = !events.EffectState;
                    break;
                case SoundStateType.Volume:
                    audioSource.volume = events.EffectVolume;
                    break;
            }
        }
        
        public void UnregisterEvent()
        {
            Utility.Event.EventMGR.UnSubscribe<SoundEvent>(this);
        }

        public void InitializeUI()
        {
            Utility.Event.EventMGR.Subscribe<SoundEvent>(this);
            spine_1.gameObject.SetActive(false);
            spine_2.gameObject.SetActive(false);
            spine_3.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reset runs first so every loop starts from sprite 0 on a black background.
        /// </summary>
        public void PlayLoop()
        {
            Reset();
            audioSource.Play();
            isLoop = true;
            OnLoop();
        }
        

        public void Reset()
        { 
            audioSource.Stop();
            spriteIndex = 0;
            rect_BackgroundImage.localPosition = new Vector3(0, 0, 0);
            // Black hides the image until a real sprite arrives; the load callback in MatchID
            // turns it white.
            img_Background.color = Color.black;
            matchID = 0;
            isLoop = false;
        }

        public void MatchID(int id,int skin)
        {
            audioSource.Stop();
            // Clearing the flag ends the sprite cycle at its next check after the pending delay.
            isLoop = false;
            matchID = id;
            // #145872 配對特效：三個動畫各自播完後隱藏
            spine_1.gameObject.SetActive(true);
            spine_1.Initialize(true);
            // Each animation plays once on track 0 and hides its own object on completion.
            spine_1.AnimationState.SetAnimation(0, "match_successful_03", false).Complete += delegate { spine_1.gameObject.SetActive(false); };
            spine_2.gameObject.SetActive(true);
            spine_2.Initialize(true);
            spine_2.AnimationState.SetAnimation(0, "match_successful_02", false).Complete += delegate { spine_2.gameObject.SetActive(false); };
            spine_3.gameObject.SetActive(true);
            spine_3.Initialize(true);
            spine_3.AnimationState.SetAnimation(0, "match_successful_01", false).Complete += delegate { spine_3.gameObject.SetActive(false); };
            int resolvedSkin = FightMatchCharacterLoopLayer.ResolveFullBodySkinID(id, skin);
            GetNextPosition(rect_BackgroundImage, $"{resolvedSkin}");
            // The match event fires only after the sprite has been set, so listeners see the final
            // art.
            Utility.Singleton.Singleton<ResourceService>.Inst.GetSkinFullBodySprite($"{resolvedSkin}", sprite =>
            {
                img_Background.sprite = sprite;
                img_Background.color = Color.white;
                FightMatchCharacterEvent.Trigger(FightMatchCharacterEventType.OnMatchCharacterID, matchID, false, false);
            });
        }
        
        public void OnLoop()
        {
            if (isLoop)
            {
                LoopSprite(rect_BackgroundImage, img_Background);
            }
        }

        /// <summary>
        /// Repeats through OnLoop after each 80 ms delay; destroying the object cancels the pending
        /// delay.
        /// </summary>
        private async void LoopSprite(RectTransform rect, Image img)
        {
            Sprite nextSprite = GetNextSprite();
            if (nextSprite != null)
            {
                GetNextPosition(rect, nextSprite.name);
                img.sprite = nextSprite;
            }
            
            if (isLoop)
            {
                await UniTask.Delay(80, cancellationToken: this.GetCancellationTokenOnDestroy());
                OnLoop();
            }
        }

        private Sprite GetNextSprite()
        {
            if (backgroundSprites == null || backgroundSprites.Count == 0)
            {
                return null;
            }

            Sprite sprite = backgroundSprites[spriteIndex];

            // Wraps to the start; with three sprites the order is 0, 1, 2, 0.
            spriteIndex = (spriteIndex + 1) % backgroundSprites.Count;

            return sprite;
        }
        
        /// <summary>
        /// Strips "(Clone)", takes characters 2 and 3 and prefixes "1000": "12345" gives "34" and
        /// ID 100034. The image moves to that character's avatar center; a short, non-numeric or
        /// unknown ID leaves the position unchanged.
        /// </summary>
        private void GetNextPosition(RectTransform rect,string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            
            string s = id.Replace("(Clone)", "");
            if (s.Length < 4) return;
            
            string sub = s.Substring(2, 2);

            int fullInt;
            if (!int.TryParse("1000" + sub, out fullInt)) return;
            
            CharacterItem item = Utility.Singleton.Singleton<ResourceService>.Inst.GetCharacterItem(fullInt);
            
            if (item != null)
            {
                rect.localPosition = new Vector3(item.AvatarCenterX, item.AvatarCenterY, 0);
            }
        }
    }
}
