using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Utility.Extensions
{
    /// <summary>
    /// 整數擴展類 - 提供常用的整數操作方法
    /// </summary>
    public static class IntExtensions
    {
        /// <summary>
        /// 從整數的末尾開始起算，取指定位數的數字
        /// </summary>
        /// <param name="number">要處理的整數</param>
        /// <param name="position">要取得的位數（從 1 開始計算）</param>
        /// <returns>指定位數的數字，若位數超出範圍則返回 -1</returns>
        public static int GetDigitFromEnd(this int number, int position)
        {
            // Digits count from the right. For 4728, position 1 gives 8, position 3 gives 7, and
            // position 5 gives -1. A real digit is 0 to 9, so -1 cannot be mistaken for one.
            string numberString = number.ToString();
            // 如果位數超出範圍，返回 -1 表示無效
            if (position > numberString.Length)
                return -1;

            // 從字串的末尾開始取得指定位置的字符並轉回數字
            return int.Parse(numberString[numberString.Length - position].ToString());
        }
    }
}
