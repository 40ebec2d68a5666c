// Stand-in of Unity's UnityAction<T0, T1, T2, T3> delegate.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);
}
