/*
 * Plain data holders describe a slot board: a snapshot with counts plus lists of cells and rows,
 * each cell or row carrying IDs, text and a rarity. A serializable skin then turns a rarity into
 * the matching sprite or text colour. Nothing here fills or reads these objects; callers populate
 * the lists and pick art through the skin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lobby
{
    public class SocietiesSlotCell
    {
        public SocietiesSlotCellState State;
        public long OrderID;
        public long SkillID;
        public int NeedClubLevel;
        public SocietiesSkillRarity Rarity;
        /// <summary>
        /// Main and Sub start as empty strings rather than null, so text can be read before a value
        /// is assigned.
        /// </summary>
        public string Main = string.Empty;
        public string Sub = string.Empty;
    }

    public class SocietiesSlotRow
    {
        public long OrderID;
        public long WantSkillID;
        public string Want = string.Empty;
        /// <summary>
        /// The list is readonly, so its reference never changes; offers are added to or cleared
        /// from this same instance.
        /// </summary>
        public readonly List<long> OfferSkillIDs = new List<long>();
        public string Countdown = string.Empty;
        public SocietiesSkillRarity Rarity;
    }

    public class SocietiesSlotBoardSnapshot
    {
        public int Used;
        public int SlotMax;
        public int LockedCount;
        /// <summary>
        /// Cells and Rows are readonly lists, so a snapshot is filled with Add and emptied with
        /// Clear rather than by swapping lists.
        /// </summary>
        public readonly List<SocietiesSlotCell> Cells = new List<SocietiesSlotCell>();
        public readonly List<SocietiesSlotRow> Rows = new List<SocietiesSlotRow>();
    }

    /// <summary>
    /// Serializable lets Unity save and edit these sprite fields when the skin is a field of a
    /// serialized object.
    /// </summary>
    [System.Serializable]
    public class SocietiesExchangeSkin
    {
        public Sprite SlotFilled;
        public Sprite SlotEmpty;
        public Sprite SkillBoxR;
        public Sprite SkillBoxSR;
        public Sprite SkillBoxSSR;
        public Sprite StepOn;
        public Sprite StepOff;
        public Sprite StepNoOn;
        public Sprite StepNoOff;
        public Sprite RarityBarR;
        public Sprite RarityBarSR;
        public Sprite RarityBarSSR;
        public Sprite TicketR;
        public Sprite TicketSR;
        public Sprite TicketSSR;
        public Sprite TakeRowIdle;
        public Sprite TakeRowPicked;
        public Sprite TakeCheckOff;
        public Sprite SlotUpChipOpen;
        public Sprite SlotUpChipNext;
        public Sprite SlotUpChipLocked;
        public Sprite SlotUpRowReady;
        public Sprite SlotUpRowLocked;

        /// <summary>
        /// Only SR and SSR have their own case, so R and any other rarity value fall to the default
        /// and get the R sprite; RarityBar and Ticket follow the same rule.
        /// </summary>
        public Sprite SkillBox(SocietiesSkillRarity rarity)
        {
            switch (rarity)
            {
                case SocietiesSkillRarity.SR: return SkillBoxSR;
                case SocietiesSkillRarity.SSR: return SkillBoxSSR;
                default: return SkillBoxR;
            }
        }

        public Sprite RarityBar(SocietiesSkillRarity rarity)
        {
            switch (rarity)
            {
                case SocietiesSkillRarity.SR: return RarityBarSR;
                case SocietiesSkillRarity.SSR: return RarityBarSSR;
                default: return RarityBarR;
            }
        }

        public Sprite Ticket(SocietiesSkillRarity rarity)
        {
            switch (rarity)
            {
                case SocietiesSkillRarity.SR: return TicketSR;
                case SocietiesSkillRarity.SSR: return TicketSSR;
                default: return TicketR;
            }
        }

        /// <summary>
        /// Color32 converts to Color by dividing each channel by 255, so the default (42, 113, 133,
        /// 255) becomes about (0.165, 0.443, 0.522, 1).
        /// </summary>
        public static Color RarityText(SocietiesSkillRarity rarity)
        {
            switch (rarity)
            {
                case SocietiesSkillRarity.SR: return new Color32(111, 77, 145, 255);
                case SocietiesSkillRarity.SSR: return new Color32(134, 95, 34, 255);
                default: return new Color32(42, 113, 133, 255);
            }
        }

        /// <summary>
        /// As with RarityText, any rarity other than SR or SSR falls back to the R chip colour.
        /// </summary>
        public static Color RarityChip(SocietiesSkillRarity rarity)
        {
            switch (rarity)
            {
                case SocietiesSkillRarity.SR: return new Color32(221, 208, 236, 255);
                case SocietiesSkillRarity.SSR: return new Color32(239, 217, 157, 255);
                default: return new Color32(183, 220, 229, 255);
            }
        }
    }
}
