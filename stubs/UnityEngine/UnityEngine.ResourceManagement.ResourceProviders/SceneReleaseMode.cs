// Stand-in of Addressables' SceneReleaseMode (ResourceManagement): when a loaded scene's handle is released.
namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public enum SceneReleaseMode
    {
        ReleaseSceneWhenSceneUnloaded = 0,
        OnlyReleaseSceneOnHandleRelease = 1
    }
}
