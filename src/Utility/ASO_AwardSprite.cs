/*
 * An editor-creatable ScriptableObject asset holding award entries, each linking an award ID and
 * name key to an icon sprite and a prize category.
 */
using System;
using UnityEngine;

namespace Utility
{
    [CreateAssetMenu(fileName = "AwardObject", menuName = "ScriptableObject/Award", order = 1)]
    public class AwardObject : ScriptableObject
    {
        public AwardItem[] m_Data;
    }

    [Serializable]
    public class AwardItem
    {
        public int AwardID;
        public string ID_NAME;
        public Sprite ICON;
        public PrizeType.PrizeTypeCategory PrizeTypeCategory;
    }
}
