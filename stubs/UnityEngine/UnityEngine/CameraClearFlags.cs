// Stand-in of Unity's CameraClearFlags enum.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4,
    }
}
