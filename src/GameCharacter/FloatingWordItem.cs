/*
 * Shows one floating combat word on a character. SetData turns a hit's type, value, hit status and
 * bar type into a word. Refresh writes that word with a size and colour from SetHitStatus, and
 * DoMove starts the pop. The pop is a scale on the CharacterScale module plus a DOTween local jump
 * on the character's transform. When the scale finishes after a move, OnComplete is raised with
 * the type. Time-scale events pause or resume both animations. Initialization must run first,
 * since it resolves the text, the background and the sibling modules.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;

namespace GameCharacter
{
    public class FloatingWordItem : CharacterModule, Utility.Event.IEventListener<TimeScaleEvent>
    {
        /// <summary>
        /// Raised from OnFaderComplete with the character and the type given to SetData, when a
        /// scale finishes after DoMove. ResetModule clears every subscriber.
        /// </summary>
        public System.Action<Character, string> OnComplete;

        #region UI
        [SerializeField] string flaotBase = "";
        private Text _txtFloating;
        private Image _imgFloatingWordBG;
        #endregion

        #region Data
        private string _type;
        private string _barType;
        private string _floatingWord = "";
        private int _hitStatus;
        #endregion

        private bool _isOnComplete;
        private bool _isOnSpecial;
        #region Config
        private float _moveDuration;
        private float _scaleDuration;
        private const int _blow = 4;
        private const int _miss = 5;
        private const int _invincible = 8;
        #endregion

        public List<RectTransform> pos;

        private CharacterMovement characterMovement;
        private CharacterScale characterScale;
        private CharacterFader characterFader;

        private Tween _jumpTween;

        /// <summary>
        /// UpdateTimeScale always resumes. StopTimeScale resumes only for a positive scale and
        /// pauses at zero or below.
        /// </summary>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.UpdateTimeScale:
                    DoPlay(events.TimeScale);
                    break;

                case TimeScaleEventType.StopTimeScale:
                    if (events.TimeScale > 0)
                        DoPlay(events.TimeScale);
                    else
                        DoPause();
                    break;
            }
        }

        /// <summary>
        /// The checks run in priority order: a shield or Invincible bar type first, then the miss
        /// status, then a sign prefix by type. Example: type "Damage", word "120", status 0 gives
        /// "-120". The same hit with status _miss gives "MISS".
        /// </summary>
        public void SetData(string type = null, string floatingWord = null, int hitStatus = 0, string barType = null)
        {
            _type = type;
            _barType = barType;
            _hitStatus = hitStatus;

            // For these bar types the number is dropped. Invincible status shows "Immune", and any
            // other status shows "Blocked".
            if (_barType == "TmpShield" || _barType == "BlockShield" || _barType == "Invincible")
            {
                if (_hitStatus == _invincible)
                    _floatingWord = "Immune";
                else
                    _floatingWord = "Blocked";
                return;
            }

            if (_type == "Damage" && _hitStatus == _miss)
            {
                _floatingWord = "MISS";
                return;
            }

            else if (_type != "Damage" && _hitStatus == _miss)
            {
                _floatingWord = "FAIL";
                return;
            }

            // A type other than Damage or Increase shows the word unchanged, which is null when
            // the argument was omitted.
            if (_type == "Damage")
                _floatingWord = "-" + floatingWord;
            else if (_type == "Increase")
                _floatingWord = "+" + floatingWord;
            else
                _floatingWord = floatingWord;
        }

        /// <summary>
        /// Skipped while Authorized is false. Styling is applied before the text, so the size and
        /// colour match the new word.
        /// </summary>
        public void Refresh()
        {
            if (Authorized == false)
                return;

            SetHitStatus();

            _txtFloating.text = _floatingWord;
        }

        /// <summary>
        /// The `this == null` test uses Unity's check for a destroyed object. A disabled item is
        /// not resumed, so its paused tweens stay paused until a later call.
        /// </summary>
        public void DoPlay(float tiemScale)
        {
            if (this == null || characterMovement == null || characterScale == null)
                return;

            if (isActiveAndEnabled == false)
                return;

            characterScale.Resume(tiemScale);

            if (_jumpTween != null && _jumpTween.IsActive())
            {
                _jumpTween.timeScale = tiemScale;
                _jumpTween.Play();
            }
        }
        
        public void DoPause()
        {
            if (this == null || characterMovement == null || characterScale == null)
                return;

            characterScale.Pause();
            characterMovement.Pause();
            if (_jumpTween != null && _jumpTween.IsActive())
                _jumpTween.Pause();
        }

        /// <summary>
        /// Clears the flag, which DoSpecialMoveBlow then sets again. With no arguments the item
        /// jumps to local (0,0) with a height of 1.
        /// </summary>
        public void DoMove(Vector2 v2 = new Vector2(), float height = 1f)
        {
            _isOnComplete = false;
            DoSpecialMoveBlow(v2, 0, height);
        }

        /// <summary>
        /// Clears _isOnComplete after stopping everything, so later scale completions do not raise
        /// OnComplete.
        /// </summary>
        public void Kill()
        {
            if (this == null || characterMovement == null || characterScale == null)
                return;

            characterMovement.Kill();
            characterScale.Kill();
            KillJumpTween();
            _isOnComplete = false;
        }

        public void Reset()
        {
            _floatingWord = "";
            _txtFloating.text = _floatingWord;

            _hitStatus = 0;
            _isOnSpecial = false;
            _imgFloatingWordBG.enabled = false;
        }
        
        /// <summary>
        /// RegisterEvent and ResetModule use the modules found here, so this must run before either
        /// of them.
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();

            _txtFloating = Utilities.Select(NodeCache, transform, "txt_Floating").GetComponent<Text>();
            _imgFloatingWordBG = Utilities.Select(NodeCache, transform, "img_FloatingWordBG").GetComponent<Image>();

            characterMovement = Character.FindModule<CharacterMovement>();
            characterScale = Character.FindModule<CharacterScale>();
            characterFader = Character.FindModule<CharacterFader>();

            _moveDuration = characterMovement.GetDuration();
            _scaleDuration = characterScale.GetDuration();
        }

        public override void RegisterEvent()
        {
            base.RegisterEvent();

            characterMovement.OnComplete.AddListener(OnMovementComplete);
            characterScale.OnComplete.AddListener(OnFaderComplete);
            EventMGR.Subscribe<TimeScaleEvent>(this);
        }

        public override void UnregisterEvent()
        {
            base.UnregisterEvent();

            characterMovement.OnComplete.RemoveListener(OnMovementComplete);
            characterScale.OnComplete.RemoveListener(OnFaderComplete);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
        }

        public override void ResetModule()
        {
            base.ResetModule();
            OnComplete = null;
            characterScale.ResetModule();
            characterMovement.ResetModule();
            characterFader.ResetModule();
            KillJumpTween();
        }

        private void OnMovementComplete(Character character)
        {
        }

        /// <summary>
        /// The scale completing marks the end of the pop, because the scale and the jump both last
        /// 1 second.
        /// </summary>
        private void OnFaderComplete(Character character)
        {
            if (_isOnComplete)
            {
                OnComplete?.Invoke(character, _type);
            }

            if (_isOnSpecial)
            {
                _isOnSpecial = false;
            }
        }

        /// <summary>
        /// Snaps the character to 0.7 and targets the same 0.7, so the scale tween mainly times the
        /// 1-second pop. Meanwhile the jump carries the item to v2 in one arc of the given height.
        /// </summary>
        void DoSpecialMoveBlow(Vector2 v2, float scale = 0, float height = 0)
        {
            const float finalScale = 0.7f;
            _isOnComplete = true;
            ((RectTransform)Character.GetComponent<RectTransform>()).localScale = new Vector3(finalScale, finalScale, finalScale);
            characterScale.SetTargetPoint(new Vector3(finalScale, finalScale, finalScale));
            characterScale.SetDuration(1f);
            characterScale.DoScale();

            // 用本地跳跃，Canvas/UI 才会相对屏幕移动（仅改 anchoredPosition 时刷新不全/无动画）
            KillJumpTween();
            // The previous jump is killed first, so two tweens never drive this transform. SetLink
            // ties the tween to the GameObject, and the completion callback nulls the field for
            // later IsActive checks.
            _jumpTween = Character.transform
                .DOLocalJump(v2, height, 1, 1f)
                .SetLink(Character.gameObject)
                .OnComplete(() => _jumpTween = null);
        }

        void KillJumpTween()
        {
            _jumpTween?.Kill();
            _jumpTween = null;
        }

        void SetTextColor(string colorStr = "#FFFFFF")
        {
            Color hexColor;
            if (ColorUtility.TryParseHtmlString(colorStr, out hexColor))
            {
                _txtFloating.color = hexColor;
            }
        }

        /// <summary>
        /// Picks size, background and colour in priority order: blow, miss, invincible, HP damage,
        /// then bar type, with green as the fallback. Example: status 0, type "Increase", bar "HP"
        /// passes every check and ends green at size 85.
        /// </summary>
        void SetHitStatus()
        {
            // Blow returns early, so it keeps size 150 and the background and skips every later
            // colour rule.
            if (_hitStatus == _blow)
            {
                _imgFloatingWordBG.enabled = true;
                _txtFloating.fontSize = 150;
                SetTextColor("#FFFFFF");
                return;
            }
            else
            {
                _txtFloating.fontSize = 85;
                _imgFloatingWordBG.enabled = false;
                if (_hitStatus == _miss)
                {
                    SetTextColor("#a4a4a4");
                    return;
                }
            }

            if (_hitStatus == _invincible)
            {
                SetTextColor("#FFFFFF");
                return;
            }

            // Only damage to HP turns red. Damage to other bars falls through to the bar-type
            // colours.
            if (_type == "Damage" && _barType == "HP")
            {
                SetTextColor("#FF0000");
                return;
            }

            if (_barType == "Shield")
            {
                SetTextColor("#00E5FF");
                return;
            }
            else if (_barType == "TmpShield")
            {
                SetTextColor("#FFFFFF");
                return;
            }
            else if (_barType == "BlockShield")
            {
                SetTextColor("#FFFFFF");
                return;
            }
            SetTextColor("#00FF3C");
        }
    }
}
