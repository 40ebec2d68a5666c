/*
 * Holds a tip character's text and its visibility: the text setters apply only when the module is
 * authorized, and Enabled and Disable switch the CanvasGroup between fully visible and catching
 * input, and fully hidden and letting input through. IsEnabled mirrors that state for CanvasTip,
 * and Initialization starts the tip hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;

namespace Utility
{
    [RequireComponent(typeof(CanvasGroup))]
    public class CharacterTipUIMoudle : CharacterModule
    {
        [Header("UI")]
        public Text TxtMessage;

        public RectTransform rect_text;
        public RectTransform rectTransform;
        protected CanvasGroup CanvasGroup;
        
        public bool IsEnabled { get; private set; }

        public override void Initialization()
        {
            base.Initialization();
            CanvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            Disable();
        }


        public void SetMessage(string msg)
        {
            if (Authorized)
            {
                TxtMessage.text = msg;
                // The text rect is rebuilt before the outer rect so the outer layout uses the new
                // text size in this same frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(rect_text);
                LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
            }
            else
            {
                Debug.LogWarning($"{this} Module is not authorized");
            }
        }

        public void SetFont(Font font)
        {
            if (Authorized)
            {
                TxtMessage.font = font;
            }
            else
            {
                Debug.LogWarning($"{this} Module is not authorized");
            }
        }

        public void SetTextColor(Color color)
        {
            if (Authorized)
            {
                TxtMessage.color = color;
            }
            else
            {
                Debug.LogWarning($"{this} Module is not authorized");
            }
        }

        /// <summary>
        /// Unlike the setters, this and Disable do not check Authorized; they need Initialization
        /// to have set CanvasGroup first.
        /// </summary>
        public void Enabled()
        {
            CanvasGroup.alpha = 1;
            CanvasGroup.interactable = true;
            CanvasGroup.blocksRaycasts = true;
            IsEnabled = true;
        }

        public void Disable()
        {
            CanvasGroup.alpha = 0;
            CanvasGroup.interactable = false;
            CanvasGroup.blocksRaycasts = false;
            IsEnabled = false;
        }

    }
}
