/*
 * Holds one wave's damage and character name; the name defaults to an empty string.
 */
namespace Lobby
{

    /// <summary>戰鬥波次傷害資料</summary>
    public class SocietiesBossWave
    {
        public int Index;
        public long Damage;
        public string CharacterName = string.Empty;
    }
}
