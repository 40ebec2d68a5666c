/*
 * Declares a serializable UnityEvent that carries a Font, and a localized-asset event component
 * that hands the Font of a LocalizedFont to that event. It also declares a MonoBehaviour that, in
 * Start, looks up a string by ID and writes it into the Text component on the same object.
 */
namespace Utility.Localization
{
    // 定義 UnityEventFont 繼承原有的 UnityEvent 類別
    [System.Serializable]
    public class UnityEventFont : UnityEngine.Events.UnityEvent<UnityEngine.Font> { }

    // 切換語言時載入對應的字型並透過事件套用
    [UnityEngine.AddComponentMenu("Localization/Asset/Localize Font Event")]
    public class LocalizeFontEvent : UnityEngine.Localization.Components.LocalizedAssetEvent<UnityEngine.Font, UnityEngine.Localization.LocalizedFont, UnityEventFont> { }

    // UI文本多語系腳本
    public class LocalizetionFindDataMGR : UnityEngine.MonoBehaviour
    {
        public string ID = "0";
        public LocalizeData LocalizeData;

        /// <summary>
        /// Runs once at Start, so later changes to ID or LocalizeData are not picked up. The object
        /// must have a Text component, or the final assignment throws a NullReferenceException.
        /// </summary>
        private void Start()
        {
            // 如果索引值是 0
            if (ID == "0")
                return;

            string str = "";

            // 要載入的資料（表格資料)
            switch (LocalizeData)
            {
                // 預設資料
                case LocalizeData.Default:
                case LocalizeData.MessageTable:
                    // Default and MessageTable share this lookup through LocalizationMGR.Inst by
                    // ID.
                    str = LocalizationMGR.Inst.GetLocalizedString(ID);
                    break;

                case LocalizeData.StoryTable:

                    break;

                case LocalizeData.BuffTable:

                    break;

                case LocalizeData.SkillTable:

                    break;
            }
            // 設定此物件上文本元件的文字
            transform.GetComponent<UnityEngine.UI.Text>().text = str;
        }
    }
}
