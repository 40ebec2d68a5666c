/*
 * Shows one character gift card with three parts: the name with a per-character outline color, a
 * Spine animation chosen by the last three digits of the id, and an hours:minutes:seconds
 * countdown to an end time given in server milliseconds. The countdown runs as a one-second
 * coroutine while the object is enabled, and the card deactivates itself when the countdown
 * reaches zero. Clicks report the character id through OnClickCall. Initialize is idempotent and
 * is called by SetVisible and SetData, so callers need not call it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility.UI;
using Utility.Singleton;
using Utility.Extensions;
using Utility.Other;
using UnityEngine.Serialization;
using Utility;

namespace Utility
{
    public class CharacterGiftActor : MonoBehaviour
    {
        /// <summary>
        /// Number of trailing id digits used as the Spine asset prefix.
        /// </summary>
        private const int SPRITE_NAME_SUFFIX_LENGTH = 3;
        private const string UiNameTxtName = "txt_Name";
        private const string UiNameTxtTime = "txt_Time";
        private const float CountdownTickSeconds = 1f;
        private const string CountdownZeroDigit = "00:00:00";
        /// <summary>
        /// Name-to-object cache handed to Utilities.Select for this card's child lookups.
        /// </summary>
        private readonly Dictionary<string, GameObject> _rootTransformCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Shared by every instance so the countdown does not allocate a new wait on each tick.
        /// </summary>
        private static readonly WaitForSeconds CountdownTickWait = new WaitForSeconds(1f);
        private Text _txtName;
        private Text _txtTime;
        /// <summary>
        /// End moment in server milliseconds, compared with ServerSchedule.Inst.ServerNow; zero or
        /// less means no countdown.
        /// </summary>
        private long _endTime;
        private int _characterId;
        private bool _isInitialized;
        /// <summary>
        /// Holds whichever coroutine is running, either the countdown or the deferred deactivation,
        /// so StopCountdown can cancel either one.
        /// </summary>
        private Coroutine _countdownCoroutine;
        private CanvasGroup _canvasGroup;

        public Action<int> OnClickCall;
        
        [SerializeField] private SkeletonGraphic _spien;
        
        public void Initialize()
        {
            // Makes repeated calls cheap and assigns the click handler only once.
            if (_isInitialized)
            {
                return;
            }

            _txtName = Utilities.Select(_rootTransformCache, transform, UiNameTxtName)?.GetComponent<Text>();
            _txtTime = Utilities.Select(_rootTransformCache, transform, UiNameTxtTime)?.GetComponent<Text>();
            _canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = HandleClick;

            _isInitialized = true;
        }

        /// <summary>
        /// Hides through the CanvasGroup instead of deactivating, so the object stays active and
        /// its countdown keeps running while the card is invisible and not clickable.
        /// </summary>
        public void SetVisible(bool visible)
        {
            Initialize();

            if (_canvasGroup == null)
            {
                return;
            }

            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.blocksRaycasts = visible;
            _canvasGroup.interactable = visible;
        }

        public RectTransform RectTransform => transform as RectTransform;
        
        public void SetData(int characterId, string characterName, long endTimeMs)
        {
            Initialize();

            _characterId = characterId;
            if (_txtName != null)
            {
                _txtName.text = characterName;
            }

            _endTime = endTimeMs;
            
            SetColor(characterId);

            // Example: id 100003 gives key "003", so asset "003_exclusive_deals_SkeletonData" and
            // animation "003_loop"; an id shorter than three digits is used whole.
            var id = $"{characterId}";
            var key = "";
            if (id.Length >= SPRITE_NAME_SUFFIX_LENGTH)
            {
                key = id.Substring(id.Length - SPRITE_NAME_SUFFIX_LENGTH);
            }
            else
            {
                key = id;
            }

            // The id is captured so that a load finishing after SetData has been called again for
            // another character is ignored.
            var requestId = characterId;
            SpineCacheData.Inst.LoadData($"{key}_exclusive_deals_SkeletonData",
                data =>
                {
                    // this == null catches a destroyed Unity object; the id comparison drops stale
                    // results.
                    if (this == null || data == null || _characterId != requestId)
                    {
                        return;
                    }

                    _spien.skeletonDataAsset = data;
                    _spien.Initialize(true);
                    _spien.AnimationState.SetAnimation(0, $"{key}_loop", true);
                }, true);
            
            // While inactive nothing starts here; OnEnable starts the countdown once the card is
            // shown.
            if (isActiveAndEnabled)
            {
                if (_endTime > 0)
                {
                    RestartCountdown();
                }
                else
                {
                    StopCountdown();
                }
            }
        }

        /// <summary>
        /// Picks the name's outline and shadow color by id; any id not listed keeps the default.
        /// </summary>
        private void SetColor(int characterId)
        {
            var hexColor = "#FFFFFF";
            switch (characterId)
            {
                case 100001:
                    hexColor = "#720d33";
                    break;
                case 100002:
                    hexColor = "#72380d";
                    break;
                case 100003:
                    hexColor = "#3d1f7a";
                    break;
                case 100004:
                    hexColor = "#797979";
                    break;
                case 100007:
                    hexColor = "#4c1f7a";
                    break;
                case 100009:
                    hexColor = "#1fcb7a";
                    break;
            }

            if (ColorUtility.TryParseHtmlString(hexColor, out Color color))
            {
                _txtName.GetComponent<BoxOutline>().effectColor = color;
                _txtName.GetComponent<Shadow>().effectColor = color;
            }
        }

        private void OnEnable()
        {
            if (_endTime <= 0)
            {
                return;
            }

            // Already expired on enable: the text is zeroed and the card hidden, and deactivation
            // is deferred one frame, since changing active state during OnEnable is rejected while
            // activation is in progress.
            if (_endTime <= ServerSchedule.Inst.ServerNow)
            {
                if (_txtTime != null)
                {
                    _txtTime.text = CountdownZeroDigit;
                }

                SetVisible(false);
                StopCountdown();
                _countdownCoroutine = StartCoroutine(DeactivateNextFrame());
                return;
            }

            RestartCountdown();
        }

        private void OnDisable()
        {
            // Stops the tick or the pending deactivation so no coroutine outlives the enabled
            // state.
            StopCountdown();
        }

        private void HandleClick()
        {
            OnClickCall?.Invoke(_characterId);
        }

        private void RestartCountdown()
        {
            // Stopping first keeps two countdowns from running; the loop starts only if this first
            // update found time left, and that update also paints the text at once.
            StopCountdown();
            if (UpdateCountdown())
            {
                _countdownCoroutine = StartCoroutine(CountdownRoutine());
            }
        }

        private void StopCountdown()
        {
            if (_countdownCoroutine == null)
            {
                return;
            }

            StopCoroutine(_countdownCoroutine);
            _countdownCoroutine = null;
        }

        private IEnumerator DeactivateNextFrame()
        {
            yield return null;
            _countdownCoroutine = null;
            gameObject.SetActive(false);
        }

        private IEnumerator CountdownRoutine()
        {
            // Waits a second before each recheck because RestartCountdown already rendered the
            // first value; the loop ends when UpdateCountdown reports expiry.
            do
            {
                yield return CountdownTickWait;
            } while (UpdateCountdown());
        }

        private bool UpdateCountdown()
        {
            // Returns whether time remains; on expiry it zeroes the text and deactivates the
            // object, whose OnDisable then clears the coroutine handle.
            var remainMs = _endTime - ServerSchedule.Inst.ServerNow;
            if (remainMs <= 0)
            {
                if (_txtTime != null)
                {
                    _txtTime.text = CountdownZeroDigit;
                }

                gameObject.SetActive(false);
                return false;
            }

            if (_txtTime != null)
            {
                var ts = TimeSpan.FromMilliseconds(remainMs);
                // Days fold into hours so waits over a day show more than 24; e.g. 90,061,000 ms
                // is 1 day 1:01:01 and prints 25:01:01.
                var hours = ts.Days * 24 + ts.Hours;
                _txtTime.text = $"{hours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}";
            }

            return true;
        }
    }
}
