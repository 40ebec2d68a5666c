// Stand-in of Unity's YieldInstruction: base of the values a coroutine yields.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
