/*
 * Keeps the pin board's rules apart from the view. The constructor copies each zone's starting
 * items from the level data into editable lists. Pull opens one pin, then Flow carries everything
 * except the hero from zone to zone along open pins, calling Resolve on each zone it fills. After
 * the flow, Pull checks for a clear (hero and gold in one zone, no bots left) or for a stuck board
 * once every pin is open, and records the result in IsOver and FailReason. The view only reads
 * Zones, Pins, BotCount, HasGold and HeroDown, and calls Pull.
 */
using System.Collections.Generic;
using System.Linq;

namespace Utility
{
    /// <summary>拔一根插銷的結果。</summary>
    public enum PullPinOutcome
    {
        /// <summary>已經結束，或插銷已經開過。</summary>
        Ignored,

        /// <summary>還沒結束。</summary>
        Continue,

        /// <summary>過關。</summary>
        Clear,

        /// <summary>失敗，理由在 FailReason。</summary>
        Fail
    }

    /// <summary>
    /// 插銷板的狀態與規則：拔掉插銷後，肚子裡除了霜燄以外的東西
    /// 沿著已開的插銷一區一區往下流，每流進一區就結算一次。
    /// </summary>
    public class PullPinBoard
    {
        /// <summary>
        /// Fail reasons returned by Resolve and Pull; they are shown to the player and passed in
        /// the fail result.
        /// </summary>
        public static string ReasonHeroBurned => ThemeSeasonEvents.Msg(40405, "霜燄被熔岩燙到了");
        public static string ReasonGoldBurned => ThemeSeasonEvents.Msg(40406, "零件箱被熔岩燒掉了");
        public static string ReasonHeroHit => ThemeSeasonEvents.Msg(40407, "霜燄被故障機器人撞倒了");
        public static string ReasonStuckBots => ThemeSeasonEvents.Msg(40408, "卡住了：還有機器人沒停機");
        public static string ReasonStuckGold => ThemeSeasonEvents.Msg(40409, "卡住了：零件箱到不了霜燄身邊");

        /// <summary>這場的關卡資料。</summary>
        public PullPinLevelData Level { get; }

        /// <summary>所有區域。</summary>
        public List<Zone> Zones { get; }

        /// <summary>所有橫向插銷。</summary>
        public List<Pin> Pins { get; }

        /// <summary>這場已過關或結束。</summary>
        public bool IsOver { get; private set; }

        /// <summary>霜燄是否倒下了。</summary>
        public bool HeroDown { get; private set; }
        /// <summary>目前場上機器人的數量。</summary>
        public int BotCount => Zones.Sum(z => z.Items.Count(t => t == PullPinItem.Ghost));

        /// <summary>目前場上有沒有零件箱。</summary>
        public bool HasGold => Zones.Any(z => z.Items.Contains(PullPinItem.Gold));

        /// <summary>已拆插銷的順序。</summary>
        public List<string> PullOrder { get; } = new List<string>();

        /// <summary>失敗時的理由。</summary>
        public string FailReason { get; private set; } = string.Empty;

        public PullPinBoard(PullPinLevelData level)
        {
            Level = level;
            // Items are copied into new lists, so play never changes the level data and each new
            // board starts from the same layout.
            Zones = level.Zones
                .Select(z => new Zone { Data = z, Items = new List<PullPinItem>(z.Items) })
                .ToList();
            Pins = level.Pins
                .Select(p => new Pin { Data = p })
                .ToList();
        }

        /// <summary>依 Id 找區域。</summary>
        public Zone FindZone(string id)
        {
            return Zones.Find(z => z.Data.Id == id);
        }

        /// <summary>依 Id 找插銷。</summary>
        public Pin FindPin(string id)
        {
            return Pins.Find(p => p.Data.Id == id);
        }

        /// <summary>拔掉插銷並回傳結果。</summary>
        public PullPinOutcome Pull(string pinId)
        {
            // A finished board ignores further pulls; an unknown or already open pin is ignored
            // too and is not recorded.
            if (IsOver)
            {
                return PullPinOutcome.Ignored;
            }

            Pin pin = FindPin(pinId);
            if (pin == null || pin.Open)
            {
                return PullPinOutcome.Ignored;
            }

            pin.Open = true;
            // Only accepted pulls are recorded, in the order made.
            PullOrder.Add(pinId);

            // The flow starts at the opened pin's From zone, but at each zone it follows whichever
            // open pin leaving that zone comes first in Pins.
            string reason = Flow(pin.Data.From);

            if (reason == null)
            {
                // A clear needs the hero and gold in the same zone and no bot anywhere; it is
                // checked only when the flow produced no fail.
                bool heroWon = Zones.Any(z => z.Items.Contains(PullPinItem.Hero) && z.Items.Contains(PullPinItem.Gold));
                if (heroWon && BotCount == 0)
                {
                    IsOver = true;
                    return PullPinOutcome.Clear;
                }

                // With every pin open nothing more can move, so an uncleared board fails: if gold
                // is beside the hero, bots remain; otherwise gold is not beside the hero.
                if (Pins.All(p => p.Open))
                {
                    reason = heroWon ? ReasonStuckBots : ReasonStuckGold;
                }
            }

            if (reason == null)
            {
                return PullPinOutcome.Continue;
            }

            IsOver = true;
            FailReason = reason;
            return PullPinOutcome.Fail;
        }

        /// <summary>
        /// 從這一區順著已開的插銷一路往下流，直到沒有出口、沒東西可流，
        /// 或某一區結算出失敗理由。
        /// </summary>
        private string Flow(string fromId)
        {
            string current = fromId;
            while (true)
            {
                Zone source = FindZone(current);
                // Items flow on only through an open pin leaving the current zone; the first such
                // pin in Pins order is taken.
                Pin next = Pins.Find(p => p.Open && p.Data.From == current);
                if (source == null || next == null)
                {
                    return null;
                }

                // The hero never flows; everything else (liquids, gold and bots) moves together.
                List<PullPinItem> moved = source.Items.Where(t => t != PullPinItem.Hero).ToList();
                // An empty zone ends the flow, so pulling a pin under nothing moves no items.
                if (moved.Count == 0)
                {
                    return null;
                }

                source.Items.RemoveAll(t => t != PullPinItem.Hero);

                Zone to = FindZone(next.Data.To);
                if (to == null)
                {
                    return null;
                }

                // Moved items are appended, and the target zone is resolved before the flow
                // continues; a fail stops the chain with the items already moved.
                to.Items.AddRange(moved);
                string reason = Resolve(to);
                if (reason != null)
                {
                    return reason;
                }

                // Continues from the target zone, so a chain of open pins carries items down
                // several zones in one pull.
                current = next.Data.To;
            }
        }

        /// <summary>
        /// 結算一區裡的東西：熔岩遇水變成石頭；熔岩燒到霜燄或零件箱就失敗，
        /// 否則機器人被熔岩吞掉；機器人撞到霜燄也失敗。
        /// </summary>
        private string Resolve(Zone zone)
        {
            List<PullPinItem> items = zone.Items;

            // Lava and water cancel out completely, whatever their counts, leaving one stone at
            // the front; for example, [Ghost, Lava, Water] becomes [Stone, Ghost].
            if (items.Contains(PullPinItem.Lava) && items.Contains(PullPinItem.Water))
            {
                items.RemoveAll(t => t == PullPinItem.Lava || t == PullPinItem.Water);
                if (!items.Contains(PullPinItem.Stone))
                {
                    items.Insert(0, PullPinItem.Stone);
                }
            }

            // The hero is checked before gold, so a zone holding both reports the hero as burned.
            if (items.Contains(PullPinItem.Lava))
            {
                if (items.Contains(PullPinItem.Hero))
                {
                    HeroDown = true;
                    return ReasonHeroBurned;
                }

                if (items.Contains(PullPinItem.Gold))
                {
                    items.RemoveAll(t => t == PullPinItem.Gold);
                    return ReasonGoldBurned;
                }

                // With no hero or gold present, lava swallows every bot in the zone and the lava
                // stays.
                items.RemoveAll(t => t == PullPinItem.Ghost);
            }

            // A bot only hits the hero if lava did not swallow it first.
            if (items.Contains(PullPinItem.Ghost) && items.Contains(PullPinItem.Hero))
            {
                HeroDown = true;
                return ReasonHeroHit;
            }

            return null;
        }

        public class Zone
        {
            public PullPinZoneData Data;      // 關卡資料裡的區域
            public List<PullPinItem> Items;   // 區域裡現在有的東西
        }

        public class Pin
        {
            public PullPinPinData Data;      // 關卡資料裡的插銷
            public bool Open;                // 已被玩家拆開
        }
    }
}
