// Stand-in of Unity's AnimatorStateInfo: the current state of an Animator layer.
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal int m_Hash;
        internal float m_NormalizedTime;

        public bool IsName(string name) => Animator.StringToHash(name) == m_Hash;
        public float normalizedTime => m_NormalizedTime;
    }
}
