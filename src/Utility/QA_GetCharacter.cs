/*
 * QA panel that opens the get-character presentation through UICreationService, either for one ID
 * or for a fixed list starting with its first entry. The presentation's completion callback fires
 * actionCloseAll and hides this panel. Close fires actionClose instead.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    public class QA_GetCharacter : MonoBehaviour
    {
        public CanvasGroup canvasGroup;

        public Action actionClose;
        public Action actionCloseAll;

        public void ShowCanvas()
        {
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        public void HideCanvas()
        {
            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        public void Close()
        {
            actionClose?.Invoke();

            HideCanvas();
        }

        public void ClickCharacterID(int id)
        {
            // A null list means only this single ID is shown. This panel stays visible until the
            // callback runs.
            UICreationService.Inst.OpenGetCharacter(id, null, () =>
            {
                this.actionCloseAll?.Invoke();
                HideCanvas();
            });
        }

        public void ClickCharacterAll()
        {
            List<int> list = new List<int>();

            list.Add(100001);
            list.Add(100002);
            list.Add(100003);
            list.Add(100004);
            list.Add(100007);
            list.Add(100009);
            list.Add(100010);
            list.Add(100012);
            list.Add(100013);

            // The whole list is passed, along with list[0] as the ID to start from.
            UICreationService.Inst.OpenGetCharacter(list[0], list, () =>
            {
                this.actionCloseAll?.Invoke();
                HideCanvas();
            });
        }
    }
}
