/*
 * Pairs a menu type, cast from an int index, with its icon sprite.
 */
using UnityEngine;

namespace Utility
{
    public class MenuItem
    {
        public MenuItemType ItemType;
        public Sprite sprite_Icon;

        public MenuItem(int type, Sprite sprite)
        {
            ItemType = (MenuItemType)type;
            sprite_Icon = sprite;
        }
    }
}
