/*
 * Maps a fixed set of monster skin IDs to skin names and to a shared base skin ID;
 * GameData.MonsterSkin calls MonsterSkin with the enemy's skin ID.
 */
using Utility;
using Utility.Singleton;

namespace Utility
{
    public class MonsterSkinConfig : Singleton<MonsterSkinConfig>
    {
        public string MonsterSkin(int skinID)
        {
            // Any ID outside the listed cases, including 0, yields "default"; 190201 and 190202
            // share one name.
            string skin = "default";
            switch (skinID)
            {
                case 190201: case 190202:
                    skin = "190201_base";
                    break;

                case 190203:
                    skin = "190201_def";
                    break;

                case 190204:
                    skin = "190201_speed";
                    break;

                case 190205:
                    skin = "190201_hybrid";
                    break;
            }

            return skin;
        }

        public int ChangedMonsterSkinID(int skinID)
        {
            // IDs 190201 to 190205 collapse to 190201; any other ID is returned unchanged.
            int defaultSkinID = skinID;

            switch (skinID)
            {
                case 190201: case 190202: case 190203: case 190204: case 190205:
                    defaultSkinID = 190201;
                    break;
            }

            return defaultSkinID;
        }
    }
}
