/*
 * Drives a dialogue tip frame made of a content text, a name box for each side, and a left and a
 * right portrait slot. InitializedUI must run first: it records each slot's anchored position, and
 * every effect snaps back to that position before it animates. ApplyCharacterSlots uses index 0 of
 * the ID and effect lists for the left slot and index 1 for the right. It loads each sprite
 * asynchronously through TextureCacheData, then PlayCharacterEffect runs a DOTween animation and
 * turns the slot's glitch shader on or off. Title and text setters resolve localization keys and
 * show or hide the frame and the name boxes.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.UI;

namespace Utility
{
    public class PlotTipFrameActor : MonoBehaviour
    {
        [SerializeField] private RectTransform _transform;
        [SerializeField] private RectTransform _rectLeft;
        [SerializeField] private RectTransform _rectRight;
        [SerializeField] private Image _imgLeft;
        [SerializeField] private Image _imgRight;
        [SerializeField] private Text _txtContent;
        [SerializeField] private Text _txtNameLeft;
        [SerializeField] private Text _txtNameRight;
        [SerializeField] private RectTransform _rectNameBoxLeft;
        [SerializeField] private RectTransform _rectNameBoxRight;
        [SerializeField] private ContentSizeFitter _contentSizeFitterLeft;
        [SerializeField] private ContentSizeFitter _contentSizeFitterRight;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private CanvasGroup _canvasGroupLeft;
        [SerializeField] private CanvasGroup _canvasGroupRight;

        [SerializeField] private Material _glitchMaterial;
        [SerializeField] private GlitchImageController _leftGlitchController;
        [SerializeField] private GlitchImageController _rightGlitchController;

        /// <summary>
        /// Until InitializedUI runs this is Vector2.zero, and effects would snap portraits to the
        /// anchor origin.
        /// </summary>
        private Vector2 _leftBasePos;
        private Vector2 _rightBasePos;

        public void InitializedUI()
        {
            // 記錄兩邊大頭照的初始位置
            if (_rectLeft != null)
                _leftBasePos = _rectLeft.anchoredPosition;
            if (_rectRight != null)
                _rightBasePos = _rectRight.anchoredPosition;

            // 隱藏整個Label框框
            Hide();

            // 隱藏兩邊大頭照
            HideAllSlots();
        }

        /// <summary>
        /// Hides the frame by alpha and input blocking without deactivating the GameObject, unlike
        /// SetTipFrameStatus, which toggles _transform's active state.
        /// </summary>
        public void Show()
        {
            _canvasGroup.alpha = 1;
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
        }

        public void Hide()
        {
            _canvasGroup.alpha = 0;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
        }

#region 對話區域的大頭貼控制

        public void HideAllSlots()
        {
            // 隱藏大頭照的Image，避免閃一下再消失
            _imgLeft.gameObject.SetActive(false);
            _imgLeft.color = new Color(255, 255, 255, 0);
            _imgRight.gameObject.SetActive(false);
            _imgRight.color = new Color(255, 255, 255, 0);

            // The slot containers are off after this, so ApplyCharacterSlot has to turn a rect
            // back on before any effect other than "out" can be seen.
            _rectLeft.gameObject.SetActive(false);
            _rectRight.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only 0 selects the left slot; any other value, negatives included, selects the right
        /// one.
        /// </summary>
        public void SetSlotActive(int slotIndex, bool active)
        {
            if (slotIndex == 0)
            {
                _rectLeft.gameObject.SetActive(active);
                return;
            }

            _rectRight.gameObject.SetActive(active);
        }

        public void ApplyCharacterSlots(List<string> characterIds, List<string> characterEffects)
        {
            ApplyCharacterSlot(_rectLeft, _imgLeft,_leftGlitchController, 0, characterIds, characterEffects);
            ApplyCharacterSlot(_rectRight, _imgRight,_rightGlitchController, 1, characterIds, characterEffects);
        }

#endregion

#region 對話區域的TipFrame設定

        public void SetTipFrameStatus(bool active)
        {
            _transform.gameObject.SetActive(active);
        }

        /// <summary>
        /// Only one side's name box is visible at a time; the other side's canvas group is set to
        /// zero alpha. A key that localizes to null or empty hides the box on the chosen side.
        /// </summary>
        public void SetTipFrameTitle(string key, int side = 0)
        {
            string text = LocalizationMGR.Inst.GetLocalizedString(key);
            bool hasName = !string.IsNullOrEmpty(text);

            if (side == 0)
            {
                _canvasGroupRight.alpha = 0f;
                _canvasGroupLeft.alpha = hasName ? 1f : 0f;

                if (_rectNameBoxLeft != null) _rectNameBoxLeft.gameObject.SetActive(true);
                if (_rectNameBoxRight != null) _rectNameBoxRight.gameObject.SetActive(false);

                if (_txtNameLeft != null)
                {
                    _txtNameLeft.text = text;
                }
                if (_rectNameBoxLeft != null)
                {
                    if (hasName)
                    {
                        // Names longer than four characters let the ContentSizeFitter grow the box
                        // with the text. For example, a five-character name widens the box, while
                        // a three-character name gets the fixed 308×96 box.
                        if (text.Length > 4)
                        {
                            _contentSizeFitterLeft.enabled = true;
                            // The immediate rebuild applies the new box size in the same frame
                            // instead of waiting for the next layout pass.
                            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectNameBoxLeft);
                        }
                        else
                        {
                            _contentSizeFitterLeft.enabled = false;
                            // The fitter is disabled first because an enabled fitter would
                            // overwrite this sizeDelta.
                            _rectNameBoxLeft.sizeDelta = new Vector2(308f, 96f);
                            LayoutRebuilder.ForceRebuildLayoutImmediate(_txtNameLeft.GetComponent<RectTransform>());
                        }
                    }
                    else
                    {
                        _rectNameBoxLeft.gameObject.SetActive(false);
                    }
                }
            }
            else
            {
                // Mirrors the left branch with the two sides swapped.
                _canvasGroupLeft.alpha = 0f;
                _canvasGroupRight.alpha = hasName ? 1f : 0f;

                if (_rectNameBoxRight != null) _rectNameBoxRight.gameObject.SetActive(true);
                if (_rectNameBoxLeft != null) _rectNameBoxLeft.gameObject.SetActive(false);

                if (_txtNameRight != null)
                {
                    _txtNameRight.text = text;
                }
                if (_rectNameBoxRight != null)
                {
                    if (hasName)
                    {
                        if (text.Length > 4)
                        {
                            _contentSizeFitterRight.enabled = true;
                            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectNameBoxRight);
                        }
                        else
                        {
                            _contentSizeFitterRight.enabled = false;
                            _rectNameBoxRight.sizeDelta = new Vector2(308f, 96f);
                            LayoutRebuilder.ForceRebuildLayoutImmediate(_txtNameRight.GetComponent<RectTransform>());
                        }
                    }
                    else
                    {
                        _rectNameBoxRight.gameObject.SetActive(false);
                    }
                }
            }
        }

        public void SetTipFrameText(string key, int index = 0, bool isSetNickname = false)
        {
            string text = LocalizationMGR.Inst.GetLocalizedString(key);

            // An exactly empty localized result deactivates the whole frame and leaves the
            // previous content text in place.
            if (text == "")
            {
                SetTipFrameStatus(false);
                return;
            }

            SetTipFrameStatus(true);

            _txtContent.text = text;

            if (isSetNickname)
            {
                // The placeholder is only replaced when the caller asks for it, using the nickname
                // from CacheData.
                _txtContent.text = _txtContent.text.Replace("【PlayerName】", CacheData.Inst.SelfInfo.NickName);
            }
        }

#endregion

#region 角色效果控制

        private void ApplyCharacterSlot(RectTransform rect, Image img,GlitchImageController _glitchController, int slotIndex,
            List<string> characterIds, List<string> characterEffects)
        {
            if (rect == null || img == null)
                return;

            if (characterIds == null || characterEffects == null)
                return;

            // A missing list entry defaults to ID "0" or effect "none", and either one leaves the
            // slot untouched in its current state. For example, IDs ["12"] with effects
            // ["in","dim"] animates the left slot only.
            string characterId = slotIndex < characterIds.Count ? characterIds[slotIndex] : "0";

            string effect = slotIndex < characterEffects.Count ? characterEffects[slotIndex]?.Trim() : "none";
            if (effect == "none")
                return;

            if (characterId == "0")
                return;

            // "out" only animates a portrait that is already shown, so the rect is not reactivated
            // for it.
            if (effect != "out")
                rect.gameObject.SetActive(true);

            TextureCacheData.Inst.LoadData(characterId, (sprite) =>
            {
                // ★ 嚴謹的防呆：因非同步讀取需時，切換畫面有機率導致物件已被 Destroy
                // 必須二次判斷物件與其狀態，否則會引發常見的 Missing (Destroyed) 報錯
                if (this == null || rect == null || img == null) return;

                // 若圖片不存在則隱藏
                if (sprite == null)
                {
                    // A missing sprite clears the slot completely, including its tweens and glitch
                    // shader.
                    HideSlot(rect, img,_glitchController);
                    return;
                }

                img.sprite = sprite;
                img.gameObject.SetActive(true);

                PlayCharacterEffect(rect, img, _glitchController,slotIndex, effect);
            }, true);
        }

        private void HideSlot(RectTransform rect, Image img,GlitchImageController _glitchController)
        {
            // Stopping tweens first keeps a running move or fade from acting on the slot after it
            // is hidden.
            img.DOKill();
            rect.DOKill();
            
            // ★ 移除 Glitch 材質
            SetGlitch(img, _glitchController,false);

            img.sprite = null;
            img.color = new Color(1, 1, 1, 0);
            img.gameObject.SetActive(false);
            rect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every call kills the old tweens and resets the slot to its base position before it
        /// starts a new effect. Effects are therefore never layered, and an interrupted shake or
        /// slide leaves no offset behind.
        /// </summary>
        private void PlayCharacterEffect(RectTransform rect, Image img,GlitchImageController _glitchController, int slotIndex, string effect)
        {
            if (rect == null || img == null)
                return;

            bool isGlitch = false;
            bool isLeft = slotIndex == 0;
            
            // ★ 動畫開始前強制中斷並清除舊殘留動畫
            img.DOKill();
            rect.DOKill();

            // 最核心的防呆：永遠回到設定好的目標 anchoredPosition
            rect.anchoredPosition = isLeft ? _leftBasePos : _rightBasePos;
            // The reset local position is the anchor point that the in, out and jump moves are
            // measured from.
            Vector3 originalPos = rect.localPosition;

            switch (effect)
            {
                case "active":
                    img.color = Color.white;
                    img.color = new Color(1, 1, 1, 1);
                    // Moving the slot last among its siblings draws the speaking portrait above
                    // the others.
                    rect.SetAsLastSibling();
                    break;

                case "dim":
                    // DOTween reads the start colour when the tween begins playing, so the white
                    // set on the next line is where the fade to gray starts.
                    img.DOColor(Color.gray, 0.3f);
                    img.color = new Color(1, 1, 1, 1);
                    break;

                case "in":
                    // The portrait starts 300 units outside its own edge, negative x on the left
                    // and positive x on the right. It then slides in and fades in together over
                    // 0.35s. For example, a left slot at x=100 starts at x=-200.
                    Vector3 inStartPos = isLeft ? originalPos + new Vector3(-300f, 0f, 0f) : originalPos + new Vector3(300f, 0f, 0f);
                    rect.localPosition = inStartPos;
                    img.color = new Color(1, 1, 1, 0);
                    rect.DOLocalMove(originalPos, 0.35f);
                    img.DOFade(1f, 0.35f);
                    break;

                case "out":
                    img.color = new Color(1, 1, 1, 1);
                    Vector3 outTargetPos = isLeft ? originalPos + new Vector3(-300f, 0f, 0f) : originalPos + new Vector3(300f, 0f, 0f);
                    rect.DOLocalMove(outTargetPos, 0.35f)
                        .OnComplete(() =>
                        {
                            // Putting the position back after the slot is turned off means the
                            // next show does not start from the off-screen point.
                            rect.gameObject.SetActive(false); // 飛出後關閉物件
                            rect.localPosition = originalPos;
                        });
                    img.DOFade(0f, 0.35f);
                    break;

                case "shock":
                    img.color = new Color(1, 1, 1, 1); // 強制清乾淨防呆顏色
                    // 透過 shakePosition 搭配 fadeOut: true 達成「震動逐漸減弱」
                    rect.DOShakePosition(0.4f, 10f, 20, 90f, false, true);
                    break;

                case "jump":
                    img.color = new Color(1, 1, 1, 1); // 強制清乾淨防呆顏色
                    // The jump rises 80 units in 0.25s and only then starts the 0.25s fall, so a
                    // kill during the rise cancels the fall. The next effect's position reset
                    // still corrects the height.
                    rect.DOLocalMoveY(originalPos.y + 80f, 0.25f)
                        .SetEase(Ease.OutQuad)
                        .OnComplete(() =>
                        {
                            rect.DOLocalMoveY(originalPos.y, 0.25f).SetEase(Ease.InQuad);
                        });
                    break;

                case "glitch":
                    img.color = new Color(1, 1, 1, 1); // 強制清乾淨防呆顏色
                    // This is the only case that turns the glitch shader on; every other effect
                    // clears it below.
                    isGlitch = true;
                    break;

                default:
                    // 未支援的效果值：以正常顯示退回並印出警告。
                    img.color = new Color(1, 1, 1, 1);
                    Debug.LogWarning($"[Plot] 未支援的角色效果值「{effect}」(slot {slotIndex})，" +
                                     $"已退回正常顯示；請對照 StoryTable.CHARACTERS_EFFECT 與 PlotCharacterEffect。");
                    break;
            }

            // 套用 Shader 或是移除
            SetGlitch(img,_glitchController, isGlitch);
        }

        /// <summary>
        /// Both sides share _glitchMaterial. A side with no controller assigned ignores glitch
        /// requests.
        /// </summary>
        private void SetGlitch(Image img,GlitchImageController _glitchController, bool isGlitch)
        {
            if (_glitchController == null) return;

            if (isGlitch)
            {
                // 套用 Shader
                _glitchController.Apply(_glitchMaterial);
            }
            else
            {
                // 移除 Shader
                _glitchController.Clear();
            }
        }
#endregion
    }
}
