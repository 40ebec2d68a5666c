/*
 * Test page whose guide buttons are found by name among its descendants and given ClickEvent
 * callbacks in Awake. Each guide button asks BaseCreate to clone a guide canvas. In the completion
 * callback it looks that canvas up through BaseServiceLocator, restarts it from the beginning, and
 * fires actionCloseAll. Visibility depends on an optional CanvasGroup on the same object.
 */
using System;
using UnityEngine;
using Utility.Extensions;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 引導類測試頁：重播流程引導、排名引導、Ester 引導。
    /// </summary>
    public class QA_GuideFrame : MonoBehaviour
    {
        public Action actionCloseAll;

        private CanvasGroup _canvasGroup;

        private void Awake()
        {
            _canvasGroup = GetComponent<CanvasGroup>();

            WireButton("Button_Guide", OnClickGuide);
            WireButton("Button_RankGuide", OnClickRankGuide);
            WireButton("Button_ExtherGuide", OnClickExtherGuide);
            // The close button only hides this page and fires no action.
            WireButton("Button_GuideClose", HideCanvas);
        }

        public void ShowCanvas()
        {
            SetVisible(true);
        }

        public void HideCanvas()
        {
            SetVisible(false);
        }

        private void SetVisible(bool visible)
        {
            // Repeats the lookup so calls made before Awake still work. If there is no CanvasGroup
            // at all, showing and hiding do nothing.
            if (_canvasGroup == null)
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }

            if (_canvasGroup == null)
            {
                return;
            }

            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable = visible;
        }

        private void OnClickGuide()
        {
            BaseCreate.Inst.CloneGuide(() =>
            {
                // The ?. skips the restart when no CanvasGuide service is found, but
                // actionCloseAll still fires.
                BaseServiceLocator.Inst.GetService<CanvasGuide>()?.RestartForQa();

                actionCloseAll?.Invoke();
            });
        }

        private void OnClickRankGuide()
        {
            BaseCreate.Inst.CloneRankingGuide(() =>
            {
                BaseServiceLocator.Inst.GetService<CanvasRankingGuide>()?.ShowFromStart();

                actionCloseAll?.Invoke();
            });
        }

        private void OnClickExtherGuide()
        {
            BaseCreate.Inst.CloneEsterGuide(() =>
            {
                BaseServiceLocator.Inst.GetService<CanvasEsterGuide>()?.ShowFromStart();

                actionCloseAll?.Invoke();
            });
        }

        private void WireButton(string name, Action onClick)
        {
            // A child that cannot be found is ignored, leaving that button without a handler.
            var buttonObject = FindChildByName(gameObject, name);
            if (buttonObject != null)
            {
                buttonObject.GetOrAddComponent<ClickEvent>().OnClickCall = onClick;
            }
        }

        private static GameObject FindChildByName(GameObject root, string name)
        {
            if (root == null)
            {
                return null;
            }

            // The search covers inactive objects and the root itself. The first name match in
            // GetComponentsInChildren order wins, so with duplicate names the earliest one is
            // used.
            var transforms = root.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == name)
                {
                    return transforms[i].gameObject;
                }
            }

            return null;
        }
    }
}
