namespace Utility
{
    /// <summary>
    /// 職業皮膚 ScrollView 資料
    /// </summary>
    public class SkinItemData
    {
        /// <summary>
        /// 名稱
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// 角色ID
        /// </summary>
        public int CharacterID { get; }

        /// <summary>
        /// 皮膚ID
        /// </summary>
        public int SkinID { get; }

        /// <summary>
        /// 是否已擁有
        /// </summary>
        public bool Having { get; }

        /// <summary>
        /// 建構
        /// </summary>
        /// <param name="message">名稱</param>
        /// <param name="having">是否已擁有</param>
        /// <param name="characterID">角色ID</param>
        /// <param name="skinID">皮膚ID</param>
        public SkinItemData(string message, bool having, int characterID, int skinID)
        {
            // Values are fixed at construction; a change in ownership needs a new item.
            Message = message;
            Having = having;
            CharacterID = characterID;
            SkinID = skinID;
        }
    }
}
