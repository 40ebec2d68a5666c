/*
 * Data for one indicator toggle; ToggleScrollView gives it an ID equal to its page index.
 */
using UnityEngine.UI;

namespace Utility
{
    public class ToggleInfo
    {
        public int ID;
        public ToggleGroup ToggleGroup;

        public ToggleInfo(int id, ToggleGroup toggleGroup)
        {
            ID = id;
            ToggleGroup = toggleGroup;
        }
    }
}
