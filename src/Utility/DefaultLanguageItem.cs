using System;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 預設語系選項按鈕元件（掛在 CanvasSetDefaultLanguage 的 Content 子物件上）
    /// </summary>
    public class DefaultLanguageItem : MonoBehaviour
    {
        //Text Components
        [UnityEngine.Serialization.FormerlySerializedAs("txt_Title"), SerializeField]
        private Text _txtTitle;

        //Data
        public Action<int> Callback;
        /// <summary>
        /// Stays 0 until SetData runs, so a click before that reports 0.
        /// </summary>
        private int _index;

        /// <summary>
        /// 設定語系選項 Title 與對應 index
        /// </summary>
        /// <param name="index">對應的語系選項 index</param>
        /// <param name="title">語系名稱文字</param>
        public void SetData(int index, string title)
        {
            _index = index;
            _txtTitle.text = title;
        }

        /// <summary>
        /// 按鈕點擊事件 - 由 Button 掛 OnClick 呼叫
        /// </summary>
        public void OnClick()
        {
            // A click does nothing when no Callback has been assigned.
            Callback?.Invoke(_index);
        }
    }
}
