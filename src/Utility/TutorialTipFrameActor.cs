/*
 * Drives a tutorial tip overlay: it fades a dimming background image, shows the tip frame by
 * reparenting it under a left or right holder and scaling that holder, and fills the title and
 * body from localized strings. SetTipFrameText splits a localized entry at its first colon into
 * title and body, hides the frame when the entry is empty, and rebuilds the layout so the frame
 * fits the new text at once. SetTipImgList shows one illustration child at a time. All references
 * are set as public fields, and _transform is the object moved between the holders and the top
 * layer.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Tutorial輔助提示框
    /// </summary>
    public class TutorialTipFrameActor : MonoBehaviour
    {
        /// <summary>
        /// ASCII and full-width colons both mark the end of a title.
        /// </summary>
        private static readonly char[] TitleSeparators = new[] { ':', '：' };

        #region Action Method
        public void InitializeUI()
        {
        }

        /// <summary>
        /// 歸零
        /// </summary>
        public void Reset()
        {
            if (_imgTipbg == null)
            {
                return;
            }
            // Killing the fade first keeps a running DOFade from raising the alpha again after it
            // is set to fully transparent.
            _imgTipbg.DOKill();
            _imgTipbg.color = new Color32(0, 0, 0, 0);
        }

        /// <summary>
        /// 重置List
        /// </summary>
        public void ResetTipImgList()
        {
            for(int i=0; i< _tipImgList.childCount; i++)
            {
                _tipImgList.GetChild(i).gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// 設置Index Active
        /// </summary>
        /// <param name="index"></param>
        public void SetTipImgList(int index)
        {
            ResetTipImgList();
            // GetChild needs an index below _tipImgList.childCount; all other children stay
            // hidden.
            _tipImgList.GetChild(index).gameObject.SetActive(true);
            RebuildTipLayout();
        }

        private void RebuildTipLayout()
        {
            // The forced rebuild recalculates sizes this frame so the frame matches new text or a
            // new image; it is skipped while the frame is inactive.
            if (_imgTipFrame != null && _imgTipFrame.gameObject.activeInHierarchy)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_imgTipFrame);
            }
        }

        /// <summary>
        /// 背景淡入
        /// </summary>
        /// <param name="calback"></param>
        public void ShowBgFadeIn(Action calback = null)
        {
            if (_imgTipbg == null)
            {
                return;
            }
            // Alpha restarts at zero each time, then rises to 0.5 over 0.33 s.
            _imgTipbg.color = new Color32(0, 0, 0, 0);
            _imgTipbg.DOFade(0.5f, 0.33f).onComplete = () =>
            {
                calback?.Invoke();
            };
        }

        /// <summary>
        /// 背景淡出
        /// </summary>
        /// <param name="calback"></param>
        public void ShowBgFadeOut(Action calback = null)
        {
            if (_imgTipbg == null)
            {
                return;
            }
            // Fades from whatever alpha the background has now.
            _imgTipbg.DOFade(0.0f, 0.33f).onComplete = () =>
            {
                calback?.Invoke();
            };
        }

        /// <summary>
        /// Tips框左移進場
        /// </summary>
        /// <param name="calback"></param>
        public void ShowTipFrameLeftMoveIn(Action calback = null)
        {
            // The holder starts at scale 0 and grows to 1 in 0.3 s; the out variants go from 1 to
            // 0.
            OnDoScale(new Vector3(0, 0, 0), _parentLeft, 1f, 0.3f, calback);
        }
        /// <summary>
        /// Tips框左移出場
        /// </summary>
        /// <param name="calback"></param>
        public void ShowTipFrameLeftMoveOut(Action calback = null)
        {
            OnDoScale(new Vector3(1, 1, 1), _parentLeft, 0f, 0.3f, calback);
        }
        /// <summary>
        /// Tips框右移進場
        /// </summary>
        /// <param name="calback"></param>
        public void ShowTipFrameRightMoveIn(Action calback = null)
        {
            OnDoScale(new Vector3(0, 0, 0), _parentReight, 1f, 0.3f, calback);
        }
        /// <summary>
        /// Tips框右移出場
        /// </summary>
        /// <param name="calback"></param>
        public void ShowTipFrameRightMoveOut(Action calback = null)
        {
            OnDoScale(new Vector3(1, 1, 1), _parentReight, 0f, 0.3f, calback);
        }
        /// <summary>
        /// Tips框左移出場離開螢幕
        /// </summary>
        /// <param name="calback"></param>
        public void ShowTipFrameLeftMoveOutLeave(Action calback = null)
        {
            ResetParent();
            // This moves the actor's own transform, not _transform, to x = -1500 in its parent's
            // space over 0.33 s.
            transform.DOLocalMoveX(-1500, 0.33f).onComplete = () =>
            {
                calback?.Invoke();
            };
        }
        //將Tips框移至最上層
        public void ResetParent()
        {
            // Passing false keeps local values, and the position is then zeroed so the frame sits
            // at the origin of the top layer.
            _transform.transform.SetParent(_topTransform.transform, false);
            _transform.localPosition = new Vector3(0, 0, 0);
        }
        /// <summary>
        /// Tips框開啟關閉狀態
        /// </summary>
        /// <param name="active"></param>
        public void SetTipFrameStatus(bool active)
        {
            _transform.gameObject.SetActive(active);
        }
        /// <summary>
        /// Tips框標題
        /// </summary>
        /// <param name="key"></param>
        /// <param name="index"></param>
        public void SetTipFrameTitle(int key, int index = 0)
        {
            string content = "";
            // key and index are added as numbers before formatting: key 1000 with index 3 looks up
            // "1003".
            content = LocalizationMGR.Inst.GetLocalizedString($"{key + index}");
            _txtTitle.text = content;
        }
        /// <summary>
        /// Tips框標題
        /// </summary>
        /// <param name="key"></param>
        /// <param name="index"></param>
        public void SetTipFrameTitle(string key, int index = 0)
        {
            string content = "";
            // Here the index is appended as text: key "tip_" with index 3 looks up "tip_3".
            content = LocalizationMGR.Inst.GetLocalizedString(key + index.ToString());
            _txtTitle.text = content;
        }
        /// <summary>
        /// Tips框文字
        /// </summary>
        /// <param name="key"></param>
        /// <param name="index"></param>
        public void SetTipFrameText(int key, int index = 0, bool isSetNickname = false)
        {
            string content = "";
            content = LocalizationMGR.Inst.GetLocalizedString($"{key + index}");
            if (content != "")
            {
                SetTipFrameStatus(true);
                // Split with a count of 2 cuts only at the first colon: "Hint:Tap: here" gives
                // title "Hint" and body "Tap: here".
                string[] parts = content.Split(TitleSeparators, 2);
                if (parts.Length > 1)
                {
                    _txtTitle.text = parts[0];
                    _txtContent.text = parts[1];
                }
                else
                {
                    // Without a separator, the whole entry becomes the body and the previous title
                    // text stays.
                    _txtContent.text = parts[0];
                }
                if (isSetNickname)
                {
                    // The name is inserted after the split, so the placeholder is replaced only in
                    // the body.
                    _txtContent.text = _txtContent.text.Replace("【PlayerName】", CacheData.Inst.SelfInfo.NickName);
                }
                RebuildTipLayout();
            }
            else
            {
                // An empty lookup hides the whole frame instead of showing blank text.
                SetTipFrameStatus(false);
            }
        }
        /// <summary>
        /// Tips框文字
        /// </summary>
        /// <param name="key"></param>
        /// <param name="index"></param>
        public void SetTipFrameText(string key, int index = 0, bool isSetNickname = false)
        {
            string content = "";
            content = LocalizationMGR.Inst.GetLocalizedString(key + index.ToString());
            if (content != "")
            {
                SetTipFrameStatus(true);
                // Same parsing as the int overload; only the way the key is built differs.
                string[] parts = content.Split(TitleSeparators, 2);
                if (parts.Length > 1)
                {
                    _txtTitle.text = parts[0];
                    _txtContent.text = parts[1];
                }
                else
                {
                    _txtContent.text = parts[0];
                }
                if (isSetNickname)
                {
                    _txtContent.text = _txtContent.text.Replace("【PlayerName】", CacheData.Inst.SelfInfo.NickName);
                }
                RebuildTipLayout();
            }
            else
            {
                SetTipFrameStatus(false);
            }
        }
        #endregion

        #region Base Method
        private void OnDoScale(Vector3 localScale, Transform parent, float target, float speed, Action calback = null)
        {
            // Setting the start scale here fixes where the tween begins, whatever the holder's
            // current scale.
            parent.localScale = localScale;
            // With false, the frame keeps its local position, rotation and scale relative to the
            // new holder.
            _transform.transform.SetParent(parent.transform, false); //設為突顯介面的Fade
            // Positions depend on the holder's object name: FadeLeft puts the frame at (540, 190),
            // FadeRight at (-540, 190), and any other name leaves the previous local position.
            switch (parent.name)
            {
                case "FadeLeft":
                    _transform.localPosition = new Vector3(540, 190f, 0f);
                    break;
                case "FadeRight":
                    _transform.localPosition = new Vector3(-540, 190f, 0f);
                    break;
            }
            parent.DOScale(target, speed).onComplete = () =>
            {
                calback?.Invoke();
            };
        }
        #endregion
        #region Variable

        /// <summary>
        /// 最上層圖層
        /// </summary>
        public RectTransform _topTransform;
        /// <summary>
        /// TIp物件
        /// </summary>
        public RectTransform _transform;
        /// <summary>
        /// Tips框
        /// </summary>
        public RectTransform _imgTipFrame;
        /// <summary>
        /// Tips內容
        /// </summary>
        public RectTransform _rectContent;
        /// <summary>
        /// Tips背景
        /// </summary>
        public Image _imgTipbg;
        /// <summary>
        /// 文字內容
        /// </summary>
        public Text _txtContent;
        /// <summary>
        /// 標題文字
        /// </summary>
        public Text _txtTitle;
        /// <summary>
        /// 左邊
        /// </summary>
        public RectTransform _parentLeft;
        /// <summary>
        /// 右邊
        /// </summary>
        public RectTransform _parentReight;
        /// <summary>
        /// Tips圖片陣列
        /// </summary>
        public RectTransform _tipImgList;
        #endregion
    }
}
