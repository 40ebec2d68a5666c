// Stand-in of Unity's WaitForFixedUpdate: the coroutine resumes on the next frame.
namespace UnityEngine
{
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
