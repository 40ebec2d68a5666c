/*
 * Defines the serializable data shapes for one side's match snapshot: card slots, hit results and
 * post-match rewards. It also holds string and integer code tables used alongside them. CardInfo
 * keeps a per-slot list of CardCondition entries, each pairing a buff release ID with a PosState
 * mode, and its methods add, drop or reconcile those entries in place. Player carries the full
 * state for one side, including raw PosStateObj groups that GetPosStateList flattens once into
 * PosStateInfo rows and then caches. FindNormalPassTicket consults the pass ticket table
 * singleton, so that table must be loaded before it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;
using Weapon;

namespace Utility
{
    /// <summary>
    /// One status entry on a card slot: the buff release that placed it and a StatusMode value
    /// stored as an int.
    /// </summary>
    [Serializable]
    public class CardCondition
    {
        public int BuffReleaseID;
        public int PosState;
    }
    /// <summary>
    /// State of one card position; PosID starts at -1 until data sets it, so an unfilled entry
    /// differs from slot 0.
    /// </summary>
    [Serializable]
    public class CardInfo
    {
        public int PosID = -1;
        public int CardID;
        public int SkillID;
        public int AttributesType;
        public int ReleaseBuffID;
        public List<long> TimeArgs = new List<long>();
        public List<CardCondition> Status = new List<CardCondition>();
        public List<int> ActivityIDs = new List<int>();

        /// <summary>
        /// True for both a null and an empty Status list; a list holding only null entries still
        /// counts as not normal.
        /// </summary>
        public bool IsNormal
        {
            get { return Status == null || Status.Count == 0; }
        }

        /// <summary>
        /// Null entries are skipped; true as soon as any entry's PosState equals the mode, whatever
        /// its release ID.
        /// </summary>
        public bool Has(StatusMode mode)
        {
            if (Status == null)
            {
                return false;
            }
            for (int i = 0; i < Status.Count; i++)
            {
                if (Status[i] != null && Status[i].PosState == (int)mode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans from the end and stops at the first match, so if a release ID appears twice only
        /// the later entry is removed before true is returned; a second call drops the other.
        /// </summary>
        public bool Remove(int buffReleaseID)
        {
            if (Status == null)
            {
                return false;
            }
            for (int i = Status.Count - 1; i >= 0; i--)
            {
                if (Status[i] != null && Status[i].BuffReleaseID == buffReleaseID)
                {
                    Status.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reconciles entries of one mode against keepReleaseIDs: entries of that mode not in the
        /// list are removed, missing IDs are appended, and entries of other modes stay. Example:
        /// Status (5,m),(6,m),(7,x) with keep [6,8] ends as (6,m),(7,x),(8,m). A null keep list
        /// clears every entry of the mode.
        /// </summary>
        public void SyncStatus(StatusMode mode, List<int> keepReleaseIDs)
        {
            if (Status == null)
            {
                Status = new List<CardCondition>();
            }
            // Walks backwards so RemoveAt does not shift entries still to be visited; null entries
            // of any mode are dropped here too.
            for (int i = Status.Count - 1; i >= 0; i--)
            {
                CardCondition value = Status[i];
                if (value == null)
                {
                    Status.RemoveAt(i);
                    continue;
                }
                if (value.PosState == (int)mode &&
                    (keepReleaseIDs == null || !keepReleaseIDs.Contains(value.BuffReleaseID)))
                {
                    Status.RemoveAt(i);
                }
            }
            if (keepReleaseIDs == null)
            {
                return;
            }
            // HasRelease sees entries appended in earlier iterations, so a release ID repeated in
            // keepReleaseIDs is added only once.
            for (int i = 0; i < keepReleaseIDs.Count; i++)
            {
                if (!HasRelease(mode, keepReleaseIDs[i]))
                {
                    Status.Add(new CardCondition
                    {
                        BuffReleaseID = keepReleaseIDs[i],
                        PosState = (int)mode
                    });
                }
            }
        }

        /// <summary>
        /// Assumes Status is non-null, which SyncStatus has ensured before calling it.
        /// </summary>
        private bool HasRelease(StatusMode mode, int buffReleaseID)
        {
            for (int i = 0; i < Status.Count; i++)
            {
                if (Status[i] != null && Status[i].PosState == (int)mode &&
                    Status[i].BuffReleaseID == buffReleaseID)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns how many entries of the mode were removed; 0 for a null list or when nothing
        /// matches.
        /// </summary>
        public int RemoveAll(StatusMode mode)
        {
            if (Status == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = Status.Count - 1; i >= 0; i--)
            {
                if (Status[i] != null && Status[i].PosState == (int)mode)
                {
                    Status.RemoveAt(i);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Compares entries position by position, so the same entries in another order are unequal.
        /// A null list matches an empty one, and a null entry matches only a null entry at the same
        /// index.
        /// </summary>
        private bool IsSameStatus(CardInfo other)
        {
            int count = Status == null ? 0 : Status.Count;
            int otherCount = other.Status == null ? 0 : other.Status.Count;
            if (count != otherCount)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                CardCondition a = Status[i];
                CardCondition b = other.Status[i];
                if (a == null || b == null)
                {
                    if (!ReferenceEquals(a, b))
                    {
                        return false;
                    }
                    continue;
                }
                if (a.BuffReleaseID != b.BuffReleaseID || a.PosState != b.PosState)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// TimeArgs is compared by reference, so two cards holding separately built lists with the
        /// same numbers are unequal; ReleaseBuffID and ActivityIDs take no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            CardInfo other = (CardInfo) obj;
            return PosID == other.PosID &&
                   SkillID == other.SkillID &&
                   CardID == other.CardID &&
                   AttributesType == other.AttributesType &&
                   ReferenceEquals(TimeArgs, other.TimeArgs) &&
                   IsSameStatus(other);
        }

        /// <summary>
        /// Fields are combined with XOR, and status pairs fold in without regard to order, so cards
        /// that Equals separates only by status order still share a hash. TimeArgs adds its
        /// reference-based List hash, matching the reference test in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            // Seeded with the entry count: a single entry (3,3) contributes 3^3 = 0, so without
            // the seed it would hash like an empty list; with it the results are 1 and 0.
            int statusHash = Status == null ? 0 : Status.Count;
            if (Status != null)
            {
                for (int i = 0; i < Status.Count; i++)
                {
                    if (Status[i] != null)
                    {
                        statusHash ^= Status[i].BuffReleaseID.GetHashCode() ^
                                      Status[i].PosState.GetHashCode();
                    }
                }
            }
            return PosID.GetHashCode() ^
                   CardID.GetHashCode() ^
                   SkillID.GetHashCode() ^
                   AttributesType.GetHashCode() ^
                   TimeArgs.GetHashCode() ^
                   statusHash;
        }
    }
    /// <summary>
    /// Before and after values of HP, shields and power for one hit, kept together so both ends of
    /// the change can be read from one object.
    /// </summary>
    [Serializable]
    public class HitResult
    {
        public int BeforeTmpShieldSkillID;
        public float BeforeMaxHP;
        public float BeforeHP;
        public float BeforeShield;
        public int BeforePowerLevel;
        public float BeforePowerPercent;
        public float BeforeTmpShield;
        public float AffterMaxHP;
        public float AffterHP;
        public float AffterShield;
        public int AffterPowerLevel;
        public float AffterPowerPercent;
        public float AffterTmpShield;
    }

    /// <summary>
    /// String constants naming kinds of hit.
    /// </summary>
    public class HitMode
    {
        public const string Increase = "Increase";
        public const string Damage = "Damage";
        public const string Change = "Change";
        public const string TmpShield = "TmpShield";
    }

    public class BarType
    {
        public const string HP = "HP";
        public const string Shield = "Shield";
        public const string TmpShield = "TmpShield";
        public const string BlockShield = "BlockShield";
        public const string Invincible = "Invincible";
    }

    /// <summary>
    /// Integer hit outcome codes; _none is -1, apart from the positive codes.
    /// </summary>
    public class HitType
    {
        public const int _none = -1;
        public const int _atkUp = 1;
        public const int _atkDown = 2;
        public const int _blocked = 3;
        public const int _blow = 4;
        public const int _miss = 5;
        public const int _blockedShieldNormal = 6;
        public const int _blockedShieldStrike = 7;
        public const int _invincible = 8;
    }

    /// <summary>
    /// Snapshot of one side's match and result state, filled from data. Most lists start empty, but
    /// BuffInfo, Statistics, NormalPassTicket, ClubDailyBoss, FightingDaily and
    /// ResultCharacterExpUp start null, so readers must check those.
    /// </summary>
    [Serializable]
    public class Player
    {
        public string Account = "";
        public string AvatarUrl = "";
        public string NickName = "";
        public int CharacterID;
        public int CharacterRank;
        public int CharacterLv;
        public int CharacterSkinID;
        public int CharacterCardID;
        public int CardID;
        public long DispatchID;
        public int PlayerID;
        public int SkillID;
        /// <summary>
        /// Read through the named converter when Newtonsoft deserializes this type, rather than as
        /// a plain integer.
        /// </summary>
        [JsonConverter(typeof(QUAMEDOR.VictoryPoseIdConverter))]
        public int VictoryPoseID;
        public int TitleID;
        public int MatchEffectID;
        public int Icon;
        public int IconFrame;
        /// <summary>
        /// HealthPoint
        /// </summary>
        public float HP;
        public float Shield;
        /// <summary>
        /// Defaults to -1, not 0, so a value never set by data differs from an actual zero
        /// temporary shield.
        /// </summary>
        public float TmpShield = -1;
        public int PowerLevel;
        public float PowerPercent;
        public int ResultType;
        public int BeforePointsLevel;
        public int AfterPointsLevel;
        public int BeforePoint;
        public int AfterPoint;
        public int BeforeScore;
        public int AfterScore;
        public int BeforeCharacterLv;
        public int AfterCharacterLv;
        public string ModeState = "";
        public string HitMode = "";
        public int ScoreAddState;
        public float ScoreAddStateValue = 0;
        public int HitStatus;
        public string State = "";
        public int RemoveReleaseID;
        public bool IsFullPause = false;
        public bool IsBuffDropPause = false;
        public List<long> DropCountdownTimeArgs = new List<long>();
        public List<long> CardInfoPauseTimeArgs = new List<long>();
        public List<int> RemoveReleaseIDs = new List<int>();
        public List<PosStateObj> PosStateInfo = new List<PosStateObj>();
        public List<CardInfo> CardInfo = new List<CardInfo>();
        public List<int> RemovePosIDs = new List<int>();
        public List<int> ChangePosIDs = new List<int>();

        public ClubDailyBossResult ClubDailyBoss;

        public List<WaittingRelease> WaittingRelease = new List<WaittingRelease>();
        public SkillProgres SkillProgres = new SkillProgres();
        public SkillRelease SkillRelease = new SkillRelease();
        public SkillHit SkillHit = new SkillHit();
        public List<HitResult> AddResult = new List<HitResult>();
        public string BreakType;
        public List<TableBuffInfo> BuffInfo;
        public List<ResultAward> Awards = new List<ResultAward>();
        public List<ResultActivity> Activitys = new List<ResultActivity>();
        public List<int> PosIDs = new List<int>();
        public FightingDaily FightingDaily;
        public List<NormalPassTicketInfo> NormalPassTicket;
        public ResultCharacterExpUpInfo ResultCharacterExpUp;
        public List<int> RemoveBuffReleaseIDs = new List<int>();

        public int StatisticsTotalDmgAtkValue;
        public int StatisticsTotalDefAtkValue;
        /// <summary>
        /// Nullable, unlike the two attack totals above, so a total absent from the data stays null
        /// instead of reading as 0.
        /// </summary>
        public int? StatisticsTotalDmgHitValue;
        public int? StatisticsTotalDefHitValue;
        public int? StatisticsTotalBlockValue;
        public List<Statistic> Statistics;
        /// <summary>
        /// Cache for GetPosStateList, excluded from serialization by the attribute.
        /// </summary>
        [NonSerialized] private List<PosStateInfo> _posStateList;

        public List<List<int>> SkillIDs = new List<List<int>>();

        public List<Boardstate> List = new List<Boardstate>();
        public string EmojiName;

        /// <summary>
        /// Returns the first ticket whose table entry is missing or is not a season pass, so an ID
        /// unknown to the table counts as a normal ticket. Returns null when the list is null or
        /// every ticket is a season pass.
        /// </summary>
        public NormalPassTicketInfo FindNormalPassTicket()
        {
            if (NormalPassTicket == null)
            {
                return null;
            }
            foreach (NormalPassTicketInfo passTicket in NormalPassTicket)
            {
                PassTicketConf conf = Utility.Singleton.Singleton<PassTicketsTable>.Inst
                    .FindDataByID(passTicket.ID);
                if (conf == null || !conf.IsSeasonPass)
                {
                    return passTicket;
                }
            }
            return null;
        }

        /// <summary>
        /// Flattens each PosStateObj into one PosStateInfo per non-null condition, copying the
        /// owner's PosID, BuffID and CardID onto each; one object with two conditions yields two
        /// rows. Built on the first call and returned as is afterwards, so later edits to
        /// PosStateInfo are not reflected.
        /// </summary>
        public List<PosStateInfo> GetPosStateList()
        {
            if (_posStateList != null)
            {
                return _posStateList;
            }

            // Assigned before the null check, so a null PosStateInfo still caches an empty list.
            _posStateList = new List<PosStateInfo>();
            if (PosStateInfo == null)
            {
                return _posStateList;
            }

            for (int i = 0; i < PosStateInfo.Count; i++)
            {
                PosStateObj source = PosStateInfo[i];
                if (source == null || source.Status == null)
                {
                    continue;
                }
                for (int j = 0; j < source.Status.Count; j++)
                {
                    PosCondition value = source.Status[j];
                    if (value == null)
                    {
                        continue;
                    }
                    // A null condition TimeArgs becomes an empty list, so callers always get a
                    // list here.
                    _posStateList.Add(new PosStateInfo
                    {
                        PosID = source.PosID,
                        BuffID = source.BuffID,
                        CardID = source.CardID,
                        BuffReleaseID = value.BuffReleaseID,
                        Mode = value.Mode,
                        TimeArgs = value.TimeArgs ?? new List<long>()
                    });
                }
            }
            return _posStateList;
        }
    }

    [Serializable]
    public class ClubDailyBossResult
    {
        public string Grade = string.Empty;
        public List<ResultAward> Awards = new List<ResultAward>();
    }

    [Serializable]
    public class Boardstate
    {
        public int BuffReleaseID;
        public int BoardID;
        public List<long> TimeArgs;
    }

    [Serializable]
    public class ResultCharacterExpUpInfo
    {
        public int BeforeLv;
        public int BeforeExp;
        public int AfterLv;
        public int AfterExp;
        public int DailyCharacterExp;
        public int DailyLimitCharacterExp;
        public int ExpUpState;
        public float ExpUpStateValue;
    }

    [Serializable]
    public class FightingDaily
    {
        public int FightingWin;
        public long Timeup;
        public List<ResultAward> Rewardget = new List<ResultAward>();
    }

    [Serializable]
    public class NormalPassTicketInfo
    {
        public int ID;
        public int ExpLv;
        public int ExpGained;
        public int ExpDailyAcc;
        public int ExpDailyMax;
        public int ExpUpState;
        public float ExpUpStateValue;
    }

    public class TimeType
    {
        public const int StartTime = 0;
        public const int TimeDuration = 1;
        public const int EndTime = 2;
    }

    #region 統計

    [Serializable]
    public class Statistic
    {
        public int SkillID;
        public int BuffID;
        public int AtkValue;
        public int HitValue;
        public int BlockValue;
        public int SourceSkillID;
        public int Count;
        public int CardCount;
    }

    #endregion

    #region CardState

    /// <summary>
    /// Grouping as received: one buff on one position with all its conditions; GetPosStateList
    /// turns these into flat rows.
    /// </summary>
    [Serializable]
    public class PosStateObj
    {
        public int BuffID;
        public int PosID;
        public int CardID;
        public List<PosCondition> Status = new List<PosCondition>();
    }

    [Serializable]
    public class PosCondition
    {
        public int BuffReleaseID;
        public int Mode;
        public List<long> TimeArgs = new List<long>();
    }

    /// <summary>
    /// Flat row built by Player.GetPosStateList, one for each PosCondition.
    /// </summary>
    [Serializable]
    public class PosStateInfo
    {
        public int Mode;
        public int BuffID;
        public int PosID;
        public int BuffReleaseID;
        public int CardID;
        public List<long> TimeArgs = new List<long>();
    }

    #endregion
}
