/*
 * Animates a UI character card through a shake sequence. It pops the card in from zero scale,
 * steps its rotation through a serialized list of angles, flashes an X mark (and optionally a fail
 * label) in red, switches the background and icon to a grayscale material at the third step, then
 * holds the card and shrinks it away. Click chains BounceIn, a half-second wait and PlayBounce;
 * PlayBounce recurses through tween callbacks and ends in BounceOutAsync. _index and _isPlayingX
 * carry the progress of one pass, and BounceIn and ResetBounce clear them and kill running tweens
 * so a new pass starts from step zero. Awake caches the child components that every method uses.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 角色搖晃
    /// </summary>
    public class BounceCharacter: CharacterModule
    {
        #region Action Method

        /// <summary>
        /// 點擊
        /// </summary>
        public async UniTaskVoid Click()
        {
            // Hides all three parts and clears colours at once, before the zero-millisecond delay
            // and BounceIn, which resets them again.
            _rectX.localScale = Vector3.zero;
            _rectFail.localScale = Vector3.zero;
            _rectTransform.localScale = Vector3.zero;
            ResetColor();
            await UniTask.Delay(0);
            // After the 0.1 s pop-in, waits 500 ms and then runs a full shake pass with an empty
            // completion callback.
            BounceIn(async () =>
            {
                await UniTask.Delay(500);
                PlayBounce(() => { });
            });
        }

        /// <summary>
        /// 重置搖晃
        /// </summary>
        public void ResetBounce()
        {
            // Stopping tweens first keeps their pending onComplete callbacks from running
            // PlayBounce or BounceOutAsync steps after the reset.
            _rectTransform.DOKill();
            _rectX.DOKill();
            _rectFail.DOKill();
            _index = 0;
            _isPlayingX = false;
            _rectX.localScale = Vector3.zero;
            _rectFail.localScale = Vector3.zero;
            _rectTransform.localScale = Vector3.zero;
            _rectTransform.localRotation = Quaternion.identity;
            ResetColor();
        }

        /// <summary>
        /// 搖晃
        /// </summary>
        public void PlayBounce(Action cb)
        {
            // Step 0 grows the card to 1.2 while later steps return it to 1; step 2 also switches
            // to the grayscale look, so a list with fewer than three entries never turns gray.
            var targetScale = Vector3.one;
            switch (_index)
            {
                case 0:
                    targetScale = new Vector3(1.2f, 1.2f, 1.2f);
                    break;
                case 2:
                    PlayMaterial();
                    break;
            }
            // Each step takes _speed divided by the step count, so with _speed 0.5 and four angles
            // each scale and rotation tween lasts 0.125 s. The list needs at least one entry,
            // since _vec3List[_index] is read here.
            _rectTransform.DOScale(targetScale, _speed / _vec3List.Count);
            _rectTransform.DOLocalRotate(_vec3List[_index], _speed / _vec3List.Count).onComplete = () =>
            {
                // The X pop and red tint run once per pass, after the first rotation finishes,
                // because PlayX sets _isPlayingX.
                if(!_isPlayingX) PlayX();
                _index++;
                // Past the last angle the pass ends: state is cleared for the next pass, and the
                // card is held for 0.5 s before shrinking out.
                if (_index > _vec3List.Count - 1)
                {
                    _index = 0;
                    _isPlayingX = false;
                    BounceOutAsync(cb, true);
                }
                else
                {
                    PlayBounce(cb);
                }
            };
        }

        /// <summary>
        /// 重置搖晃
        /// </summary>
        public void BounceIn(Action cb)
        {
            // Same reset as ResetBounce, so a pass started here always begins at step 0 with no
            // leftover tweens.
            _rectX.DOKill();
            _rectTransform.DOKill();
            _rectFail.DOKill();
            _index = 0;
            _isPlayingX = false;
            _rectX.localScale = Vector3.zero;
            _rectFail.localScale = Vector3.zero;
            _rectTransform.localScale = Vector3.zero;
            _rectTransform.localRotation = Quaternion.identity;
            ResetColor();
            // cb runs only when this 0.1 s grow to full size completes; killing the tween first
            // leaves cb uncalled.
            _rectTransform.DOScale(Vector3.one, 0.1f).onComplete = () =>
            {
                cb();
            };
        }
        
        /// <summary>
        /// 關閉
        /// </summary>
        public void BounceOutAsync(Action cb,bool isDelay = false)
        {
            // The first tween targets the scale the card normally already has, so it works as a
            // hold: 0.5 s after a shake pass, 0.1 s otherwise.
            float delayTime = isDelay ? 0.5f : 0.1f;
            _rectTransform.DOScale(Vector3.one,delayTime).onComplete = () =>
            {
                _rectTransform.DOScale(Vector3.zero,0.1f).onComplete = () =>
                {
                    // cb runs before the hide and colour reset below, so any scale or colour
                    // changes made in cb are overwritten.
                    cb();
                    _rectX.localScale = Vector3.zero;
                    _rectFail.localScale = Vector3.zero;
                    _rectTransform.localScale = Vector3.zero;
                    ResetColor();
                };
            };
        }

        /// <summary>
        /// 重設顏色
        /// </summary>
        public void ResetColor()
        {
            // Skips until Awake has finished; inside Awake's own Initialization call this returns
            // without changes, because the flag is set only afterwards.
            if (_isInitialization == false) return;
            
            _imgBarBg.color = _white;
            _icon.color = _white;
            _name.color = _white;
            _time.color = _white;
            _fill.color = _white;
            // 重設Material
            _imgBarBg.material = null;
            _icon.material = null;
        }
        
        /// <summary>
        /// 顏色設為紅色
        /// </summary>
        public void SetColorRed()
        {
            _imgBarBg.color = _red;
            _icon.color = _red;
            _name.color = _red;
            _time.color = _red;
            _fill.color = _red;
        }
        
        /// <summary>
        /// 顏色設為灰色
        /// </summary>
        public void PlayMaterial()
        {
            // The background and icon keep their red tint under the grayscale material, while the
            // name turns back to white and the time to gray.
            _imgBarBg.material = _grayscaleMaterial;
            _icon.material = _grayscaleMaterial;
            _name.color = _white;
            _time.color = _gray;
            _fill.color = _red;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
            ResetColor();
        }
        
        /// <summary>
        /// 初始化
        /// </summary>
        private void InitializeUI()
        {
            // Every tween and colour method uses these cached references, so they assume
            // Initialization has run.
            _rectTransform = gameObject.GetComponent<RectTransform>();
            _rectX = Utilities.Select(NodeCache, transform, "img_X").GetComponent<RectTransform>();
            _rectFail = Utilities.Select(NodeCache, transform, "txt_Fail").GetComponent<RectTransform>();

            _imgBarBg = Utilities.Select(NodeCache, transform, "img_Bar_bg").GetComponent<Image>();
            _icon = Utilities.Select(NodeCache, transform, "img_icon").GetComponent<Image>();
            _name = Utilities.Select(NodeCache, transform, "txt_name").GetComponent<Text>();
            _time = Utilities.Select(NodeCache, transform, "txt_Time").GetComponent<Text>();
            _fill = Utilities.Select(NodeCache, transform, "Fill").GetComponent<Image>();
        }

        private void PlayX()
        {
            // Set first so that later steps of the same pass skip this method.
            _isPlayingX = true;
            SetColorRed();
            _rectX.DOScale(new Vector3(2, 2, 2), 0.1f).onComplete = () =>
            {
                _rectX.DOScale(Vector3.one, 0.1f);
            };
            // The fail label pops only when a caller has set IsPlayingFail, and clearing it limits
            // that to one pass per setting.
            if (IsPlayingFail)
            {
                _rectFail.DOScale(new Vector3(2, 2, 2), 0.1f).onComplete = () =>
                {
                    _rectFail.DOScale(Vector3.one, 0.1f);
                };
                IsPlayingFail = false;
            }
        }
        #endregion

        #region Base Method

        #endregion

        #region Variable

        /// <summary>
        /// Awake
        /// </summary>
        void Awake()
        {
            Initialization();
            _isInitialization = true;
        }
        
        //速度
        private float _speed = 0.5f;
        /// <summary>
        /// 轉換陣列
        /// </summary>
        [SerializeField] private List<Vector3> _vec3List = new List<Vector3>();
        /// <summary>
        /// Tints used by the colour methods; all are fully opaque.
        /// </summary>
        private Color32 _red = new Color32(255, 100, 100, 255);
        private Color32 _green = new Color32(0, 255, 0, 255);
        private Color32 _gray = new Color32(111, 111, 111, 255);
        private Color32 _white = new Color32(255, 255, 255, 255);
        /// <summary>
        /// X符號
        /// </summary>
        private RectTransform _rectX;
        /// <summary>
        /// 失败
        /// </summary>
        private RectTransform _rectFail;
        /// <summary>
        /// 顯示失敗
        /// </summary>
        public bool IsPlayingFail = false;
        /// <summary>
        /// 灰階材質
        /// </summary>
        [SerializeField] private Material _grayscaleMaterial;
        /// <summary>
        /// 遊戲物件
        /// </summary>
        private RectTransform _rectTransform;
        /// <summary>
        /// 標示
        /// </summary>
        private int _index;
        /// <summary>
        /// X播放
        /// </summary>
        private bool _isPlayingX = false;
        /// <summary>
        /// UI_背景
        /// </summary>
        private Image _imgBarBg;
        /// <summary>
        /// UI_頭像
        /// </summary>
        private Image _icon;
        /// <summary>
        /// UI_名稱
        /// </summary>
        private Text _name;
        /// <summary>
        /// UI_時間
        /// </summary>
        private Text _time;
        /// <summary>
        /// 時間條
        /// </summary>
        private Image _fill;
        /// <summary>
        /// 初始化
        /// </summary>
        private bool _isInitialization;
        
        #endregion
    }
}
