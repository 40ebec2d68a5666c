/*
 * Title screen controller: after the base class runs its initialization hooks, it finds the
 * version labels, start image and touch button by name and fills both labels with the same version
 * text. On touch it hides itself and fires a login event chosen by whether a saved token exists.
 * PlayAnimation starts an endless pulse on the start image, EnsureAnimation restarts it only when
 * no tween is running, and OnDestroy kills it.
 */
using DG.Tweening;
using Login;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasTouchToStart : BaseUIController
    {
        private const float ANIM_SPEED = 0.5f; // 動畫速度
        private const float ANIM_ZOOM_SCALE = 1.1f; // 縮放大小
        private const float ANIM_DEFAULT_SCALE = 1.0f;
        
        private Text _txtVersion;
        private Text _txtVersionBack;
        
        private RectTransform _imgStart;

        public void PlayAnimation() {
            // Each leg lasts 0.5 s, so one pulse up to 1.1 and back to 1.0 takes 1 s; the second
            // tween's completion calls PlayAnimation again, looping without a DOTween loop
            // setting.
            Vector3 zoomTargetScale = new Vector3(ANIM_ZOOM_SCALE, ANIM_ZOOM_SCALE, ANIM_ZOOM_SCALE);
            Vector3 defaultScale = new Vector3(ANIM_DEFAULT_SCALE, ANIM_DEFAULT_SCALE, ANIM_DEFAULT_SCALE);
            
            _imgStart.DOScale(zoomTargetScale, ANIM_SPEED).onComplete = () => {
                _imgStart.DOScale(defaultScale, ANIM_SPEED).onComplete = () => {
                    PlayAnimation();
                };
            };
        }
        
        public void EnsureAnimation()
        {
            // Prevents a second pulse chain from being stacked on one that is already running.
            if (!DOTween.IsTweening(_imgStart))
            {
                PlayAnimation();
            }
        }

        protected override void OnDestroy() {
            base.OnDestroy();
            // Killing without completing means onComplete does not run, which ends the recursive
            // loop.
            _imgStart.DOKill();
        }

        #region InitializeUI

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _txtVersionBack = RootTransformCache.Select(transform, "txt_Version_back").GetComponent<Text>();
            _txtVersion = RootTransformCache.Select(transform, "txt_Version").GetComponent<Text>();
            _imgStart = RootTransformCache.Select(transform, "img_start").GetComponent<RectTransform>();
        }
        
        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            RootTransformCache.Select(transform, "btn_TouchToStart").AddComponent<ClickEventWithSound>().OnClickCall = OnTouchToStart;
        }
        
        protected override void InitializeData()
        {
            base.InitializeData();
            SetVersionText();
        }

        #endregion

        #region Text

        private void SetVersionText()
        {
            var versionText = StaticData.Inst.VersionLabelText;
            _txtVersion.text = versionText;
            _txtVersionBack.text = versionText;
        }

        #endregion
        
        private void OnTouchToStart()
        {
            //起始畫面變成登入畫面狀態
            HideCanvas();

            //如果沒有token資料則直接導入一般登入畫面
            if (!string.IsNullOrEmpty(LocalConfig.Inst.GetData().Token))
            {
                // A non-empty saved token takes the quick path; both branches pass Agree as the
                // two login event arguments.
                Login.CanvasLoginEvent.Trigger(CanvasLoginEventType.DoQuickly, LoginEventType.Agree, LoginEventType.Agree);
            }
            else
            {
                Login.CanvasLoginEvent.Trigger(CanvasLoginEventType.DefaultLogin, LoginEventType.Agree, LoginEventType.Agree);
            }
        }
    }
}
