using UnityEngine;
using UnityEngine.Events;

namespace Utility
{
    /// <summary>
    /// Countdown module: CurrentTime moves from CountdownFrom toward CountdownTo (down, or up when
    /// To is larger) at CountdownSpeed seconds per real second. Each step raises
    /// CountdownRefreshEvent with the current time; reaching the target stops it and raises
    /// CountdownCompleteEvent.
    /// </summary>
    public class CharacterCountDown : CharacterModule
    {
        public float CountdownFrom;
        public float CountdownTo;
        public float CountdownSpeed = 1f;
        public float CurrentTime;

        public UnityEvent<float> CountdownRefreshEvent = new UnityEvent<float>();
        public UnityEvent CountdownCompleteEvent = new UnityEvent();

        private bool _isCountdowning;

        public bool IsCountdowning => _isCountdowning;

        /// <summary>Starts from the current time (ResetCountdown puts it back to CountdownFrom).</summary>
        public void StartCountdown()
        {
            _isCountdowning = true;
        }

        /// <summary>Starts at <paramref name="time"/> instead of CountdownFrom.</summary>
        public void StartFrom(float time)
        {
            CurrentTime = time;
            _isCountdowning = true;
            CountdownRefreshEvent.Invoke(CurrentTime);
        }

        public void StopCountdown()
        {
            _isCountdowning = false;
        }

        /// <summary>Goes on from where StopCountdown left it, unless it has already finished.</summary>
        public void ResumeCountdown()
        {
            if (!IsDone()) _isCountdowning = true;
        }

        public void ResetCountdown()
        {
            CurrentTime = CountdownFrom;
        }

        public void SetCountdownSpeed(float speed)
        {
            CountdownSpeed = speed;
        }

        protected virtual void Update()
        {
            if (!_isCountdowning) return;

            float step = Time.unscaledDeltaTime * CountdownSpeed;
            if (CountdownTo > CountdownFrom)
                CurrentTime = Mathf.Min(CurrentTime + step, CountdownTo);
            else
                CurrentTime = Mathf.Max(CurrentTime - step, CountdownTo);

            CountdownRefreshEvent.Invoke(CurrentTime);
            OnTick(CurrentTime);

            if (IsDone())
            {
                _isCountdowning = false;
                CountdownCompleteEvent.Invoke();
            }
        }

        /// <summary>Called after each step with the current time.</summary>
        protected virtual void OnTick(float currentTime) { }

        private bool IsDone()
        {
            return CountdownTo > CountdownFrom ? CurrentTime >= CountdownTo : CurrentTime <= CountdownTo;
        }
    }
}
