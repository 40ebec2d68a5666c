// Stand-in of Unity's RaycastResult (EventSystems): one hit of a UI raycast.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        private GameObject m_GameObject;

        public GameObject gameObject { get => m_GameObject; set => m_GameObject = value; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingOrder;
        public Vector3 worldPosition;
        public Vector2 screenPosition;

        public bool isValid => module != null && gameObject != null;

        public void Clear()
        {
            this = default;
        }

        /// <summary>
        /// Unity also prints the module, distance and more, while this gives only the name.
        /// </summary>
        public override string ToString() => gameObject == null ? "" : "Name: " + gameObject.name;
    }
}
