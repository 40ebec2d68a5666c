/*
 * Plays a one-shot Spine level-up animation on its own canvas once character level-ups have been
 * queued. SetCharacterLevelUpData events queue entries. A later CheckCharacterLevelUp event then
 * either plays the animation, with lobby-character start and finish events around it, or just
 * hides the canvas. Entering the lobby discards the queue and hides the canvas.
 */
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Other;

namespace Utility
{
    public class CanvasCharacterLevelUp : BaseUIController, IEventListener<CharacterLevelUpEvent>, IEventListener<LobbyEvent>
    {
        private const string NodeSpineLevelUp = "spine_LevelUp";
        private const string AnimLevelUp = "level_up";

        private SkeletonGraphic _spineLevelUp;

        /// <summary>
        /// Only whether this list is empty is read, and entry contents are not used when playing.
        /// </summary>
        private List<CharacterLevelUpDataInfo> _skillUpLvInfos = new List<CharacterLevelUpDataInfo>();

        public void OnEventTrigger(CharacterLevelUpEvent events)
        {
            switch (events.Type)
            {
                case CharacterLevelUpEventType.CheckCharacterLevelUp:
                    CheckCharacterLevelUpAnimation();
                    break;

                case CharacterLevelUpEventType.SetCharacterLevelUpData:
                    // An entry whose level did not rise, such as BeforeLv 5 and AfterLv 5, is not
                    // queued.
                    if (events.DataInfo.AfterLv > events.DataInfo.BeforeLv)
                    {
                        _skillUpLvInfos.Add(events.DataInfo);
                    }
                    break;
            }
        }

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.EnterLobby)
            {
                _skillUpLvInfos = new List<CharacterLevelUpDataInfo>();
                HideCanvas();
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            // The Spine node is found by name under this transform.
            _spineLevelUp = RootTransformCache.Select(transform, NodeSpineLevelUp).GetComponent<SkeletonGraphic>();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CharacterLevelUpEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CharacterLevelUpEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        private void CheckCharacterLevelUpAnimation()
        {
            if (_skillUpLvInfos.Count > 0)
            {
                // The queue is cleared before playing, so entries queued after this point wait for
                // the next check.
                _skillUpLvInfos = new List<CharacterLevelUpDataInfo>();
                ShowCanvas();

                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.PlayCharacterLevelUpStart);
                SoundEvent.Trigger(SoundEventType.PlayEffect, SceneType.Lobby, SoundStateType.CharacterMove, "LevelUpCharacter");

                _spineLevelUp.Initialize(true);
                // Track 0 plays level_up once without looping, and its Complete callback sends the
                // finish event before closing.
                _spineLevelUp.AnimationState.SetAnimation(0, AnimLevelUp, false).Complete += (v) =>
                {
                    LobbyCharacterEvent.Trigger(LobbyCharacterEventType.PlayCharacterLevelUpFinish);
                    CloseLevelUp();
                };
                return;
            }

            CloseLevelUp();
        }

        private void CloseLevelUp()
        {
            _skillUpLvInfos = new List<CharacterLevelUpDataInfo>();
            HideCanvas();
        }
    }
}
