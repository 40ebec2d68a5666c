/*
 * Gives an Image a horizontally bleeding backdrop. It finds or creates a first child named
 * BleedBackdrop, gives it a full-stretch Image and a SafeAreaBleed limited to left and right, and
 * activates it. Every LateUpdate it copies sprite, color, type and related fields from the source
 * Image, follows the source's enabled state, and sets the source's CanvasRenderer alpha to zero so
 * only the backdrop shows. The bleed options are copied into the child only when it is created; a
 * reused child keeps whatever SafeAreaBleed settings it already has.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    // 頁籤這類素材的背板：在自己底下動態建一個 BleedBackdrop 子物件，
    // 複製同物件 Image 的外觀，並掛上只做左右外擴的 SafeAreaBleed。
    [RequireComponent(typeof(Image))]
    public class SafeAreaBleedBackdrop : MonoBehaviour
    {
        /// <summary>
        /// The same name is used to look up an existing child, so a backdrop left from a previous
        /// enable or saved in the prefab is reused rather than duplicated.
        /// </summary>
        private const string BackdropName = "BleedBackdrop";

        [Tooltip("是否往左外擴（頁籤這類只往外側延伸的用；預設左右都擴）")]
        public bool bleedLeft = true;
        [Tooltip("是否往右外擴")]
        public bool bleedRight = true;
        [Tooltip("左右額外外擴量（畫布單位），把素材左右邊框／透明邊推出畫面")]
        public float extraPaddingX;
        [Tooltip("外擴後維持原始長寬比（插畫類底圖用，另一軸以中心等比放大）")]
        public bool keepAspect;
        [Tooltip("背板以 Sliced 繪製：靠 sprite border 只拉伸中段素色區，斜切接縫／網點留在 border 不變形。sprite 沒設 border 時等同 Simple；背板＝原 rect 時（手機）畫面與 Simple 相同")]
        public bool slicedBackdrop;

        private Image _source;
        private Image _backdrop;

        private void OnEnable()
        {
            EnsureBackdrop();
            Sync();
        }

        // 原素材的 sprite/tint/type 會隨遊戲邏輯變動，背板每幀跟著同步。
        private void LateUpdate()
        {
            Sync();
        }

        private void EnsureBackdrop()
        {
            if (_source == null)
                _source = GetComponent<Image>();
            // A non-null _backdrop means setup already ran on an earlier enable.
            if (_source == null || _backdrop != null)
                return;

            Transform existing = transform.Find(BackdropName);
            if (existing != null)
                _backdrop = existing.GetComponent<Image>();
            if (_backdrop != null)
                return;

            GameObject go = new GameObject(BackdropName, typeof(RectTransform));
            // The object is created inactive, so SafeAreaBleed's OnEnable does not run until it is
            // parented, stretched and configured; activation at the end captures the full-stretch
            // layout as its origin.
            go.SetActive(false);
            go.layer = gameObject.layer;

            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(transform, false);
            rt.SetAsFirstSibling();
            // Full stretch with zero offsets makes the backdrop start exactly on the source rect,
            // which SafeAreaBleed then widens.
            rt.anchorMin        = Vector2.zero;
            rt.anchorMax        = Vector2.one;
            rt.pivot            = new Vector2(0.5f, 0.5f);
            rt.offsetMin        = Vector2.zero;
            rt.offsetMax        = Vector2.zero;

            _backdrop = go.AddComponent<Image>();
            // The backdrop takes no raycasts, so it never intercepts input meant for the source.
            _backdrop.raycastTarget = false;
            // 繼承 source 的 maskable，讓背板與 source 一樣受遮罩裁切。
            _backdrop.maskable = _source.maskable;

            SafeAreaBleed bleed   = go.AddComponent<SafeAreaBleed>();
            bleed.bleedTop        = false;
            bleed.bleedBottom     = false;
            bleed.bleedLeft       = bleedLeft;
            bleed.bleedRight      = bleedRight;
            // Vertical padding stays zero because top and bottom bleed are turned off above.
            bleed.extraPadding    = new Vector2(extraPaddingX, 0f);
            bleed.keepAspect      = keepAspect;
            go.SetActive(true);
        }

        private void Sync()
        {
            // If setup failed (no Image found), this does nothing each frame.
            if (_source == null || _backdrop == null)
                return;

            _backdrop.sprite                  = _source.sprite;
            _backdrop.color                   = _source.color;
            // slicedBackdrop 時改用 Sliced：背板放大後只拉伸 border 內的素色區。
            _backdrop.type                    = slicedBackdrop ? Image.Type.Sliced : _source.type;
            _backdrop.preserveAspect          = _source.preserveAspect;
            _backdrop.fillCenter              = _source.fillCenter;
            _backdrop.pixelsPerUnitMultiplier = _source.pixelsPerUnitMultiplier;
            // 跟隨 source 的 enabled 狀態。
            Behaviour sourceBehaviour = _source;
            Behaviour backdropBehaviour = _backdrop;
            // The value is written only on a mismatch, which avoids redundant enable toggles every
            // frame.
            if (backdropBehaviour.enabled != sourceBehaviour.enabled)
                backdropBehaviour.enabled = sourceBehaviour.enabled;
            // source 本身改為不可見，畫面只由背板顯示。
            if (_source.canvasRenderer.GetAlpha() > 0f)
                _source.canvasRenderer.SetAlpha(0f);
        }
    }
}
