/*
 * Looks up where a given character can be obtained and returns a localized description of that
 * source, the source kind, whether the source is currently open, and a localized message to show
 * when it is closed. The open flag comes from CacheData's after-task system-condition snapshot
 * when it exists, and from the before-task snapshot otherwise. Only three character IDs are
 * recognized.
 */
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    // GetCharacterSource.cs — 角色ID對應描述與系統開關查詢

    [System.Serializable]
    public class GetCharacterSourceInfo
    {
        public string Message;                              // 角色來源描述 (1-1章1關, 首代卡池, 7日試煉赤壁之戰)
        public GetCharacterSourceEnum GetCharacterSource;   // 角色來源ENUM類型 (MainStory, FirstReserve, Activities7DayEvent)
        public bool EnableSystem;                           // 角色來源系統開關
        public string ErrorMessage;                         // 角色來源關閉時顯示之訊息
    }

    /// <summary>
    /// The singleton holds no state, so each call builds a new result object from the current cache
    /// and localization data.
    /// </summary>
    public class GetCharacterSource : Singleton<GetCharacterSource>
    {
        /// <summary>
        /// 角色來源檢查
        /// </summary>
        /// <param name="characterID">角色ID</param>
        public GetCharacterSourceInfo CheckGetCharacterSource(int characterID)
        {
            GetCharacterSourceInfo getCharacterSourceInfo = new GetCharacterSourceInfo();

            // These defaults are what an unrecognized character ID gets back: source None, empty
            // message and error text, and EnableSystem false.
            GetCharacterSourceEnum getCharacterSource = GetCharacterSourceEnum.None;
            string message = "";
            string errorMessage = "";
            bool enableSystem = false;

            SystemConditionInfo systemConditionInfo = null;

            // 角色來源系統開關(在任務完成前與任務完成後可能有不同 )
            if (CacheData.Inst.SystemConditionInfo_After != null)
            {
                // The after snapshot takes precedence whenever it is non-null.
                systemConditionInfo = CacheData.Inst.SystemConditionInfo_After;
            }
            else
            {
                systemConditionInfo = CacheData.Inst.SystemConditionInfo_Before;
            }

            switch (characterID)
            {
                case 100002: // 1-1
                    message = LocalizationMGR.Inst.GetLocalizedString("8381");
                    getCharacterSource = GetCharacterSourceEnum.MainStory;
                    // The main-story source is always reported as open and does not read the
                    // system-condition flags.
                    enableSystem = true;
                    errorMessage = LocalizationMGR.Inst.GetLocalizedString("8374");

                    break;
                case 100004: // 首代卡池
                    message = LocalizationMGR.Inst.GetLocalizedString("8382");
                    getCharacterSource = GetCharacterSourceEnum.FirstReserve;
                    // The first card pool is open only while the FirstReserve flag of the chosen
                    // snapshot is set.
                    enableSystem = systemConditionInfo.FirstReserve;
                    errorMessage = LocalizationMGR.Inst.GetLocalizedString("8378");

                    break;
                case 100009: // 赤壁之戰
                    message = LocalizationMGR.Inst.GetLocalizedString("8383");
                    getCharacterSource = GetCharacterSourceEnum.Activities7DayEvent;
                    // The 7-day event source is gated by the NewbieTraining flag, not by a flag
                    // named after the event.
                    enableSystem = systemConditionInfo.NewbieTraining;
                    errorMessage = LocalizationMGR.Inst.GetLocalizedString("8375");

                    break;
            }

            // Copying only happens after the switch, so every path, including an unknown ID,
            // returns a fully populated object.
            getCharacterSourceInfo.Message = message;
            getCharacterSourceInfo.GetCharacterSource = getCharacterSource;
            getCharacterSourceInfo.EnableSystem = enableSystem;
            getCharacterSourceInfo.ErrorMessage = errorMessage;

            return getCharacterSourceInfo;
        }
    }
}
