/*
 * Holds the fixed settings for each level of the melon game. WatermelonLevelData carries a name
 * text id, a target score, a bomb chance and a speed. WatermelonLevelTable serves these by level
 * number, counting from 1, from a static array built through Create.
 */
namespace Utility
{
    /// <summary>
    /// 玩一關用到的參數。
    /// </summary>
    public class WatermelonLevelData
    {
        public int NameId;                                                          //關卡名
        public int Target;                                                          //目標得分
        /// <summary>
        /// A fraction from 0 to 1, compared against a random roll in the simulator and shown as a
        /// rounded percentage.
        /// </summary>
        public float BombRate;                                                      //出現炸彈的機率
        /// <summary>
        /// Divides both the spawn interval and the item life in the simulator, so 1.1 makes both
        /// about 9% shorter.
        /// </summary>
        public float Speed;                                                         //速度倍率

        public WatermelonLevelData()
        {
        }
    }

    /// <summary>
    /// 純資料，不碰 MonoBehaviour。
    /// </summary>
    public static class WatermelonLevelTable
    {
        public static int Count => _levels.Length;

        /// <summary>
        /// Levels are numbered from 1; 0, negatives and anything past Count give null. Example:
        /// level 5 reads index 4, which has target 480 and a 22% bomb chance.
        /// </summary>
        public static WatermelonLevelData Get(int level)
        {
            if (level < 1 || level > _levels.Length)
            {
                return null;
            }
            return _levels[level - 1];
        }

        private static WatermelonLevelData Create(int nameId, int target, float bombRate, float speed)
        {
            return new WatermelonLevelData { NameId = nameId, Target = target, BombRate = bombRate, Speed = speed };
        }

        /// <summary>
        /// Entry order is level order, so the first entry is level 1.
        /// </summary>
        private static readonly WatermelonLevelData[] _levels =
        {
            Create(40131, 500, 0.10f, 1.00f),
            Create(40132, 500, 0.12f, 1.00f),
            Create(40133, 500, 0.18f, 1.00f),
            Create(40134, 510, 0.15f, 1.05f),
            Create(40135, 480, 0.22f, 1.00f),
            Create(40136, 510, 0.16f, 1.08f),
            Create(40137, 510, 0.20f, 1.08f),
            Create(40138, 510, 0.22f, 1.10f),
            Create(40139, 520, 0.20f, 1.10f),
            Create(40140, 490, 0.26f, 1.05f),
            Create(40141, 520, 0.20f, 1.12f),
            Create(40142, 520, 0.22f, 1.12f),
            Create(40143, 500, 0.27f, 1.08f),
            Create(40144, 530, 0.20f, 1.15f),
            Create(40145, 530, 0.24f, 1.15f),
        };
    }
}
