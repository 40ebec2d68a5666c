/*
 * Shows a character award panel. PlayAward loads the full-body Spine skeleton for the first
 * entry's character, then reveals the panel with a scale tween. When the tween ends, the skeleton
 * plays a one-shot animation and then loops an idle, and the close button appears. OnClose hides
 * the panel and invokes AwardFinishCallback.
 */
using DG.Tweening;
using Spine;
using Spine.Unity;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Utility
{
    public class TutorialAwardActor : MonoBehaviour
    {
        public GameObject Img_GetAwardBG;
        public SkeletonGraphic skeletonGraphic;
        public CanvasGroup canvasGroup;
        public Action AwardFinishCallback;
        public RectTransform rectTransform;
        public GameObject btn_Close;
        /// <summary>
        /// Starts hidden, so the panel neither shows nor takes clicks before PlayAward.
        /// </summary>
        public void InitializedUI()
        {
            Hide();
        }
        public void PlayAward(List<DefaultsVersionList> DefaultsVersionData)
        {
            
            SetData(DefaultsVersionData);
            Show();
        }
        public void OnClose()
        {

            Hide();
            AwardFinishCallback?.Invoke();
        }

        void Hide()
        {
            btn_Close.SetActive(false);
            canvasGroup.alpha = 0;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            Img_GetAwardBG.SetActive(false);
            skeletonGraphic.freeze = true;
            // Killing tweens also sets the scale to 0, which is where the next Show tween starts
            // from.
            KillAll();
            rectTransform.localPosition = new Vector3(0, 0, 0);
        }

        void KillAll()
        {

            Kill(rectTransform);
        }
        void Kill(RectTransform rect)
        {
            rect.DOKill();
            rect.localScale = new Vector3(0, 0, 0);
        }

        void SetData(List<DefaultsVersionList> DefaultsVersionData)
        {
            // An empty list loads nothing and leaves the current skeleton asset in place.
            if (DefaultsVersionData.Count > 0)
            {
                int CharacterID = DefaultsVersionData[0].CharacterID;


                CharacterClass characterdata = Singleton<CharacterTable>.Inst.FindDataByID(CharacterID);
                if (characterdata != null)
                {
                    // Uses the character's first skin; the asset key is that skin ID followed by
                    // _FullBody.
                    int SkinID = characterdata.CHARACTERS_SKINS[0];
                    Singleton<SpineCacheData>.Inst.LoadData($"{SkinID}_FullBody", (SkeletonDataAsset skeletonDataAsset) =>
                    {
                        skeletonGraphic.skeletonDataAsset = skeletonDataAsset;
                    });
                }
            }


        }
        void Show()
        {
            KillAll();
            canvasGroup.alpha = 1;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            Img_GetAwardBG.SetActive(true);
            skeletonGraphic.freeze = false;
            skeletonGraphic.Initialize(true);
            // When the 0.3 s tween to scale 0.8 finishes, click2 plays once and idle1 then loops;
            // the close button is shown as click2 starts.
            rectTransform.DOScale(0.8f, 0.3f).onComplete += () =>
            {
                skeletonGraphic.AnimationState.SetAnimation(0, "click2", false).Complete += entry =>
                {
                    skeletonGraphic.AnimationState.SetAnimation(0, "idle1", true);
                };
                btn_Close.SetActive(true);
            };


            // When the fight character ID is 0 or 100001, NewCharacter is called with 100001.
            int SelectCharaterID = Singleton<UserEditorHandler>.Inst.FightCharacterID;
            if (SelectCharaterID == 0 || SelectCharaterID == 100001)
            {
                int CharID = 100001;
                Singleton<UserEditorHandler>.Inst.NewCharacter(CharID);
            }
        }
    }
}
