// Stand-in of Addressables' SceneInstance (ResourceManagement): the scene a LoadSceneAsync made.
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        private Scene m_Scene;

        internal SceneInstance(Scene scene)
        {
            m_Scene = scene;
        }

        public Scene Scene { get => m_Scene; internal set => m_Scene = value; }

        // Scenes are active as soon as they are made.

        public override int GetHashCode() => Scene.GetHashCode();
        public override bool Equals(object obj) => obj is SceneInstance s && s.Scene.Equals(Scene);
    }
}
