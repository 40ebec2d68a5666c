/*
 * Terminal failure state: it closes the boot tracker as failed, raises EndWaiting and shows a
 * localized message through ShowOKWindowResult, quitting the application when the player confirms.
 */
using Cysharp.Threading.Tasks;
using Utility.FSM;
using Utility.Localization;
using Utility.Singleton;

namespace Launch
{
    public class FailedState : IState
    {
        public FSState State { get; set; }

        /// <summary>
        /// Looked up on each read, so the text follows the language active when the box opens.
        /// </summary>
        private static string MsgUpdateRequired =>
            MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7051");

        public void OnEnter(string prevState)
        {
            Utility.AnalyticsLoadingTracker.Complete("boot", false);
            ShowFailedMessageAsync().Forget();
        }

        public void OnExit(string nextState)
        {
        }

        public void OnUpdate()
        {
        }

        private async UniTaskVoid ShowFailedMessageAsync()
        {
            Utility.WaitingEvent.Trigger(Utility.WaitingEventType.EndWaiting ,false);
            var messageBox = MonoSingleton<Utility.BaseServiceLocator>.Inst.GetService<Utility.CanvasMessageBox>();
            var result = await messageBox.ShowOKWindowResult("", MsgUpdateRequired, false);

            // Any other result leaves the application running in this state.
            if (result == Utility.MessageBox.BoxResult.Confirm)
            {
                UnityEngine.Application.Quit();
            }
        }
    }
}
