/*
 * Forwards pointer clicks on a UI object to exactly one registered callback, after filtering out
 * repeat clicks in the same frame or inside a cooldown. Callers register through the public
 * OnClickCall field or one of the three registration methods, and each fills its own slot.
 * OnPointerClick counts the filled slots and logs an error without dispatching when none or more
 * than one is set. Depending on the slot, the callback is gated by Button.interactable or receives
 * a status flag read from a Toggle or Button on the same object. Awake destroys earlier copies of
 * the same exact type, so only one instance handles clicks.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Utility.UI
{
    public class ClickEvent : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Minimum gap between accepted clicks, in unscaled seconds; zero or negative turns the gap
        /// off and leaves only the one-click-per-frame rule.
        /// </summary>
        public float ClickCooldown;

        public Action OnClickCall;

        /// <summary>
        /// Filled by the first OnClickCallWithCustomObj overload and paired with customObject,
        /// which is handed back through a cast to the caller's type.
        /// </summary>
        Action<object> onClickCallWithCustomObj;

        object customObject;

        /// <summary>
        /// Filled by the second overload, which keeps its object in statusCustomObj so the two
        /// overloads don't overwrite each other's object.
        /// </summary>
        Action<bool, object> onClickCallWithStatusCustomObj;

        object statusCustomObj;

        Action<bool> onClickCallWithStatus;

        /// <summary>
        /// These start at -1 and float.MinValue so the first click passes both checks: no frame has
        /// number -1, and unscaledTime minus float.MinValue is a huge positive value.
        /// </summary>
        int _lastClickFrame = -1;
        float _lastClickTime = float.MinValue;

        void Awake()
        {
            //檢查腳本是否重複Add，如果是，會把它刪除，避免重複Addscript
            Component[] ExistScriptArray = GetComponents<Component>();
            for (int i = 0; i < ExistScriptArray.Length; i++)
            {
                // Only copies listed before this one are removed, so the last copy is kept.
                if (ExistScriptArray[i] == this)
                    break;
                // The exact type name is compared, so a ClickEventWithSound next to a ClickEvent
                // does not count as a duplicate.
                if (ExistScriptArray[i].GetType().ToString() == GetType().ToString() && ExistScriptArray[i].GetHashCode() != GetHashCode())
                {
                    Debug.LogError("Gameobject：" + name + "上的腳本：" + ExistScriptArray[i].GetType().ToString() + "重複Add，已將重複Add的刪除");
                    Destroy(ExistScriptArray[i]);
                }
            }
        }

        /// <summary>
        /// True when the latest click passed the frame and cooldown checks, even if dispatch then
        /// stops on the slot count; subclasses read it after calling the base method.
        /// </summary>
        protected bool LastClickAccepted { get; private set; }

        /// <summary>
        /// 點Click時呼叫Function(Function parameter => object)
        /// </summary>
        /// <param name="customObj">自訂Object</param>
        /// <param name="clickCallWithCustomObj">Function(parameter => obj)</param>
        public void OnClickCallWithCustomObj<T>(T customObj, Action<T> clickCallWithCustomObj)
        {
            // 自訂Object
            customObject = customObj;

            // Passing a null callback empties this slot, because the converter returns null.
            onClickCallWithCustomObj = ConvertActionToActionObj(clickCallWithCustomObj);
        }

        /// <summary>
        /// 點Click時呼叫Function(Function parameter => object)
        /// </summary>
        /// <param name="customObj">自訂Object</param>
        /// <param name="clickCallWithCustomObj">Function(Bool Value is Toggle.isOn or Button.interactable,parameter => obj)</param>
        public void OnClickCallWithCustomObj<T>(T customObj, Action<bool, T> clickCallWithCustomObj)
        {
            // 自訂Object
            statusCustomObj = customObj;

            onClickCallWithStatusCustomObj = ConvertActionToActionObjWithBool(clickCallWithCustomObj);
        }

        /// <summary>
        /// 點Click時呼叫Function(Function parameter => bool)
        /// </summary>
        /// <param name="clickCallWithBool">Function(Bool Value is Toggle.isOn or Button.interactable)</param>
        public void OnClickCallWithBool(Action<bool> clickCallWithBool)
        {
            onClickCallWithStatus = ConvertActionToActionBool(clickCallWithBool);
        }

        public virtual void OnPointerClick(PointerEventData i_eventData)
        {
            // Example with ClickCooldown 0.3: a click at unscaled time 1.00 is accepted; one at
            // 1.20 fails (0.20 < 0.3) and leaves the timestamps unchanged; one at 1.35 passes
            // (0.35 ≥ 0.3).
            LastClickAccepted = Time.frameCount != _lastClickFrame
                                && (ClickCooldown <= 0f || Time.unscaledTime - _lastClickTime >= ClickCooldown);
            if (!LastClickAccepted)
                return;
            _lastClickFrame = Time.frameCount;
            _lastClickTime = Time.unscaledTime;

            var togle = GetComponent<Toggle>();
            var button = GetComponent<Button>();
            int count_null_check = 0, count_not_null_check = 0;

            // null 確認
            if (OnClickCall == null) count_null_check++;
            else count_not_null_check++;

            if (onClickCallWithCustomObj == null) count_null_check++;
            else count_not_null_check++;

            if (onClickCallWithStatusCustomObj == null) count_null_check++;
            else count_not_null_check++;

            if (onClickCallWithStatus == null) count_null_check++;
            else count_not_null_check++;

            // Dispatch needs exactly one filled slot; with none or with several it logs an error
            // and calls nothing.
            if (count_null_check >= 4)
            {
                Debug.LogError("Click時，沒有呼叫Function");
                return;
            }
            else if (count_not_null_check > 1)
            {
                Debug.LogError("Click時，呼叫多個Function");
                return;
            }

            // Plain and custom-object callbacks run when there is no Button or the Button is
            // interactable; a Toggle alone does not gate them.
            if (OnClickCall != null)
            {
                if (button == null)
                    OnClickCall();
                else if (button.interactable)
                    OnClickCall();
            }

            if (onClickCallWithCustomObj != null)
            {
                if (button == null)
                    onClickCallWithCustomObj(customObject);
                else if (button.interactable)
                    onClickCallWithCustomObj(customObject);
            }

            // Status callbacks always run. The flag is Toggle.isOn when a Toggle exists, otherwise
            // true when there is no Button, otherwise Button.interactable.
            if (onClickCallWithStatusCustomObj != null)
            {
                if (togle != null)
                    onClickCallWithStatusCustomObj(togle.isOn, statusCustomObj);
                else if (button == null)
                    onClickCallWithStatusCustomObj(true, statusCustomObj);
                else
                    onClickCallWithStatusCustomObj(button.interactable, statusCustomObj);
            }

            if (onClickCallWithStatus != null)
            {
                if (togle != null)
                    onClickCallWithStatus(togle.isOn);
                else if (button == null)
                    onClickCallWithStatus(true);
                else
                    onClickCallWithStatus(button.interactable);
            }
        }

        /// <summary>
        /// Wraps the typed callback so it can be stored as Action&lt;object&gt;; the cast back to T
        /// gets the object that was stored with it in the same call.
        /// </summary>
        private Action<object> ConvertActionToActionObj<T>(Action<T> i_ActionT)
        {
            if (i_ActionT == null)
                return null;
            return o =>
            {
                i_ActionT((T)o);
            };
        }

        private Action<bool, object> ConvertActionToActionObjWithBool<T>(Action<bool, T> i_ActionT)
        {
            if (i_ActionT == null)
                return null;
            return (b, o) =>
            {
                i_ActionT(b, (T)o);
            };
        }

        /// <summary>
        /// Returns null for null input so the slot counts as empty in OnPointerClick.
        /// </summary>
        private Action<bool> ConvertActionToActionBool(Action<bool> i_ActionT)
        {
            if (i_ActionT == null)
                return null;
            return b =>
            {
                i_ActionT(b);
            };
        }
    }

}
