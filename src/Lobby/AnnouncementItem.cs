/*
 * Shows one announcement as a reusable scroll-list cell. ConfigureCell fills the title, content,
 * unread badge and link button, starts loading the banner, and sets the collapsed or expanded
 * height. Banners are downloaded through Davinci, center-cropped to the image frame's aspect
 * ratio, and kept in a static cache that all cells share, keyed by URL plus frame size. Each cell
 * keeps the URL it currently wants and reads a shared cache generation, so downloads that finish
 * after the cell was reused or the cache was cleared are thrown away. Clicks go back to the owner
 * through the callbacks set in RegisterEvent.
 */
using PolyAndCode.UI;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{
    public class AnnouncementItem : MonoBehaviour, ICell
    {
        /// <summary>
        /// Relative aspect difference below which a banner is used uncropped; 0.01 means within 1%
        /// of the frame's width-to-height ratio.
        /// </summary>
        private const float BannerAspectTolerance = 0.01f;
        /// <summary>
        /// Fixed cell height when collapsed; the expanded height is computed from the body text
        /// instead.
        /// </summary>
        private const float CollapsedHeight = 390f;
        /// <summary>
        /// Expanded height is BodyTextTop + the content's preferred height + BodyBottom, so these
        /// two give the space above and below the body text.
        /// </summary>
        private const float BodyTextTop = 392f;
        private const float BodyBottom = 48f;
        /// <summary>
        /// Prefix that ToImageUrl adds to relative image paths; no separator is inserted, so paths
        /// are expected to start with a slash.
        /// </summary>
        private const string DownloadDomain = "https://storage.googleapis.com";
        /// <summary>
        /// Static, so cropped banners are shared by every cell; sprites held here are skipped by
        /// DestroyDownloadedBanner and freed only by ClearBannerCache.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> SpriteCache = new System.Collections.Generic.Dictionary<string, Sprite>();
        /// <summary>
        /// ClearBannerCache increments this; each download compares the value it captured at start
        /// and drops its result when the value has changed.
        /// </summary>
        private static int _cacheGeneration;

        [SerializeField]
        private Text _txtTitle;
        [SerializeField]
        private Image _imgTitle;
        [SerializeField]
        private Text _txtContent;
        [SerializeField]
        private RectTransform _body;
        [SerializeField]
        private RectTransform _imgArrow;
        [SerializeField]
        private LayoutElement _layoutElement;
        [SerializeField]
        private RectTransform _fullScreenScaler;
        [SerializeField]
        private RectTransform _imgNotice;
        [SerializeField]
        private RectTransform _btnUrl;

        private AnnouncementInfo _data;
        private Action<AnnouncementInfo> _toggleCallback;
        private Action<AnnouncementInfo> _markReadCallback;
        /// <summary>
        /// URL this cell currently wants to show; late download callbacks whose URL differs from it
        /// do not keep their result.
        /// </summary>
        private string _pendingImageUrl;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            _fullScreenScaler.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClick;
            _btnUrl.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickUrl;
        }

        /// <summary>
        /// Rebinds a pooled cell to another announcement. The image is cleared before loading, so a
        /// reused cell never shows the previous banner while the new one downloads, and an empty
        /// URL simply leaves the image hidden.
        /// </summary>
        public void ConfigureCell(AnnouncementInfo contactInfo, int cellIndex, bool expanded)
        {
            _data = contactInfo;
            MailMessage message = contactInfo.GetDisplayMessage();
            string imageUrl = ToImageUrl(message.ImageUrl);
            _pendingImageUrl = imageUrl;
            _imgTitle.sprite = null;
            _imgTitle.enabled = false;
            // 沒有圖就不要跑下載程序：元件池跨公告複用，見 ResetCell / SetImage。
            if (!string.IsNullOrEmpty(imageUrl))
            {
                SetImage(imageUrl, _imgTitle);
            }
            _txtTitle.text = message.Title;
            _txtContent.text = message.Content;
            // The badge shows for unread items only, and the link button only when Jump is an http
            // or https URL.
            _imgNotice.gameObject.SetActive(!contactInfo.isRead);
            _btnUrl.gameObject.SetActive(IsUrl(contactInfo.Jump));
            // Height is applied last because the expanded height depends on the content text
            // assigned just above.
            ApplyExpanded(expanded);
        }

        /// <summary>
        /// Stores the owner's handlers; either may be null, because the click handlers invoke them
        /// with null-conditional calls.
        /// </summary>
        public void RegisterEvent(Action<AnnouncementInfo> toggle, Action<AnnouncementInfo> markRead)
        {
            _toggleCallback = toggle;
            _markReadCallback = markRead;
        }

        /// <summary>
        /// View 被池回收時觸發：清掉上一個公告的圖與待載入的 URL，
        /// 讓遲到的下載結果因 pending 不符而被丟棄。
        /// </summary>
        public void ResetCell()
        {
            _pendingImageUrl = null;
            // A missing Image reference only skips the visual reset; the pending URL is already
            // cleared.
            if (_imgTitle == null)
            {
                return;
            }
            _imgTitle.sprite = null;
            _imgTitle.enabled = false;
        }

        public static bool IsUrl(string jump)
        {
            return !string.IsNullOrEmpty(jump) && (jump.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                                   || jump.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Example: "/notice/a.png" becomes DownloadDomain + "/notice/a.png". A path starting with
        /// "http" in any case is returned unchanged, and null or empty gives an empty string.
        /// </summary>
        public static string ToImageUrl(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }
            return DownloadDomain + path;
        }

        /// <summary>
        /// Shows a cached banner at once, otherwise downloads it into img. The URL and the cache
        /// generation are captured here so each callback can tell whether its result still belongs
        /// to this cell.
        /// </summary>
        private void SetImage(string url, Image img)
        {
            string requestUrl = url;
            int generation = _cacheGeneration;
            Sprite cachedSprite;

            // Outer cache 以「原 URL + 固定 frame 尺寸」當 key。
            if (TryGetCachedBanner(url, img, out cachedSprite))
            {
                img.sprite = cachedSprite;
                img.enabled = true;
                return;
            }

            // Davinci assigns the downloaded sprite to img itself; the loaded callback then swaps
            // in the cropped or cached version.
            Davinci.get()
                .load(url)
                .into(img)
                .withStartAction(() => { })
                .withErrorAction((UnityAction<string>)(error =>
                {
                    // 沒下到檔一律關掉 Image 組件。
                    if (this == null || img == null || requestUrl != _pendingImageUrl || generation != _cacheGeneration)
                    {
                        return;
                    }
                    // Reached only when the failed request is still the current one, so a stale
                    // failure never hides a newer banner.
                    img.sprite = null;
                    img.enabled = false;
                }))
                .withLoadedAction((UnityAction)(() =>
                {
                    // 已被回收或已顯示下一篇時，只清掉這個遲到結果並釋放原始貼圖，不能改寫目前畫面。
                    if (this == null || img == null)
                    {
                        return;
                    }

                    // At this point img.sprite is the raw download that Davinci just assigned.
                    Sprite downloadedSprite = img.sprite;
                    if (requestUrl != _pendingImageUrl || generation != _cacheGeneration)
                    {
                        img.sprite = null;
                        img.enabled = false;
                        // Frees the raw sprite and its texture, unless the cache already holds
                        // that sprite.
                        DestroyDownloadedBanner(downloadedSprite, true);

                        // Davinci wrote into the shared Image, so the stale result may have
                        // replaced the current banner; if the wanted URL is already cached, that
                        // banner is put back.
                        Sprite pendingSprite;
                        if (!string.IsNullOrEmpty(_pendingImageUrl)
                            && TryGetCachedBanner(_pendingImageUrl, img, out pendingSprite))
                        {
                            img.sprite = pendingSprite;
                            img.enabled = true;
                        }
                        return;
                    }

                    // Current request: crop to the frame, or reuse a cached crop, and show it.
                    img.sprite = GetCoverBanner(requestUrl, downloadedSprite, img);
                    img.enabled = true;
                }))
                .withEndAction(() => { })
                .setFadeTime(0f)
                .setCached(true)
                .start();
        }

        /// <summary>
        /// The key uses img's current rect size, so the same URL in a frame of another size is a
        /// miss. A destroyed sprite compares equal to null and also counts as a miss.
        /// </summary>
        public static bool TryGetCachedBanner(string url, Image img, out Sprite sprite)
        {
            return SpriteCache.TryGetValue(GetBannerCacheKey(url, img), out sprite) && sprite != null;
        }

        /// <summary>
        /// Returns the cached crop when one exists and discards the fresh download. Otherwise it
        /// crops the download, caches it under the URL-and-size key and returns it. A null source
        /// or img returns source without caching.
        /// </summary>
        public static Sprite GetCoverBanner(string url, Sprite source, Image img)
        {
            if (source == null || img == null)
            {
                return source;
            }

            string cacheKey = GetBannerCacheKey(url, img);
            Sprite cachedSprite;
            if (SpriteCache.TryGetValue(cacheKey, out cachedSprite) && cachedSprite != null)
            {
                DestroyDownloadedBanner(source, true);
                return cachedSprite;
            }

            // CropToAspect returns source itself when no crop is needed. A new sprite shares
            // source's texture, so only the old sprite is destroyed and the texture is kept.
            Sprite coveredSprite = CropToAspect(source, img.rectTransform.rect.size);
            if (coveredSprite != source)
            {
                DestroyDownloadedBanner(source, false);
            }
            SpriteCache[cacheKey] = coveredSprite;
            return coveredSprite;
        }

        /// <summary>
        /// Frees a downloaded sprite, optionally with its texture, but skips any sprite the cache
        /// holds; ContainsValue scans every cached entry.
        /// </summary>
        private static void DestroyDownloadedBanner(Sprite sprite, bool destroyTexture)
        {
            if (sprite == null || SpriteCache.ContainsValue(sprite))
            {
                return;
            }

            Texture2D texture = sprite.texture;
            UnityEngine.Object.Destroy(sprite);
            if (destroyTexture && texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }

        /// <summary>
        /// Increments the generation even when the cache is empty, so in-flight downloads are
        /// discarded; then destroys every cached sprite and its texture.
        /// </summary>
        public static void ClearBannerCache()
        {
            _cacheGeneration++;

            if (SpriteCache.Count == 0)
            {
                return;
            }

            // Textures go into a set so each one is destroyed once, even if several cached sprites
            // point at it, and only after the sprites are destroyed.
            var textures = new System.Collections.Generic.HashSet<Texture2D>();
            foreach (Sprite sprite in SpriteCache.Values)
            {
                if (sprite == null)
                {
                    continue;
                }
                Texture2D texture = sprite.texture;
                if (texture != null)
                {
                    textures.Add(texture);
                }
                UnityEngine.Object.Destroy(sprite);
            }
            foreach (var texture in textures)
            {
                UnityEngine.Object.Destroy(texture);
            }
            SpriteCache.Clear();
        }

        /// <summary>
        /// Example: url U in a 1000.4 x 389.6 frame gives the key "U|1000x390".
        /// </summary>
        private static string GetBannerCacheKey(string url, Image img)
        {
            Vector2 frameSize = img.rectTransform.rect.size;
            return string.Format("{0}|{1}x{2}", url, Mathf.RoundToInt(frameSize.x), Mathf.RoundToInt(frameSize.y));
        }

        /// <summary>
        /// Center-crops source to the frame's aspect ratio. Example: a 1000x390 frame (aspect about
        /// 2.564) and a 1200x400 source (aspect 3.0) differ by about 17%, so the width becomes
        /// round(400 * 2.564) = 1026 and x moves in by floor((1200 - 1026) / 2) = 87. A zero-sized
        /// frame or source, or a ratio within tolerance, returns source unchanged.
        /// </summary>
        private static Sprite CropToAspect(Sprite source, Vector2 frameSize)
        {
            if (frameSize.x <= 0f || frameSize.y <= 0f)
            {
                return source;
            }

            Rect sourceRect = source.rect;
            if (sourceRect.width <= 0f || sourceRect.height <= 0f)
            {
                return source;
            }

            float targetAspect = frameSize.x / frameSize.y;
            float sourceAspect = sourceRect.width / sourceRect.height;
            if (Mathf.Abs(sourceAspect - targetAspect) / targetAspect < BannerAspectTolerance)
            {
                return source;
            }

            Rect cropRect = sourceRect;
            if (sourceAspect > targetAspect)
            {
                cropRect.width = Mathf.Round(sourceRect.height * targetAspect);
                cropRect.x = sourceRect.x + Mathf.Floor((sourceRect.width - cropRect.width) * 0.5f);
            }
            else
            {
                // Source is taller than the frame: keep the full width and trim top and bottom
                // equally.
                cropRect.height = Mathf.Round(sourceRect.width / targetAspect);
                cropRect.y = sourceRect.y + Mathf.Floor((sourceRect.height - cropRect.height) * 0.5f);
            }

            // The new sprite uses the same texture, a centered pivot and the source's pixels per
            // unit.
            return Sprite.Create(source.texture, cropRect, new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
        }

        /// <summary>
        /// Shows or hides the body and turns the arrow 180 degrees when expanded. It writes the
        /// same height to both the LayoutElement and the cell's RectTransform. Example: a content
        /// preferred height of 200 gives 392 + 200 + 48 = 640.
        /// </summary>
        private void ApplyExpanded(bool expanded)
        {
            _body.gameObject.SetActive(expanded);
            _imgArrow.localEulerAngles = new Vector3(0f, 0f, expanded ? 180f : 0f);

            float height = CollapsedHeight;
            if (expanded)
            {
                height = BodyTextTop + _txtContent.preferredHeight + BodyBottom;
                // 把內文高度寫進 sizeDelta，讓內文區塊符合文字所需高度。
                _txtContent.rectTransform.sizeDelta = new Vector2(_txtContent.rectTransform.sizeDelta.x,
                                                                  _txtContent.preferredHeight);
            }
            _layoutElement.preferredHeight = height;
            var rt = (RectTransform)transform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
        }

        /// <summary>
        /// Hides the unread badge right away, then hands the item to the toggle callback.
        /// </summary>
        private void OnClick()
        {
            _imgNotice.gameObject.SetActive(false);
            _toggleCallback?.Invoke(_data);
        }

        /// <summary>
        /// A link click marks the item read and opens Jump with Application.OpenURL; if Jump is not
        /// a URL, the click falls back to the normal toggle.
        /// </summary>
        private void OnClickUrl()
        {
            if (IsUrl(_data.Jump))
            {
                _imgNotice.gameObject.SetActive(false);
                _markReadCallback?.Invoke(_data);
                Application.OpenURL(_data.Jump);
                return;
            }
            OnClick();
        }
    }
}
