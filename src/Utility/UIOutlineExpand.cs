/*
 * Grows a single-quad UI Image mesh outward so an outline drawn by the material beyond the sprite
 * edge has room to render. ModifyMesh measures the quad's position and uv bounds, asks GetPadding
 * for the outward distance in local units, and pushes each corner away from the center while
 * widening its uv by the same fraction so the texture scale is unchanged. GetModifiedMaterial
 * clones materials that expose _UVRect into a hidden per-component instance and writes the
 * sprite's outer uv into it. When a fade source is set, CopyScrollFade mirrors its three
 * scroll-fade floats into that instance on each material rebuild and in every LateUpdate.
 */
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 把 Image 的單一 quad 網格向外擴張，讓描邊不會被網格邊界切掉。
    /// 放在要加描邊的 Image 上；Image Type 需為 Simple，sprite 的 Mesh Type 需為 Full Rect。
    /// 若材質帶有 _UVRect，會改用材質實例並寫入 sprite 的 outer uv。
    /// 指定 _fadeSource 時，每幀把其捲動淡出參數抄到描邊材質。
    /// </summary>
    [AddComponentMenu("UI/Effects/UI Outline Expand")]
    [RequireComponent(typeof(Image))]
    public class UIOutlineExpand : BaseMeshEffect, IMaterialModifier
    {
        /// <summary>
        /// Added only to the automatically computed padding; the manual _padding value is used as
        /// is.
        /// </summary>
        private const float PaddingSlack = 2f;

        [SerializeField, Tooltip("依材質的 _OutlineWidth 自動換算外擴距離。關掉才用下面的手動值。")]
        private bool _autoPadding = true;

        [SerializeField, Range(0f, 32f), Tooltip("手動外擴距離（本地單位）。僅在關閉自動換算時生效。")]
        private float _padding = 4f;

        [SerializeField, Tooltip("放在有捲動淡出的清單裡才填：該 ScrollView 的 UIScrollFade 材質。每幀把它的淡出三值抄到本元件的描邊材質（需用 TALDEVAN/UI/ScrollFadeOutline），ScrollFade 那套不用改。")]
        private Material _fadeSource;

        private static readonly int UVRectId = Shader.PropertyToID("_UVRect");
        private static readonly int OutlineWidthId = Shader.PropertyToID("_OutlineWidth");
        private static readonly int FadeTopYId = Shader.PropertyToID("_ScrollFadeTopY");
        private static readonly int FadeBottomYId = Shader.PropertyToID("_ScrollFadeBottomY");
        private static readonly int FadeRangeId = Shader.PropertyToID("_ScrollFadeRange");

        private Image _image;
        /// <summary>
        /// The base material the instance was cloned from, kept so a changed base material triggers
        /// a fresh clone.
        /// </summary>
        private Material _sourceMaterial;
        private Material _instanceMaterial;
        /// <summary>
        /// Reset in OnEnable, so the unsupported-mesh warning logs at most once per enable.
        /// </summary>
        private bool _warnedUnsupportedMesh;
        /// <summary>
        /// False forces the next CopyScrollFade to write all three floats even if the cached values
        /// match, for example right after a new instance is created.
        /// </summary>
        private bool _fadeCacheValid;
        private float _lastFadeTopY;
        private float _lastFadeBottomY;
        private float _lastFadeRange;

        private Image TargetImage
        {
            get
            {
                if (_image == null)
                {
                    _image = GetComponent<Image>();
                }

                return _image;
            }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive())
            {
                return;
            }

            // In auto mode this check is skipped, because GetPadding may still derive a positive
            // padding from the outline width.
            if (!_autoPadding && _padding <= 0f)
            {
                return;
            }

            // Sliced, tiled or tight sprite meshes have more than 4 vertices, and their corners
            // cannot be pushed outward this way, so the mesh is left unchanged.
            if (vh.currentVertCount != 4)
            {
                WarnUnsupportedMesh(vh.currentVertCount);
                return;
            }

            UIVertex vertex = new UIVertex();
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            float minU = float.MaxValue;
            float maxU = float.MinValue;
            float minV = float.MaxValue;
            float maxV = float.MinValue;

            for (int i = 0; i < 4; i++)
            {
                vh.PopulateUIVertex(ref vertex, i);

                Vector3 position = vertex.position;
                Vector4 uv = vertex.uv0;

                minX = Mathf.Min(minX, position.x);
                maxX = Mathf.Max(maxX, position.x);
                minY = Mathf.Min(minY, position.y);
                maxY = Mathf.Max(maxY, position.y);
                minU = Mathf.Min(minU, uv.x);
                maxU = Mathf.Max(maxU, uv.x);
                minV = Mathf.Min(minV, uv.y);
                maxV = Mathf.Max(maxV, uv.y);
            }

            float width = maxX - minX;
            float height = maxY - minY;

            // A zero-size quad is skipped because its width and height are used as divisors below.
            if (width <= Mathf.Epsilon || height <= Mathf.Epsilon)
            {
                return;
            }

            float uSpan = maxU - minU;
            float vSpan = maxV - minV;

            // A zero uv span is skipped because GetPadding divides by uSpan and vSpan.
            if (uSpan <= Mathf.Epsilon || vSpan <= Mathf.Epsilon)
            {
                return;
            }

            GetPadding(width, height, uSpan, vSpan, out float xPadding, out float yPadding);

            if (xPadding <= 0f && yPadding <= 0f)
            {
                return;
            }

            // uv 依網格外擴的相同比例一起外擴，貼圖比例維持不變。
            float xUvPadding = uSpan * (xPadding / width);
            // Example: width 100, uSpan 0.5 and xPadding 5.125 give xUvPadding 0.5 * 0.05125 =
            // 0.025625, so the uv grows by the same 5.125% of the quad.
            float yUvPadding = vSpan * (yPadding / height);

            // 以網格與 uv 的幾何中心判斷每個頂點往哪一側外擴。
            float centerX = (minX + maxX) * 0.5f;
            float centerY = (minY + maxY) * 0.5f;
            float uCenter = (minU + maxU) * 0.5f;
            float vCenter = (minV + maxV) * 0.5f;

            for (int i = 0; i < 4; i++)
            {
                vh.PopulateUIVertex(ref vertex, i);

                Vector3 position = vertex.position;
                // Each corner of a non-degenerate quad lies strictly on one side of the center, so
                // each moves outward and never inward.
                position.x += position.x < centerX ? -xPadding : xPadding;
                position.y += position.y < centerY ? -yPadding : yPadding;
                vertex.position = position;

                Vector4 uv = vertex.uv0;
                uv.x += uv.x < uCenter ? -xUvPadding : xUvPadding;
                uv.y += uv.y < vCenter ? -yUvPadding : yUvPadding;
                vertex.uv0 = uv;

                vh.SetUIVertex(vertex, i);
            }
        }

        public virtual Material GetModifiedMaterial(Material baseMaterial)
        {
            if (baseMaterial == null || !baseMaterial.HasProperty(UVRectId))
            {
                return baseMaterial;
            }

            // A new instance is made only when none exists or the Image's base material changed;
            // otherwise the existing one is reused and updated.
            if (_instanceMaterial == null || _sourceMaterial != baseMaterial)
            {
                DestroyInstanceMaterial();

                _sourceMaterial = baseMaterial;
                // HideAndDontSave keeps the clone out of the hierarchy and out of saved scenes,
                // which is why it must be destroyed by hand.
                _instanceMaterial = new Material(baseMaterial)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
            }

            _instanceMaterial.SetVector(UVRectId, GetSpriteUVRect());
            // The new or reused instance may hold stale fade values, so the cache is invalidated
            // before copying.
            _fadeCacheValid = false;
            CopyScrollFade();

            return _instanceMaterial;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _warnedUnsupportedMesh = false;
            // Marks the Image's vertices and material dirty so ModifyMesh and GetModifiedMaterial
            // run again with this effect active.
            SetDirty();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // The instance is dropped while disabled; GetModifiedMaterial builds a new one when
            // the Image next rebuilds its material.
            DestroyInstanceMaterial();
            SetDirty();
        }

        protected override void OnDestroy()
        {
            DestroyInstanceMaterial();
            base.OnDestroy();
        }

        private void LateUpdate()
        {
            CopyScrollFade();
        }

        /// <summary>
        /// 把 ScrollView 的淡出參數抄到材質。
        /// 值沒變就不寫（SetFloat 每次都會讓材質實例標成 dirty）。
        /// </summary>
        private void CopyScrollFade()
        {
            // Only materials exposing _ScrollFadeRange receive the values; the other two
            // properties are assumed to come with it.
            if (_fadeSource == null || _instanceMaterial == null || !_instanceMaterial.HasProperty(FadeRangeId))
            {
                return;
            }

            bool force = !_fadeCacheValid;

            SetFloatIfChanged(FadeTopYId, _fadeSource.GetFloat(FadeTopYId), ref _lastFadeTopY, force);
            SetFloatIfChanged(FadeBottomYId, _fadeSource.GetFloat(FadeBottomYId), ref _lastFadeBottomY, force);
            SetFloatIfChanged(FadeRangeId, _fadeSource.GetFloat(FadeRangeId), ref _lastFadeRange, force);
            _fadeCacheValid = true;
        }

        private void SetFloatIfChanged(int id, float value, ref float last, bool force)
        {
            if (!force && value == last)
            {
                return;
            }

            // Writes only on change or when forced, so an unchanged scroll position costs one
            // comparison per value each frame.
            _instanceMaterial.SetFloat(id, value);
            last = value;
        }

        private Vector4 GetSpriteUVRect()
        {
            Sprite sprite = TargetImage != null ? TargetImage.sprite : null;

            if (sprite == null)
            {
                // With no sprite the full texture rect 0..1 is used.
                return new Vector4(0f, 0f, 1f, 1f);
            }

            // 使用 sprite 的 outer uv 作為 _UVRect。
            return DataUtility.GetOuterUV(sprite);
        }

        private void GetPadding(float width, float height, float uSpan, float vSpan, out float xPadding, out float yPadding)
        {
            if (!_autoPadding)
            {
                xPadding = _padding;
                yPadding = _padding;
                return;
            }

            Texture texture = TargetImage != null ? TargetImage.mainTexture : null;
            float outlineWidth = GetOutlineWidth();

            // Auto mode falls back to the manual _padding, without slack, when there is no texture
            // or the material has no positive _OutlineWidth.
            if (texture == null || texture.width <= 0 || texture.height <= 0 || outlineWidth <= 0f)
            {
                xPadding = _padding;
                yPadding = _padding;
                return;
            }

            // 描邊寬度（貼圖像素）先換成 uv 比例，再用目前尺寸換回本地單位，外加固定餘量。
            xPadding = outlineWidth / texture.width / uSpan * width + PaddingSlack;
            // Example: outline 4 on a 256-pixel-high texture, vSpan 0.25 and height 50 give
            // 4/256/0.25*50 = 3.125, plus 2 slack = 5.125.
            yPadding = outlineWidth / texture.height / vSpan * height + PaddingSlack;
        }

        private float GetOutlineWidth()
        {
            // Reads the Image's own material, not the cloned instance, so _OutlineWidth changes
            // must be made on the base material.
            Material material = TargetImage != null ? TargetImage.material : null;

            if (material == null || !material.HasProperty(OutlineWidthId))
            {
                return 0f;
            }

            return material.GetFloat(OutlineWidthId);
        }

        private void WarnUnsupportedMesh(int vertexCount)
        {
            if (_warnedUnsupportedMesh)
            {
                return;
            }

            _warnedUnsupportedMesh = true;
            Debug.LogWarning(
                $"[UIOutlineExpand] {name} 的網格有 {vertexCount} 個頂點，不是單一 quad，外擴已跳過，描邊會被切。" +
                "請把 Image Type 設為 Simple，並把 sprite 的 Mesh Type 設為 Full Rect。",
                this);
        }

        private void SetDirty()
        {
            if (TargetImage == null)
            {
                return;
            }

            TargetImage.SetVerticesDirty();
            TargetImage.SetMaterialDirty();
        }

        private void DestroyInstanceMaterial()
        {
            if (_instanceMaterial == null)
            {
                return;
            }

            // Unity does not allow Destroy outside play mode, so edit-mode cleanup uses
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(_instanceMaterial);
            }
            else
            {
                DestroyImmediate(_instanceMaterial);
            }

            _instanceMaterial = null;
            // Clearing the source too makes the next GetModifiedMaterial call always build a fresh
            // clone.
            _sourceMaterial = null;
            _fadeCacheValid = false;
        }
    }
}
