using System;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Language list item.
    /// 语言列表项。
    /// </summary>
    public class LanguageItem : MonoBehaviour
    {
        /// <summary>
        /// 选择回调（语言索引） / Select callback (language index).
        /// </summary>
        public Action<int> callback;

        /// <summary>
        /// 点击按钮 / Click button.
        /// </summary>
        [FormerlySerializedAs("btn_Click")] [SerializeField]
        private Button _btnClick;

        /// <summary>
        /// 标题文本 / Title text.
        /// </summary>
        [FormerlySerializedAs("txt_Title")] [SerializeField]
        private Text _txtTitle;

        /// <summary>
        /// 选中标记图标 / Check icon.
        /// </summary>
        [FormerlySerializedAs("img_check")] [SerializeField]
        private GameObject _goImgCheck;

        /// <summary>
        /// 当前语言索引 / Current language index.
        /// </summary>
        private int _languageIndex;

        /// <summary>
        /// 初始化语言项 / Initialize language item.
        /// </summary>
        public void Init(int index)
        {
            _languageIndex = index;
            // Adds a listener on every call. Calling Init twice makes one click invoke the
            // callback twice.
            _btnClick.onClick.AddListener(OnClick);
            _txtTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLanguageType(index);
        }

        /// <summary>
        /// 设置选中状态 / Update selected state.
        /// </summary>
        public void SetSelect(int index)
        {
            // Only the item whose index matches shows the check. Call this on every item after a
            // selection so that exactly one is marked.
            _goImgCheck.SetActive(index == _languageIndex);
        }


        /// <summary>
        /// 点击回调（向外暴露） / Click callback for external usage.
        /// </summary>
        private void OnClick()
        {
            // Does nothing if no callback has been assigned.
            callback?.Invoke(_languageIndex);
        }
    }
}
