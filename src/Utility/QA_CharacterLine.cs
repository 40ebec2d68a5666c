/*
 * QA panel that takes a text value and a numeric range from three input fields and sends them to
 * the server through ClientSend.ChapterCharacterDone, tagged "QA". Visibility is driven by the
 * CanvasGroup, and hiding also clears all three fields. Close fires actionClose and then hides.
 * SetDone sends only when both range fields are filled, then hides and fires actionCloseDone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class QA_CharacterLine : MonoBehaviour
    {
        public CanvasGroup canvasGroup;

        public Action actionClose;
        public Action actionCloseDone;

        public InputField inputField_A;
        public InputField inputField_B;
        public InputField inputField_C;

        public void ShowCanvas()
        {
            canvasGroup.alpha = 1f;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
        }

        public void HideCanvas()
        {
            this.inputField_A.text = "";
            this.inputField_B.text = "";
            this.inputField_C.text = "";

            canvasGroup.alpha = 0f;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
        }

        public void Close()
        {
            actionClose?.Invoke();

            HideCanvas();
        }

        public void SetDone()
        {
            string R = inputField_A.text;
            // If B or C is empty, nothing is sent, but the panel still hides and actionCloseDone
            // still fires.
            if (inputField_B.text != "" && inputField_C.text != "")
            {
                // int.Parse throws on non-numeric text; in that case nothing is sent and the panel
                // stays open.
                var start = int.Parse(inputField_B.text);
                var end = int.Parse(inputField_C.text);

                List<int> intList = new List<int>();

                // Equal values, or an end lower than start, send only [start].
                if (inputField_B.text != inputField_C.text)
                {
                    if (end > start)
                    {
                        var i = 0;
                        // The loop stops after end iterations or once start + i passes end,
                        // whichever comes first. For example, start 3 and end 6 give [3,4,5,6].
                        for (int idx = 0; idx < end; idx++)
                        {
                            if (start + i > end)
                            {
                                break;
                            }

                            intList.Add(start + i);
                            i++;
                        }
                    }
                    else
                    {
                        intList.Add(start);
                    }
                }
                else
                {
                    intList.Add(start);
                }

                ClientSend.Inst.ChapterCharacterDone(R, intList, "QA");
            }

            HideCanvas();

            actionCloseDone?.Invoke();
        }
    }
}
