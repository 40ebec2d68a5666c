/*
 * Shows a short tip that slides in from the right, stays, and slides back out. Each FastTipEvent
 * kills the running tween, bumps _tipVersion, resets the panel off screen, fills in the message
 * and level, and picks a bonus image, then starts StartFastTip with the new version. StartFastTip
 * checks the version after each delay, so a newer tip stops an older sequence from moving the
 * panel.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Other;

namespace Utility
{
    public class CanvasFastTip : BaseUIController, IEventListener<FastTipEvent>
    {
        //UI
        private RectTransform _imgBg;
        private Text _txtMsg;
        private Text _txtRank;
        private GameObject _imgDialog;
        private GameObject _imgDialog2;
        private GameObject _imgDialog3;

        private const float AnimationDuration = 0.5f; // 動畫持續時間
        private const int InitialDelayMs = 100; // 初始延遲時間 (毫秒)
        private const int DisplayDurationMs = 1500; // 顯示持續時間 (毫秒)
        private const float OffScreenPositionX = 1080f; // 開始和結束位置的 X 坐標
        private const float BonusDoubleValue = 2f; // 倍率加倍的判斷值

        /// <summary>
        /// Marks the newest tip; pending StartFastTip calls holding an older value exit without
        /// moving the panel.
        /// </summary>
        private int _tipVersion;

        public void OnEventTrigger(FastTipEvent events)
        {
            switch (events.Type)
            {
                case FastTipEventType.CreateFastTip:
                    // Stops an in-flight slide without jumping it to its end, so the position can
                    // be reset below.
                    _imgBg.DOKill(false);
                    _tipVersion++;
                    _imgBg.transform.localPosition = new Vector3(OffScreenPositionX, 0, 0);
                    _txtMsg.text = events.Message;
                    _txtRank.text = $"{events.Level}";

                    // Bonus 0 hides the dialog; exactly 2 shows the second image; any other
                    // nonzero value shows the third.
                    if (events.Bonus == 0)
                    {
                        _imgDialog.SetActive(false);
                    }
                    else
                    {
                        _imgDialog.SetActive(true);
                        _imgDialog2.SetActive(events.Bonus == BonusDoubleValue);
                        _imgDialog3.SetActive(!(events.Bonus == BonusDoubleValue));
                    }

                    StartFastTip(_tipVersion).Forget();
                    break;
            }
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            _imgBg = RootTransformCache.Select(transform, "img_bg").GetComponent<RectTransform>();
            _txtMsg = RootTransformCache.Select(transform, "txt_msg").GetComponent<Text>();
            _txtRank = RootTransformCache.Select(transform, "txt_rank").GetComponent<Text>();
            _imgDialog = RootTransformCache.Select(transform, "img_Dialog");
            _imgDialog2 = RootTransformCache.Select(transform, "img_Dialog2");
            _imgDialog3 = RootTransformCache.Select(transform, "img_Dialog3");
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<FastTipEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<FastTipEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // Parks the panel off screen and keeps the canvas shown, so each tip only needs to
            // move the panel.
            _imgBg.transform.localPosition = new Vector3(OffScreenPositionX, 0, 0);
            ShowCanvas();
        }


        private async UniTaskVoid StartFastTip(int version)
        {
            // The delay ends with cancellation if this object is destroyed.
            await UniTask.Delay(InitialDelayMs, cancellationToken: this.GetCancellationTokenOnDestroy());
            if (version != _tipVersion) return;
            // Slides to minus half the panel width; a 600-wide panel stops at x = -300.
            float moveToX = -(_imgBg.rect.width / 2);
            // SetLink ties the tween to this GameObject so DOTween kills it when the object is
            // destroyed.
            _imgBg.DOLocalMove(new Vector3(moveToX, 0, 0), AnimationDuration).SetLink(gameObject);
            await UniTask.Delay(DisplayDurationMs, cancellationToken: this.GetCancellationTokenOnDestroy());
            if (version != _tipVersion) return;
            _imgBg.DOLocalMove(new Vector3(OffScreenPositionX, 0, 0), AnimationDuration).SetLink(gameObject);
        }
    }
}
