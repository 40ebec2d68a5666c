/*
 * Routes tip events to the actors that show them and holds tip state shared by every instance in
 * static fields. Initialize maps each TipType to the character that carries the matching animation
 * module, and ShowTipMessage looks up that character, sets its text, shows the canvas and starts
 * the module with a per-message token. Fade events skip this map and use FadeTipActor, which hides
 * the canvas again once no mapped tip is showing. The static helpers for screen direction, text
 * colour and font act only after Initialize has set _isInitialized, and OnDestroy clears that
 * state for the next instance.
 */
using System;
using System.Collections.Generic;
using Utility.Event;
using Utility.Extensions;
using UnityEngine;
using UnityEngine.UI;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Utility
{
    public class CanvasTip : BaseUIController, IEventListener<TipEvent>
    {
        [Header("Parameter")][Tooltip("TipActor")]
        [SerializeField] private List<Character> _characters;
        [SerializeField] private bool _initializeOnAwake = true;
        /// <summary>
        /// Static, so it survives across instances until OnDestroy clears it; one character may
        /// appear under several types when it has several modules.
        /// </summary>
        private static Dictionary<TipType, Character> _tipCharacter = new Dictionary<TipType, Character>();
        private static bool _isInitialized;
        
        private static CancellationTokenSource _cts = new CancellationTokenSource();
        private static CanvasScaler _canvasScaler;
        
        public FadeTipActor fadeTipActor;
        
        public void OnEventTrigger(TipEvent events)
        {
            switch(events.Type)
            {
                case TipEventType.Normal:
                    ShowTipMessage(events.Content);
                    break;
                // This case does not use the Fade entry of _tipCharacter; it runs FadeTipActor's
                // own tween and passes HideCanvasIfIdle as its completion callback.
                case TipEventType.Fade:
                    ShowCanvas();
                    fadeTipActor.SetMessage(events.Content);
                    fadeTipActor.Fade(HideCanvasIfIdle);
                    break;
                case TipEventType.TopToBottom:
                    ShowTipMessage(events.Content, TipType.TopToBottom);
                    break;
            }
        }

        public static void SetScreenDirection(ScreenDirection screenDirection)
        {
            if (!_isInitialized)
            {
                Debug.LogError("The TipManager has not been initialized");
                return;
            }

            var width = _canvasScaler.referenceResolution.x;
            var height = _canvasScaler.referenceResolution.y;
            // Axes are swapped only when they disagree with the wanted direction, e.g. 1920x1080
            // asked to be Vertical becomes 1080x1920 with matchWidthOrHeight 1 (match height); an
            // already matching resolution is left alone.
            if (screenDirection == ScreenDirection.Horizontal && width < height)
            {
                _canvasScaler.referenceResolution = new Vector2(height, width);
                if (_canvasScaler.screenMatchMode == CanvasScaler.ScreenMatchMode.MatchWidthOrHeight)
                {
                    _canvasScaler.matchWidthOrHeight = 0;
                }
            }
            else if (screenDirection == ScreenDirection.Vertical && width > height)
            {
                _canvasScaler.referenceResolution = new Vector2(height, width);
                if (_canvasScaler.screenMatchMode == CanvasScaler.ScreenMatchMode.MatchWidthOrHeight)
                {
                    _canvasScaler.matchWidthOrHeight = 1;
                }
            }
        }

        public static void SetTextColor(Color txtColor)
        {
            if (!_isInitialized)
            {
                Debug.LogError("The TipManager has not been initialized");
                return;
            }


            foreach (var item in _tipCharacter)
            {
                item.Value.FindModule<CharacterTipUIMoudle>().SetTextColor(txtColor);
            }
        }

        public static void SetTextFont(Font font)
        {
            if (!_isInitialized)
            {
                Debug.LogError("The TipManager has not been initialized");
                return;
            }
            foreach (var item in _tipCharacter)
            {
                item.Value.FindModule<CharacterTipUIMoudle>().SetFont(font);
            }
        }

        public async void ShowTipMessage(string msg, TipType type = TipType.Normal)
        {
            if (!_isInitialized)
            {
                Debug.LogError("The TipManager has not been initialized");
                return;
            }

            // The static source is replaced per message and a local copy kept, so the module
            // started after the await gets this message's token even if a later message swaps the
            // static field meanwhile.
            UniTaskExtension.RefreshToken(ref _cts);
            var cts = _cts;
            // A type with no mapped character does nothing, and nothing is logged.
            if (_tipCharacter.TryGetValue(type, out var character))
            {
                character.FindModule<CharacterTipUIMoudle>().SetMessage(msg);
                await UniTask.DelayFrame(2, PlayerLoopTiming.Update);
                ShowCanvas();
                switch (type)
                {
                    case TipType.Normal:
                        character.FindModule<AminationNormal>().Play(cts);
                        break;
                    case TipType.Fade:
                        character.FindModule<AnimationFadeModule>().Play(cts);
                        break;
                    case TipType.TopToBottom:
                        character.FindModule<AnimationTopToBottomModule>().Play(cts);
                        break;
                }
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            Initialize();
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // SetScreenDirection does nothing unless Initialize has already run.
            SetScreenDirection(ScreenDirection.Vertical);
            HideCanvas();
        }
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe(this);
        }
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe(this);
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Static state is reset here so a later CanvasTip can run Initialize again without
            // duplicate keys.
            UniTaskExtension.RefreshToken(ref _cts);
            _tipCharacter.Clear();
            _isInitialized = false;
        }

        private void HideCanvasIfIdle()
        {
            // Hides the canvas only when no mapped character's tip UI is enabled, so a Normal or
            // TopToBottom tip still on screen keeps the canvas up after a fade tip ends.
            foreach (var item in _tipCharacter.Values)
            {
                var module = item.FindModule<CharacterTipUIMoudle>();
                if (module != null && module.IsEnabled)
                {
                    return;
                }
            }
            HideCanvas();
        }

        private void Initialize()
        {
            // With an empty list _isInitialized stays false and _canvasScaler unset, so every
            // static helper and ShowTipMessage only log an error.
            if (_characters.Count == 0)
            {
                Debug.LogWarning("Character List = 0, Please add a Tip Character");
                return;
            }
            _canvasScaler = GetComponent<CanvasScaler>();
            var enums = Enum.GetValues(typeof(TipType));
            foreach (var character in _characters)
            {
                character.Initialization();
                // Dictionary.Add throws if a type is already mapped, so each TipType may come from
                // only one character in the list, with no entries left from an earlier instance.
                foreach (TipType type in enums)
                {
                    switch (type)
                    {
                        case TipType.Normal:
                            if (character.FindModule<AminationNormal>() != null)
                            {
                                _tipCharacter.Add(type, character);
                            }
                            break;
                        case TipType.Fade:
                            if (character.FindModule<AnimationFadeModule>() != null)
                            {
                                _tipCharacter.Add(type, character);
                            }
                            break;
                        case TipType.TopToBottom:
                            if (character.FindModule<AnimationTopToBottomModule>() != null)
                            {
                                _tipCharacter.Add(type, character);
                            }
                            break;
                    }
                }
            }
            _isInitialized = true;
        }

    }
}
