using Cysharp.Threading.Tasks;
using System;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using BaseService;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// Logout block UI controller.
    /// 退出登录提示界面控制器。
    /// </summary>
    public class LogOutActor : BaseUIController, IEventListener<LobbyEvent>
    {
        // 字符缩放延迟 / Character scale delay.
        private const int CHAR_SCALE_OUT_DELAY_MS = 300;

        // 退出提示文本 key / Logout note text key.
        private const string CARD_KEY_NOTE = "03_ui_home_txt_settings_p_0157";

        /// <summary>
        /// 画布组 / Canvas group.
        /// </summary>
        [FormerlySerializedAs("canvasGroup")] [SerializeField]
        private CanvasGroup _canvasGroup;

        /// <summary>
        /// 退出标题文本 / Logout title text.
        /// </summary>
        [FormerlySerializedAs("txt_LogOutTitle")] [SerializeField]
        private Text _txtLogOutTitle;

        /// <summary>
        /// 退出内容文本 / Logout content text.
        /// </summary>
        [FormerlySerializedAs("txt_Content")] [SerializeField]
        private Text _txtContent;

        /// <summary>
        /// 退出确认文本 / Logout confirm text.
        /// </summary>
        [FormerlySerializedAs("txt_LogOutConfirm")] [SerializeField]
        private Text _txtLogOutConfirm;

        /// <summary>
        /// 角色引用 / Character reference.
        /// </summary>
        [FormerlySerializedAs("character")] [SerializeField]
        private Character _character;

        /// <summary>
        /// 点击空白关闭处理器 / Background close actor.
        /// </summary>
        [FormerlySerializedAs("backgroundCloseActor")] [SerializeField]
        private BackgroundCloseActor _backgroundCloseActor;


        /// <summary>
        /// 显示退出登录提示界面 / Show logout confirmation UI.
        /// </summary>
        public void ShowLogOutTip()
        {
            ShowCanvas();
            _backgroundCloseActor.OpenBackgroundClose();
            {
                var dataList = _character.FindModules<CharacterScale>();
                foreach (var data in dataList)
                {
                    // Resets before scaling in, so each show starts from the reset state even if a
                    // previous close was still in its delay.
                    data.ResetModule();
                    data.DoScale(null);
                }
            }
            // The popup plays its sound each time it is shown.
            SoundEvent.Trigger(SoundEventType.Play, SceneType.Lobby, SoundStateType.Lobby, "ErrorPopup");
        }

        /// <summary>
        /// 关闭提示界面（角色缩小后执行回调） / Close tip UI after character scale.
        /// </summary>
        public async UniTaskVoid OnQuitCanvas(Action cb)
        {
            {
                var dataList = _character.FindModules<CharacterScale>();
                foreach (var data in dataList)
                {
                    data.DoScaleOut(null);
                }
            }
            // The callback runs only after the 300 ms scale-out. The modules are reset after it,
            // once the canvas is hidden.
            await UniTask.Delay(CHAR_SCALE_OUT_DELAY_MS);
            // cb is invoked with no null check, so callers must pass a non-null action.
            cb();
            {
                var dataList = _character.FindModules<CharacterScale>();
                foreach (var data in dataList)
                {
                    data.ResetModule();
                }
            }
        }

        /// <summary>
        /// 点击空白处关闭提示 / Close tip on background click.
        /// </summary>
        public void OnClose()
        {
            // Fire-and-forget: the canvas hides only after the delay in OnQuitCanvas.
            OnQuitCanvas(HideCanvas);
        }

        /// <summary>
        /// 点击关闭按钮 / Close button click.
        /// </summary>
        public void OnClickClose()
        {
            SoundEvent.Trigger(SoundEventType.PlayEffect, SceneType.Lobby, SoundStateType.Lobby, "Cancel");
            // The close button and OnLogOut both stop the flash first. The background-tap
            // CloseCallback goes straight to OnClose without doing this.
            _backgroundCloseActor.StopFlash();
            OnClose();
        }

        /// <summary>
        /// 确认退出登录 / Confirm logout.
        /// </summary>
        public void OnLogOut()
        {
            _backgroundCloseActor.StopFlash();
            BaseServiceEvent.Trigger(BaseServiceEventType.TriggerLogOut);
            // Hides at once with no scale-out. The modules are reset the next time ShowLogOutTip
            // runs.
            HideCanvas();
        }

        /// <summary>
        /// 监听退出登录事件 / Listen for logout trigger.
        /// </summary>
        public void OnEventTrigger(LobbyEvent events)
        {
            // Only DoLogOut opens the tip; all other lobby events are ignored.
            if (events.Type != LobbyEventType.DoLogOut)
            {
                return;
            }
            ShowLogOutTip();
        }

        /// <summary>
        /// 初始化UI引用 / Initialize UI references.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _character.Initialization();
            ApplyLocalizedSpriteNativeSize("img_LogOutNote", CARD_KEY_NOTE);
            _backgroundCloseActor.InitializeUI();
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        /// <summary>
        /// 注册事件 / Register events.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// 注销事件 / Unregister events.
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        /// <summary>
        /// 初始化数据 / Initialize data.
        /// </summary>
        protected override void InitializeData()
        {
            base.InitializeData();
            // Starts hidden until a DoLogOut event arrives.
            HideCanvas();
        }
    }
}
