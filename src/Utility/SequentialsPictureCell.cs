/*
 * A scroll cell that downloads a picture from pic_path with Davinci, showing a loading or error
 * status sprite until the image arrives. It keeps the item's link data for taps, and only a stored
 * URL opens anything. Its scroll position drives the "scroll" animation the same way the menu cell
 * does, frozen on one frame.
 */
using UnityEngine;
using UnityEngine.UI;
using FancyScrollView;
using Utility.Extensions;
using Utility.UI;

namespace Utility
{
    public class SequentialsPictureCell : FancyCell<PicInfo, Context>
    {
        private static class AnimatorHash
        {
            public static readonly int Scroll = Animator.StringToHash("scroll");
        }

        [SerializeField] private Animator animator = null;
        [SerializeField] private Image img_ad = null;
        [SerializeField] private Image img_status = null;
        [SerializeField] private Sprite sprite_downloadError = null;
        [SerializeField] private Sprite sprite_downloadLoading = null;

        private int linkType = 0;
        private string linkUrl = "";
        private string linkName = "";

        private float currentPosition = 0;
        private bool isProcessing = false;
        private bool isInitialize = false;

        private void OnEnable() => UpdatePosition(currentPosition);

        public override void Initialize()
        {
            // The tap handler is attached to the cell's ClickEvent, adding the component if it is
            // missing.
            gameObject.GetOrAddComponent<ClickEvent>().OnClickCall = ClickAdImg;
        }

        public void Reset()
        {
            // Hides the picture and shows the loading status, then destroys the current sprite and
            // its texture so the reused cell starts blank.
            img_ad.enabled = false;
            img_status.enabled = true;

            if (img_ad.sprite != null)
            {
                Destroy(img_ad.sprite.texture);
                Destroy(img_ad.sprite);
            }

            img_status.sprite = sprite_downloadLoading;

            linkType = 0;
            linkUrl = "";
            linkName = "";
        }

        public override void UpdateContent(PicInfo itemData)
        {
            if (isInitialize == false)
            {
                Initialize();
            }

            // An empty pic_path leaves the cell as it was, including its old image and links.
            if (itemData.pic_path != "")
            {
                Reset();

                // Loading resets the cell again at start, shows the error sprite on failure, and
                // swaps the status for the image once loaded, with no fade and with caching on.
                Davinci.get().load(itemData.pic_path).into(img_ad)
                    .withStartAction(() => { Reset(); })
                    .withErrorAction(error => { img_status.sprite = sprite_downloadError; img_ad.sprite = null; })
                    .withLoadedAction(() => { img_status.enabled = false; img_ad.enabled = true; })
                    .withEndAction(() => { isProcessing = false; })
                    .setFadeTime(0f).setCached(true).start();

                // Type 1 keeps a URL and type 2 keeps a name. Any other type leaves both links
                // empty after Reset.
                if (itemData.link_type == 1)
                {
                    linkUrl = itemData.url;
                }
                else if (itemData.link_type == 2)
                {
                    linkName = itemData.link_name;
                }
            }
        }

        public override void UpdatePosition(float position)
        {
            currentPosition = position;

            if (animator.isActiveAndEnabled)
                animator.Play(AnimatorHash.Scroll, -1, position);

            animator.speed = 0;
        }

        void ClickAdImg()
        {
            // Tapping does nothing unless a URL was stored for link type 1.
            if (linkUrl != "")
            {
                Application.OpenURL(linkUrl);
            }
        }
    }
}
