using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Language switch entry for settings page.
    /// 设置页面的语言入口按钮。
    /// </summary>
    public class LanguageSwitchActor : MonoBehaviour
    {
        /// <summary>
        /// 语言按钮 / Language button.
        /// </summary>
        [FormerlySerializedAs("btn_Click")] [SerializeField]
        private Button _btnClick;

        /// <summary>
        /// 当前语言标题 / Current language title.
        /// </summary>
        [FormerlySerializedAs("txt_Title")] [SerializeField]
        private Text _txtTitle;

        /// <summary>
        /// 初始化语言按钮 / Initialize language button.
        /// </summary>
        public void Init(int language)
        {
            SetLanguageTitle(language);
            // Adds a listener on every call, so Init must run only once per instance.
            _btnClick.onClick.AddListener(OnClick);
        }

        /// <summary>
        /// 设置语言显示文本 / Update language display text.
        /// </summary>
        public void SetLanguageTitle(int language)
        {
            // Can be called again after the language changes to refresh the label.
            _txtTitle.text = MonoSingleton<Localization.LocalizationMGR>.Inst.GetLanguageType(language);
        }


        /// <summary>
        /// 点击语言按钮，打开语言选择 / Open language page on click.
        /// </summary>
        private void OnClick()
        {
            // OpenLanguage is sent only when CloneLanguage runs this callback, not at the moment
            // of the click.
            Singleton<LobbyCreate>.Inst.CloneLanguage(() => { SettingEvent.Trigger(SettingEventType.OpenLanguage); });
        }
    }
}
