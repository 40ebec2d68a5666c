/*
 * Clips a UI Graphic to the rectangle of another RectTransform. It gives the Graphic its own copy
 * of its material and writes that rectangle into the shader's _MaskRect property. The Graphic
 * calls GetModifiedMaterial when its material is rebuilt, and LateUpdate keeps the rectangle
 * current every frame, rewriting it only when it changes. Materials without _MaskRect are returned
 * untouched.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    [RequireComponent(typeof(Graphic))]
    public class AcademyPortraitSoftMask : MonoBehaviour, IMaterialModifier
    {
        public RectTransform maskRect;

        private Graphic _graphic;
        private Material _instance;
        private Material _source;
        private readonly Vector3[] _corners = new Vector3[4];
        private bool _maskRectCacheValid;
        private Vector4 _lastMaskRect;
        private static readonly int MASK_RECT_ID = Shader.PropertyToID("_MaskRect");

        private void Awake()
        {
            _graphic = GetComponent<Graphic>();
        }

        private void OnEnable()
        {
            // Marking the material dirty makes the Graphic call GetModifiedMaterial again, which
            // applies the copy on enable and returns the plain base material on disable.
            if (_graphic != null) _graphic.SetMaterialDirty();
        }

        private void OnDisable()
        {
            if (_graphic != null) _graphic.SetMaterialDirty();
        }

        public Material GetModifiedMaterial(Material baseMaterial)
        {
            if (!isActiveAndEnabled || baseMaterial == null || !baseMaterial.HasProperty(MASK_RECT_ID))
                return baseMaterial;

            // A new copy is made whenever the base material changes, and the cached rectangle is
            // invalidated so the new copy always receives it.
            if (_instance == null || _source != baseMaterial)
            {
                DestroyInstance();
                _source = baseMaterial;
                _instance = new Material(baseMaterial) { hideFlags = HideFlags.HideAndDontSave };
                _maskRectCacheValid = false;
            }

            UpdateMaskRect();
            return _instance;
        }

        private void LateUpdate()
        {
            UpdateMaskRect();
        }

        private void OnDestroy()
        {
            DestroyInstance();
        }

        private void UpdateMaskRect()
        {
            if (_instance == null || maskRect == null || _graphic == null || _graphic.canvas == null) return;

            Transform root = _graphic.canvas.rootCanvas.transform;
            maskRect.GetWorldCorners(_corners);
            // Corners 0 and 2 are bottom-left and top-right; in root canvas space they give (xMin,
            // yMin, xMax, yMax).
            Vector3 min = root.InverseTransformPoint(_corners[0]);
            Vector3 max = root.InverseTransformPoint(_corners[2]);
            Vector4 rect = new Vector4(min.x, min.y, max.x, max.y);
            if (_maskRectCacheValid && rect == _lastMaskRect) return;
            _instance.SetVector(MASK_RECT_ID, rect);
            _lastMaskRect = rect;
            _maskRectCacheValid = true;
        }

        private void DestroyInstance()
        {
            if (_instance == null) return;

            // Destroy cannot be used outside play mode, so copies made at edit time go through
            // DestroyImmediate.
            if (Application.isPlaying)
                Destroy(_instance);
            else
                DestroyImmediate(_instance);
            _instance = null;
            _source = null;
            _maskRectCacheValid = false;
        }
    }
}
