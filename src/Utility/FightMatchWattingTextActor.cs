/*
 * Animates a cycling dot suffix after a text, writing the same string to a back text. PlayText
 * captures the current text as the base, and LoopDot reschedules itself every 0.5 seconds through
 * Invoke until StopText cancels it.
 */
using UnityEngine;

namespace Utility
{
    public class FightMatchWattingTextActor : MonoBehaviour
    {
        private UnityEngine.UI.Text txt_Title;
        private string copyStr = "";
        public UnityEngine.UI.Text txt_Title_back;
        public void InitializeUI()
        {
            txt_Title = GetComponent<UnityEngine.UI.Text>();
        }
        public void PlayText()
        {
            copyStr = txt_Title.text;
            if (txt_Title != null)
            {
                LoopDot();
            }
        }

        public void StopText() {
            
            copyStr = "";
            if (IsInvoking(nameof(LoopDot)))
            {
                CancelInvoke(nameof(LoopDot));
            }
        }
        /// <summary>
        /// Cycles 0, 1, 2, 3, so the text carries zero to three dots before wrapping.
        /// </summary>
        private int dotIndex = 0;
        private void LoopDot()
        {
            txt_Title.text = copyStr + new string('.', dotIndex);
            txt_Title_back.text = copyStr + new string('.', dotIndex);
            dotIndex = (dotIndex + 1) % 4;
            // Each call queues the next one, which keeps the loop going until CancelInvoke stops
            // it.
            Invoke(nameof(LoopDot), 0.5f);
        }
    }
}
