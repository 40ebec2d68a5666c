// Stand-in of Unity's Scene: a handle to a loaded scene and its root objects.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal SceneManager.SceneData Data => SceneManager.GetData(m_Handle);

        public int handle => m_Handle;
        public string name { get => Data?.Name; set { if (Data != null) Data.Name = value; } }
        public bool isLoaded => Data?.IsLoaded ?? false;
        public bool IsValid() => Data != null;

        /// <summary>
        /// An invalid scene gives an empty array here, whereas Unity throws ArgumentException for
        /// an invalid or unloaded scene.
        /// </summary>
        public GameObject[] GetRootGameObjects() => Data?.Roots.ToArray() ?? Array.Empty<GameObject>();

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (Data != null) rootGameObjects.AddRange(Data.Roots);
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }
}
