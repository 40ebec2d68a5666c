// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// One table of a normal match as the server plays it: both sides (the player and a bot), their 4x4 boards
    /// (pos = row*4 + col, row 0 at the bottom), HP, shields, power, release queues and the clock. Its methods
    /// add the table packets they cause to an outbox; callers lock the server state around them.
    /// </summary>
    public class BattleTable
    {
        public const int BoardSize = 16;
        private const int Columns = 4;
        public const string StateMatched = "Matched", StateReady = "Ready", StateFighting = "Fighting", StateEnded = "Ended";
        public const int ResultModeNormal = 0, ResultModeGiveup = 2;
        public const int ResultDefeat = 0, ResultVictory = 1, ResultTie = 2;
        private const int SkillAttack = 10, SkillShield = 21, SkillDodge = 22, SkillReflect = 23;
        /// <summary>CanvasCombo's divisor of the 10^4 scales.</summary>
        private const int StatDivisor = 10000;

        // The SpacConf the table sends and plays by. Nothing pins the real server's values: the drop and cast
        // timings are the tutorial simulator's, the chain line multipliers are guessed in CanvasCombo's 10^4 scale.
        public static readonly int[] DropTime = { 1000, 300 };
        public static readonly int[] SelectDoneDropTime = { 150, 150 };
        public static readonly int[] LineConfig = { 10000, 10000, 11000, 12000, 13000, 14000, 15000, 16000, 17000, 18000, 19000, 20000, 21000, 22000, 23000, 24000 };
        public static readonly int[] InterruptionConfig = { 0, 0, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000, 1100, 1200, 1300, 1400 };
        public static readonly int[] AntiBreakConfig = { 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000, 1100, 1200, 1300, 1400, 1500, 1600 };
        /// <summary>The clock (table|fight TimeArgs) and its one overtime, in ms (guessed: short enough to play out).</summary>
        public const long FightMs = 120000;
        public const long OverTimeMs = 30000;
        /// <summary>A bot (or auto fight) plays a chain this long after its last, plus up to BotJitterMs.</summary>
        public const long BotIntervalMs = 3500, BotJitterMs = 2000;

        public class Card
        {
            public int CardID;
            public int SkillID;
            public int AttributesType;
        }

        public class Release
        {
            public int ReleaseID;
            public int SkillID;
            public int SkillLevel;
            public int SkillType;
            public int Count;
            public long SelectDone;
            public int Attack = -1;
            public int AddHP = -1;
            public int Interrupt;
            public int AntiBreak;
            public int CastTime;
            public int PowerGain;
            public bool IsRunning;
            public long CastEnd;
        }

        public class Side
        {
            public string Account = "";
            public string NickName = "";
            public int PlayerID;
            public int CharacterID;
            public int CharacterLv = 1;
            public int SkinID;
            public int CardID;
            public int Icon;
            public int IconFrame;
            public bool IsBot;
            public bool AutoFight;
            /// <summary>The selected skills with their levels.</summary>
            public List<int[]> Skills = new List<int[]>();
            public int Attack;
            public int Healing;
            public float MaxHP;
            public float HP;
            public float Shield;
            public float TmpShield = -1;
            public int PowerLevel = 1;
            public int PowerPercent;
            public Card[] Board = new Card[BoardSize];
            public List<int> Selection = new List<int>();
            public List<Release> Queue = new List<Release>();
            public int NextReleaseID;
            public int NextCardID;
            public long RefillAt = long.MaxValue;
            public long NextPlay = long.MaxValue;
            public int DamageDealt;
        }

        public readonly SpecData Spec;
        public readonly long RoundID;
        public readonly int SceneID;
        public readonly Side User;
        public readonly Side Bot;
        public string State = StateMatched;
        public long FightEnd;
        public bool InOverTime;
        public int ResultMode;
        /// <summary>The winner once the table ended; null for a tie.</summary>
        public Side Winner;
        private readonly Random _random;

        public BattleTable(SpecData spec, long roundId, int sceneId, Side user, Side bot, Random random)
        {
            Spec = spec;
            RoundID = roundId;
            SceneID = sceneId;
            User = user;
            Bot = bot;
            _random = random;
            foreach (Side s in new[] { user, bot })
            {
                JsonObject lv = spec.Settings("CharactersLvs").FirstOrDefault(x =>
                    (int?)x["CHARACTERS_ID"] == s.CharacterID && (int?)x["LEVEL"] == s.CharacterLv);
                s.Attack = (int?)lv?["ATTACK"] ?? 0;
                s.Healing = (int?)lv?["HEALING"] ?? 0;
                s.MaxHP = s.HP = (int?)lv?["HP"] ?? 1;
            }
        }

        public bool Ended => State == StateEnded;

        public Side Other(Side s) => s == User ? Bot : User;

        #region Rules

        private static bool Adjacent(int a, int b)
        {
            int ra = a / Columns, ca = a % Columns, rb = b / Columns, cb = b % Columns;
            return (ra == rb && Math.Abs(ca - cb) == 1) || (ca == cb && Math.Abs(ra - rb) == 1);
        }

        /// <summary>A chain as the client builds it: distinct occupied cells, the first with a skill, each next one a
        /// 4-neighbour of the one before with the first card's AttributesType. An empty chain is legal (nothing selected).</summary>
        public static bool IsLegalChain(Card[] board, IList<int> posIds)
        {
            for (int i = 0; i < posIds.Count; i++)
            {
                int p = posIds[i];
                if (p < 0 || p >= BoardSize || board[p] == null || posIds.Take(i).Contains(p)) return false;
                if (i == 0 && board[p].SkillID <= 0) return false;
                if (i > 0 && (!Adjacent(posIds[i - 1], p) || board[p].AttributesType != board[posIds[0]].AttributesType)) return false;
            }
            return true;
        }

        /// <summary>A chain is released when it is legal and has at least two cards.</summary>
        public static bool CanRelease(Card[] board, IList<int> posIds) => posIds.Count >= 2 && IsLegalChain(board, posIds);

        private static int Config(int[] config, int count) => config[Math.Clamp(count - 1, 0, config.Length - 1)];

        private JsonObject SkillRow(int skillId, int level) =>
            Spec.Settings("Skills").FirstOrDefault(x => (int?)x["SKILL_ID"] == skillId && (int?)x["SKILL_LEVEL"] == level)
            ?? Spec.Settings("Skills").FirstOrDefault(x => (int?)x["SKILL_ID"] == skillId);

        /// <summary>A release of the side's current selection, valued by the rule of the client's preview (CanvasCombo):
        /// ATTACK (or HEALING) × BASE_VALUE / 10^4 × the line multiplier of the chain length / 10^4.</summary>
        public Release NewRelease(Side s, long now)
        {
            int skillId = s.Board[s.Selection[0]].SkillID;
            int level = s.Skills.FirstOrDefault(x => x[0] == skillId)?[1] ?? 1;
            JsonObject skill = SkillRow(skillId, level);
            int type = (int?)skill?["SKILL_TYPE"] ?? SkillAttack;
            int baseValue = (int?)skill?["BASE_VALUE"] ?? 0;
            int count = s.Selection.Count;
            int line = Config(LineConfig, count);
            var r = new Release
            {
                ReleaseID = ++s.NextReleaseID,
                SkillID = skillId,
                SkillLevel = level,
                SkillType = type,
                Count = count,
                SelectDone = now,
                CastTime = (int?)skill?["CAST_TIME"] ?? 0,
                PowerGain = ((skill?["SELF_ENERGY_FLUCTUATIONS"] as JsonArray)?.FirstOrDefault() is JsonNode g ? (int)g : 0) / 100,
            };
            if (type == SkillAttack)
                r.Attack = s.Attack * baseValue / StatDivisor * line / StatDivisor;
            else
                r.AddHP = s.Healing * baseValue / StatDivisor * line / StatDivisor;
            int interruption = (int?)skill?["INTERRUPTION_VALUE"] ?? 0;
            r.Interrupt = interruption != 0 ? (interruption + Config(InterruptionConfig, count)) / 100 : 0;
            r.AntiBreak = type == SkillDodge || type == SkillReflect ? 0 : (((int?)skill?["ANTI_BREAK_VALUE"] ?? 0) + Config(AntiBreakConfig, count)) / 100;
            return r;
        }

        /// <summary>A new card: two in three carry one of the side's skills (AttributesType 0 for an attack, else 1),
        /// the others are blank with either type.</summary>
        private Card NewCard(Side s)
        {
            var card = new Card { CardID = ++s.NextCardID };
            if (s.Skills.Count > 0 && _random.Next(3) != 0)
            {
                card.SkillID = s.Skills[_random.Next(s.Skills.Count)][0];
                card.AttributesType = (int?)SkillRow(card.SkillID, 1)?["SKILL_TYPE"] == SkillAttack ? 0 : 1;
            }
            else
                card.AttributesType = _random.Next(2);
            return card;
        }

        /// <summary>Fills every empty cell.</summary>
        public void Deal(Side s)
        {
            for (int p = 0; p < BoardSize; p++)
                s.Board[p] ??= NewCard(s);
        }

        /// <summary>Takes the cards off and lets each column fall toward row 0.</summary>
        public static void RemoveCards(Card[] board, IList<int> posIds)
        {
            foreach (int p in posIds) board[p] = null;
            for (int col = 0; col < Columns; col++)
            {
                var kept = Enumerable.Range(0, BoardSize / Columns).Select(row => board[row * Columns + col]).Where(c => c != null).ToList();
                for (int row = 0; row < BoardSize / Columns; row++)
                    board[row * Columns + col] = row < kept.Count ? kept[row] : null;
            }
        }

        /// <summary>The longest legal chain (up to five cards) on a board, or null when it has none of two or more.</summary>
        public static List<int> FindChain(Card[] board)
        {
            List<int> best = null;
            void Walk(List<int> chain)
            {
                if (chain.Count >= 2 && (best == null || chain.Count > best.Count)) best = new List<int>(chain);
                if (chain.Count == 5) return;
                for (int p = 0; p < BoardSize; p++)
                {
                    chain.Add(p);
                    if (IsLegalChain(board, chain)) Walk(chain);
                    chain.RemoveAt(chain.Count - 1);
                }
            }
            for (int p = 0; p < BoardSize; p++)
                if (board[p] != null && board[p].SkillID > 0) Walk(new List<int> { p });
            return best;
        }

        #endregion

        #region Play

        /// <summary>Starts the clock and deals both boards (table|fight).</summary>
        public JsonObject Fight(long now)
        {
            State = StateFighting;
            FightEnd = now + FightMs;
            Deal(User);
            Deal(Bot);
            Bot.NextPlay = now + BotIntervalMs + _random.Next((int)BotJitterMs);
            var fight = Packet("fight", CardInfo(User, "Add", null, now), CardInfo(Bot, "Add", null, now));
            fight["TimeArgs"] = Times(now, FightMs);
            fight["OverTimeArgs"] = new JsonArray(Times(FightEnd, OverTimeMs));
            return fight;
        }

        /// <summary>Replaces the side's selection with a legal chain; false (nothing changes) for an illegal one.</summary>
        public bool Select(Side s, IList<int> posIds, List<JsonObject> outbox, string method)
        {
            if (State != StateFighting || !IsLegalChain(s.Board, posIds)) return false;
            s.Selection = posIds.ToList();
            var player = new JsonObject { ["Account"] = s.Account, ["PosIDs"] = Ints(s.Selection) };
            outbox.Add(Packet(method, player));
            return true;
        }

        /// <summary>Queues the selected chain (at least two cards) as a release, takes its cards off and starts casting
        /// when nothing else is; false when the selection cannot be released.</summary>
        public bool ReleaseSelection(Side s, long now, List<JsonObject> outbox)
        {
            if (State != StateFighting || !CanRelease(s.Board, s.Selection)) return false;
            s.Queue.Add(NewRelease(s, now));
            outbox.Add(Waitting(s));
            var removed = s.Selection;
            s.Selection = new List<int>();
            RemoveCards(s.Board, removed);
            s.RefillAt = now + DropTime[0];
            outbox.Add(Packet("cardInfo", CardInfo(s, "Delete", removed, now)));
            StartNext(s, now, outbox);
            return true;
        }

        private void StartNext(Side s, long now, List<JsonObject> outbox)
        {
            Release head = s.Queue.FirstOrDefault();
            if (head == null || head.IsRunning) return;
            head.IsRunning = true;
            head.CastEnd = now + head.CastTime;
            outbox.Add(Waitting(s));
            outbox.Add(Packet("skillProgres", new JsonObject
            {
                ["Account"] = s.Account,
                ["SkillProgres"] = new JsonObject
                {
                    ["ReleaseID"] = head.ReleaseID,
                    ["SkillID"] = head.SkillID,
                    ["SkillLevel"] = head.SkillLevel,
                    ["DebuffID"] = new JsonArray(),
                    ["AttributesType"] = head.SkillType == SkillAttack ? 0 : 1,
                    ["TimeArgs"] = Times(now, head.CastTime),
                },
            }));
        }

        /// <summary>Runs the clock: refills, cast ends (release and hit), bot plays and the time-out. Returns true once
        /// the table has ended.</summary>
        public bool Tick(long now, List<JsonObject> outbox)
        {
            if (State != StateFighting) return Ended;
            foreach (Side s in new[] { User, Bot })
            {
                if (now >= s.RefillAt)
                {
                    s.RefillAt = long.MaxValue;
                    Deal(s);
                    outbox.Add(Packet("cardInfo", CardInfo(s, "Add", null, now)));
                }
                Release head = s.Queue.FirstOrDefault();
                if (head != null && head.IsRunning && now >= head.CastEnd)
                {
                    Cast(s, head, now, outbox);
                    if (Ended) return true;
                }
                if ((s.IsBot || s.AutoFight) && now >= s.NextPlay)
                {
                    s.NextPlay = now + BotIntervalMs + _random.Next((int)BotJitterMs);
                    List<int> chain = FindChain(s.Board);
                    if (chain != null && Select(s, chain, outbox, "selectCard"))
                        ReleaseSelection(s, now, outbox);
                }
            }
            if (now >= FightEnd)
            {
                float user = User.HP / User.MaxHP, bot = Bot.HP / Bot.MaxHP;
                if (user == bot && !InOverTime)
                {
                    InOverTime = true;
                    FightEnd += OverTimeMs;
                    var overTime = Packet("overTime");
                    overTime["OverTimeCount"] = 1;
                    outbox.Add(overTime);
                }
                else
                    End(ResultModeNormal, user == bot ? null : user > bot ? User : Bot);
            }
            return Ended;
        }

        /// <summary>The cast of the head release ends: skillRelease with the power it adds, then its hit.</summary>
        private void Cast(Side s, Release r, long now, List<JsonObject> outbox)
        {
            int beforeLevel = s.PowerLevel, beforePercent = s.PowerPercent;
            s.PowerPercent += r.PowerGain;
            if (s.PowerPercent > 100 && s.PowerLevel < 4)
            {
                s.PowerPercent -= 100;
                s.PowerLevel++;
            }
            s.PowerPercent = Math.Min(s.PowerPercent, 100);
            outbox.Add(Packet("skillRelease", new JsonObject
            {
                ["Account"] = s.Account,
                ["State"] = "Success",
                ["SkillRelease"] = new JsonObject
                {
                    ["ReleaseID"] = r.ReleaseID,
                    ["SkillID"] = r.SkillID,
                    ["SkillLevel"] = r.SkillLevel,
                    ["HitMaxCount"] = 1,
                    ["BeforePowerLevel"] = beforeLevel,
                    ["BeforePowerPercent"] = beforePercent,
                    ["AffterPowerLevel"] = s.PowerLevel,
                    ["AffterPowerPercent"] = s.PowerPercent,
                    ["TimeArgs"] = Times(now, 0),
                    ["FlyTimeArgs"] = new JsonArray(),
                    ["HitTimeArgs"] = new JsonArray(new JsonArray(now, 0, now, now)),
                },
            }));
            s.Queue.Remove(r);
            Hit(s, r, now, outbox);
            outbox.Add(Waitting(s));
            if (!Ended) StartNext(s, now, outbox);
        }

        /// <summary>The hit of a release: an attack wears the target's temporary shield, then its shield, then its HP, and
        /// breaks the target's running cast when its interruption is above that cast's anti-break; a heal raises the caster's
        /// HP up to its max, a shield skill its shield, a dodge or reflect sets its temporary shield. HP 0 ends the table.</summary>
        public void Hit(Side s, Release r, long now, List<JsonObject> outbox)
        {
            Side target = r.SkillType == SkillAttack ? Other(s) : s;
            var result = new JsonObject
            {
                ["BeforeMaxHP"] = target.MaxHP,
                ["BeforeHP"] = target.HP,
                ["BeforeShield"] = target.Shield,
                ["BeforeTmpShield"] = target.TmpShield,
                ["BeforePowerLevel"] = target.PowerLevel,
                ["BeforePowerPercent"] = target.PowerPercent,
            };
            string mode;
            switch (r.SkillType)
            {
                case SkillAttack:
                    mode = "Damage";
                    float damage = r.Attack;
                    if (target.TmpShield > 0)
                    {
                        float absorbed = Math.Min(target.TmpShield, damage);
                        target.TmpShield = target.TmpShield - absorbed > 0 ? target.TmpShield - absorbed : -1;
                        damage -= absorbed;
                    }
                    float fromShield = Math.Min(target.Shield, damage);
                    target.Shield -= fromShield;
                    target.HP = Math.Max(0, target.HP - (damage - fromShield));
                    s.DamageDealt += r.Attack;
                    break;
                case SkillShield:
                    mode = "Increase";
                    target.Shield += r.AddHP;
                    break;
                case SkillDodge:
                case SkillReflect:
                    mode = "TmpShield";
                    target.TmpShield = r.AddHP;
                    break;
                default:
                    mode = "Increase";
                    target.HP = Math.Min(target.MaxHP, target.HP + r.AddHP);
                    break;
            }
            result["AffterMaxHP"] = target.MaxHP;
            result["AffterHP"] = target.HP;
            result["AffterShield"] = target.Shield;
            result["AffterTmpShield"] = target.TmpShield;
            result["AffterPowerLevel"] = target.PowerLevel;
            result["AffterPowerPercent"] = target.PowerPercent;
            outbox.Add(Packet("hit", new JsonObject
            {
                ["Account"] = target.Account,
                ["HitMode"] = mode,
                ["HitStatus"] = -1,
                ["SkillHit"] = new JsonObject
                {
                    ["SkillID"] = r.SkillID,
                    ["BuffID"] = -1,
                    ["ReleaseID"] = r.ReleaseID,
                    ["SkillLevel"] = r.SkillLevel,
                    ["HitNumber"] = 1,
                    ["HitIsEnd"] = true,
                    ["ReleaseAccount"] = s.Account,
                    ["TimeArgs"] = Times(now, 0),
                    ["TotalTimeArgs"] = Times(now, 0),
                    ["HitResult"] = new JsonArray(result),
                },
            }));
            if (target.HP <= 0)
            {
                End(ResultModeNormal, s);
                return;
            }
            Release running = target.Queue.FirstOrDefault();
            if (target != s && running != null && running.IsRunning && r.Interrupt > running.AntiBreak)
            {
                Break(target, new[] { running }, "HitBreak", now, outbox);
            }
        }

        /// <summary>The side takes back releases of its queue (its weapon's cancel): each is broken with "UserCancel".</summary>
        public void CancelReleases(Side s, IList<int> releaseIds, long now, List<JsonObject> outbox) =>
            Break(s, s.Queue.Where(x => releaseIds.Contains(x.ReleaseID)).ToList(), "UserCancel", now, outbox);

        /// <summary>Takes releases off the side's queue (table|skillBreak each), then its queue and next cast.</summary>
        private void Break(Side s, IList<Release> releases, string breakType, long now, List<JsonObject> outbox)
        {
            foreach (Release r in releases)
            {
                s.Queue.Remove(r);
                outbox.Add(Packet("skillBreak", new JsonObject
                {
                    ["Account"] = s.Account,
                    ["BreakType"] = breakType,
                    ["RemoveReleaseID"] = r.ReleaseID,
                    ["SkillID"] = r.SkillID,
                }));
            }
            outbox.Add(Waitting(s));
            StartNext(s, now, outbox);
        }

        /// <summary>Ends the table; a give-up makes the other side the winner.</summary>
        public void End(int resultMode, Side winner)
        {
            State = StateEnded;
            ResultMode = resultMode;
            Winner = winner;
        }

        public int ResultTypeOf(Side s) => Winner == null ? ResultTie : Winner == s ? ResultVictory : ResultDefeat;

        #endregion

        #region Packets

        public static JsonArray Times(long start, long duration) => new JsonArray(start, duration, start + duration);

        private static JsonArray Ints(IEnumerable<int> ids) => new JsonArray(ids.Select(x => (JsonNode)x).ToArray());

        /// <summary>A table push: {t:"table", m, e, ErrString, Players}.</summary>
        public static JsonObject Packet(string m, params JsonObject[] players) => new JsonObject
        {
            ["t"] = "table",
            ["m"] = m,
            ["e"] = 0,
            ["ErrString"] = "",
            ["Players"] = new JsonArray(players.Select(p => (JsonNode)p).ToArray()),
        };

        /// <summary>The side's whole board after a change, with the cells taken off and the next drop's countdown.</summary>
        public static JsonObject CardInfo(Side s, string modeState, IList<int> removed, long now)
        {
            var cards = new JsonArray();
            for (int p = 0; p < BoardSize; p++)
            {
                Card c = s.Board[p];
                if (c == null) continue;
                cards.Add(new JsonObject
                {
                    ["PosID"] = p,
                    ["CardID"] = c.CardID,
                    ["SkillID"] = c.SkillID,
                    ["AttributesType"] = c.AttributesType,
                    ["TimeArgs"] = new JsonArray(0, 0, 0),
                    ["Status"] = new JsonArray(),
                    ["ReleaseBuffID"] = 0,
                });
            }
            return new JsonObject
            {
                ["Account"] = s.Account,
                ["ModeState"] = modeState,
                ["CardInfo"] = cards,
                ["RemovePosIDs"] = Ints(removed ?? new List<int>()),
                ["ChangePosIDs"] = new JsonArray(),
                ["DropCountdownTimeArgs"] = Times(now, DropTime[0]),
            };
        }

        /// <summary>The side's release queue (table|skillWaittingRelease).</summary>
        public static JsonObject Waitting(Side s) => Packet("skillWaittingRelease", new JsonObject
        {
            ["Account"] = s.Account,
            ["WaittingRelease"] = new JsonArray(s.Queue.Select(r => (JsonNode)new JsonObject
            {
                ["ReleaseID"] = r.ReleaseID,
                ["SkillID"] = new JsonArray(r.SkillID, r.Count, r.SkillLevel),
                ["SelectCount"] = r.Count,
                ["SelectDoneTimeUnix"] = r.SelectDone,
                ["PlayerID"] = s.PlayerID,
                ["Attack"] = r.Attack,
                ["AddHP"] = r.AddHP,
                ["AntiBreak"] = r.AntiBreak,
                // [the hit's interruption, a channelling hit's] as CanvasWeapon reads them; no spec skill channels.
                ["InterruptionValue"] = new JsonArray(r.Interrupt, 0),
                ["IsRunning"] = r.IsRunning,
                ["IsProgresEnd"] = false,
            }).ToArray()),
        });

        /// <summary>A side as table|init lists it.</summary>
        public static JsonObject InitPlayer(Side s) => new JsonObject
        {
            ["Account"] = s.Account,
            ["AvatarUrl"] = "",
            ["NickName"] = s.NickName,
            ["PlayerID"] = s.PlayerID,
            ["CharacterID"] = s.CharacterID,
            ["CharacterRank"] = 1,
            ["CharacterLv"] = s.CharacterLv,
            ["CharacterSkinID"] = s.SkinID,
            ["CharacterCardID"] = s.CardID,
            ["Icon"] = s.Icon,
            ["IconFrame"] = s.IconFrame,
            ["HP"] = s.HP,
            ["Shield"] = s.Shield,
            ["TmpShield"] = s.TmpShield,
            ["PowerLevel"] = s.PowerLevel,
            ["PowerPercent"] = s.PowerPercent,
            ["SkillIDs"] = new JsonArray(s.Skills.Select(x => (JsonNode)new JsonArray(x[0], x[1])).ToArray()),
            ["WaittingRelease"] = new JsonArray(),
            ["CardInfo"] = new JsonArray(),
        };

        #endregion
    }
}
