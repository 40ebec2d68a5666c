// Stand-in of Unity's WaitForSecondsRealtime: waits the given unscaled time.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_WaitUntil = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_WaitUntil) return true;
                m_WaitUntil = -1;
                return false;
            }
        }

        public override void Reset() { m_WaitUntil = -1; }
    }
}
