using UnityEngine.Events;

namespace Skill
{
    /// <summary>
    /// Cast-time countdown of a skill weapon. Besides the refresh event, each step raises
    /// DescendingEvent when counting down or AscendingEvent when counting up, with the current
    /// time. Initialization starts it again from CountdownFrom.
    /// </summary>
    public class CountDown : Utility.CharacterCountDown
    {
        public UnityEvent<float> DescendingEvent = new UnityEvent<float>();
        public UnityEvent<float> AscendingEvent = new UnityEvent<float>();

        public override void Initialization()
        {
            base.Initialization();
            ResetCountdown();
        }

        protected override void OnTick(float currentTime)
        {
            if (CountdownTo > CountdownFrom)
                AscendingEvent.Invoke(currentTime);
            else
                DescendingEvent.Invoke(currentTime);
        }
    }
}
