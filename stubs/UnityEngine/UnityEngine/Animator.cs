// Stand-in of Unity's Animator: plays named states on a clock (each state lasts one second; there are no clips).
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private const float StateLength = 1f;

        private int _stateHash;
        private float _stateTime;
        private double _lastSample = -1;

        private float _speed = 1f;

        public float speed
        {
            get => _speed;
            set
            {
                Sample();
                _speed = value;
            }
        }

        // Unity's hash is CRC32 of the name; any stable hash serves here.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (char ch in name ?? string.Empty)
            {
                crc ^= ch;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public void Play(string stateName) => Play(StringToHash(stateName), -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, float.NegativeInfinity);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);

        /// <summary>
        /// layer is ignored, as is layerIndex in GetCurrentAnimatorStateInfo, so there is a single
        /// layer. The new state also shows at once, while Unity's Animator applies Play at its next
        /// update.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            Sample();
            if (stateNameHash != _stateHash || !float.IsNegativeInfinity(normalizedTime))
                _stateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength;
            _stateHash = stateNameHash;
        }

        // Advances the clock by deltaTime, as a manual update does.
        public void Update(float deltaTime)
        {
            Sample();
            _stateTime += deltaTime * speed;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Sample();
            return new AnimatorStateInfo { m_Hash = _stateHash, m_NormalizedTime = _stateTime / StateLength };
        }

        private void Sample()
        {
            double now = Time.timeAsDouble;
            if (_lastSample >= 0 && isActiveAndEnabled) _stateTime += (float)(now - _lastSample) * _speed;
            _lastSample = now;
        }
    }
}
