/*
 * Takes a blurred, downscaled snapshot of what a camera renders: the camera draws into a temporary
 * screen-sized texture, the material blurs it into smaller ping-pong textures over several passes,
 * and the last pass is copied into one persistent texture. That texture is reused while its size
 * stays the same, so each Capture overwrites the one returned before, and the caller ends its life
 * with Release.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class UIBlurSnapshot
    {
        private static readonly int OffsetId = Shader.PropertyToID("_Offset");

        private readonly Material _material;
        private readonly int _downSample;
        private readonly int _iterations;
        private RenderTexture _result;

        public RenderTexture Result => _result;

        public UIBlurSnapshot(Material material, int downSample = 4, int iterations = 4)
        {
            _material = material;
            _downSample = Mathf.Max(1, downSample);
            _iterations = Mathf.Max(1, iterations);
        }

        public RenderTexture Capture(Camera camera)
        {
            if (camera == null || _material == null)
            {
                return null;
            }

            var width = Mathf.Max(1, Screen.width);
            var height = Mathf.Max(1, Screen.height);

            Canvas.ForceUpdateCanvases();
            var source = RenderTexture.GetTemporary(width, height, 24);
            var previousTarget = camera.targetTexture;
            camera.targetTexture = source;
            camera.Render();
            // The camera's own target is put back so its normal rendering is not left redirected.
            camera.targetTexture = previousTarget;

            // Each side is divided by _downSample and kept at least 1, e.g. 1920x1080 with 4 gives
            // 480x270.
            var downBuffer = Mathf.Max(1, width / _downSample);
            var downHeight = Mathf.Max(1, height / _downSample);
            var current = RenderTexture.GetTemporary(downBuffer, downHeight, 0);
            var next = RenderTexture.GetTemporary(downBuffer, downHeight, 0);
            current.filterMode = FilterMode.Bilinear;
            next.filterMode = FilterMode.Bilinear;

            _material.SetFloat(OffsetId, 0.5f);
            Graphics.Blit(source, current, _material);
            RenderTexture.ReleaseTemporary(source);

            // Blur offsets grow by one per pass: with 4 iterations they are 0.5, 1.5, 2.5 and 3.5;
            // after each swap, current holds the latest pass.
            for (var i = 1; i < _iterations; i++)
            {
                _material.SetFloat(OffsetId, i + 0.5f);
                Graphics.Blit(current, next, _material);
                var temp = next;
                next = current;
                current = temp;
            }

            EnsureResult(downBuffer, downHeight);
            Graphics.Blit(current, _result);
            RenderTexture.ReleaseTemporary(current);
            RenderTexture.ReleaseTemporary(next);

            return _result;
        }

        public void Release()
        {
            if (_result == null)
            {
                return;
            }

            _result.Release();
            Object.Destroy(_result);
            _result = null;
        }

        private void EnsureResult(int width, int height)
        {
            if (_result != null && _result.width == width && _result.height == height)
            {
                return;
            }

            // Frees the old texture before making one of the new size.
            Release();
            _result = new RenderTexture(width, height, 0)
            {
                name = "UIBlurSnapshot",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            _result.Create();
        }
    }
}
