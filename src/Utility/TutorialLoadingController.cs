/*
 * Wraps the tutorial loading screen. Each method has BaseCreate clone the tutorial loading object
 * and raises TutorialLoadingEvent from the callback passed to CloneTutorialLoading.
 */
using Utility.Singleton;
using Utility.Event;

namespace Utility
{
    public static class TutorialLoadingController
    {
        /// <summary>
        /// Returns true only when the tutorial part 2 status is HallDoneGuideStep2, after
        /// requesting the game loading screen. Otherwise it does nothing and returns false.
        /// </summary>
        public static bool TryHandleShowLoading()
        {
            if (Singleton<CacheData>.Inst.TutorialPart2Status == TutorialPart2Status.HallDoneGuideStep2)
            {
                Singleton<BaseCreate>.Inst.CloneTutorialLoading(() =>
                {
                    TutorialLoadingEvent.Trigger(TutorialLoadingEventType.ShowTutorialGameLoading);
                });
                return true;
            }

            return false;
        }

        public static void ShowNicknameTransition()
        {
            Singleton<BaseCreate>.Inst.CloneTutorialLoading(() =>
            {
                // The transition flag is set before the nickname transition is requested.
                TutorialLoadingEvent.Trigger(TutorialLoadingEventType.SetLoadingTransition, true);
                TutorialLoadingEvent.Trigger(TutorialLoadingEventType.ShowLoadingTransitionNickName);
            });
        }
        
        public static void ShowTutorialTransition()
        {
            Singleton<BaseCreate>.Inst.CloneTutorialLoading(() =>
            {
                TutorialLoadingEvent.Trigger(TutorialLoadingEventType.ShowTutorialTransition);
            });
        }

        public static void Hide()
        {
            // Skips when the tutorial loading object was never created, so hiding does not clone
            // the object just to hide it.
            if (!Singleton<BaseCreate>.Inst.IsCreateTutorialLoading)
                return;

            Singleton<BaseCreate>.Inst.CloneTutorialLoading(() =>
            {
                TutorialLoadingEvent.Trigger(TutorialLoadingEventType.HideCanvas);
            });
        }
    }
}
