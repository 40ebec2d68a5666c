// Stand-in of Unity's AnimatorStateInfo: the current state of an Animator layer.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal int m_Hash;
        internal float m_NormalizedTime;
        internal float m_Length;
        internal float m_Speed;

        public bool IsName(string name) => Animator.StringToHash(name) == m_Hash;
        public int shortNameHash => m_Hash;
        public int fullPathHash => m_Hash;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public bool loop => false;
    }
}
