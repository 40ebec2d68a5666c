// Stand-in of Unity's CanvasGroup (UI module): alpha and input flags for a subtree, as plain values.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;

        public float alpha { get => _alpha; set => _alpha = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
