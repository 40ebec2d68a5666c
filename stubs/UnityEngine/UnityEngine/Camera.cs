// Stand-in of Unity's Camera: holds its settings; Render draws nothing.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        // The first enabled, active camera tagged "MainCamera", as in Unity.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        /// <summary>
        /// The body is empty here, so nothing is drawn; in Unity, Render draws the camera's view
        /// into its target.
        /// </summary>
        public void Render() { }
    }
}
