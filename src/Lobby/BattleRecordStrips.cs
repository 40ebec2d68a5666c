/*
 * Maps a character id to a strip sprite from the left or right inspector array, with
 * FIRST_CHARACTER_ID at index 0.
 */
using UnityEngine;

namespace Lobby
{
    /// <summary>
    /// 戰績角色長條圖組：左側組與右側組，
    /// 依角色 id 自 FIRST_CHARACTER_ID 起依序對應。
    /// </summary>
    public class BattleRecordStrips : MonoBehaviour
    {
        #region Constants

        private const int FIRST_CHARACTER_ID = 100001;

        #endregion

        #region Inspector

        [SerializeField] private Sprite[] _left;
        [SerializeField] private Sprite[] _right;

        #endregion

        #region Public

        /// <param name="rightSide">true = 取右側組；false = 取左側組</param>
        public Sprite Get(int characterId, bool rightSide)
        {
            var arr = rightSide ? _right : _left;
            // Example: id 100003 gives index 2, the third sprite. An id below 100001 or past the
            // array's end, or a null array, returns null.
            var index = characterId - FIRST_CHARACTER_ID;
            if (arr == null || index < 0 || index >= arr.Length) return null;
            return arr[index];
        }

        #endregion
    }
}
