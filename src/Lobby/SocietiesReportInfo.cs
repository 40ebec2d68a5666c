/*
 * Serializable data for a shared club-battle report, plus helpers that turn it into display text.
 * SocietiesReportInfo holds the round times, the sharer's player ID and all players. Its
 * properties derive sharer-based views from that list: the sharer found by ID and cached, whether
 * the sharer won, their role and nickname, and the character IDs on the sharer's result side.
 * SocietiesReportDefine holds the result and match constants and resolves character IDs to
 * localized names through CharacterTable and LocalizationMGR.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Localization;
using Utility.Singleton;

namespace Lobby
{
    // ============================================================
    // 클럽전 리포트 — 데이터/포맷 헬퍼
    // ============================================================

  
    [Serializable]
    public class SocietiesReportInfo
    {
        public long RoundID;
        public long SharePlayerID;
        public List<SocietiesReportPlayer> Players = new List<SocietiesReportPlayer>();
        public long StartTime;
        public long ResultTime;
        public long ShareTime;
        /// <summary>
        /// The initializer makes any report whose MatchType is never assigned count as unknown,
        /// which sends IsThreeVsThree to its player-count fallback.
        /// </summary>
        public int MatchType = SocietiesReportDefine.MatchTypeUnknown; // 0: 1v1 / 5: 5v5(3v3)

        /// <summary>
        /// Cache for Sharer. It is filled on the first successful lookup and never cleared, so
        /// Players and SharePlayerID must be final before Sharer is first read. A failed lookup is
        /// not cached and is retried on each access.
        /// </summary>
        [NonSerialized] private SocietiesReportPlayer _sharer;

        public SocietiesReportPlayer Sharer
        {
            get
            {
                if (_sharer != null) return _sharer;
                if (Players == null) return null;
                for (int i = 0; i < Players.Count; ++i)
                {
                    SocietiesReportPlayer p = Players[i];
                    if (p != null && p.PlayerID == SharePlayerID) { _sharer = p; break; }
                }
                return _sharer;
            }
        }

        // 서버는 MatchType 기준(0: 1v1, 5: 5v5=3v3). 레거시 클라 데이터는
        // MatchType이 없어 Players.Count>2로 판정 → 둘 다 지원.
        public bool IsThreeVsThree
        {
            get
            {
                if (MatchType == SocietiesReportDefine.MatchTypeUnknown)
                    return Players != null && Players.Count > 2;
                // Any known value other than 5, 0 included, counts as 1v1.
                return MatchType == 5;
            }
        }
        /// <summary>
        /// A report with no matching sharer counts as a loss.
        /// </summary>
        public bool IsWin { get { return Sharer != null && Sharer.ResultType == SocietiesReportDefine.ResultTypeWin; } }
        /// <summary>
        /// PlayerRole is cast straight to the enum; without a sharer the role falls back to Member.
        /// </summary>
        public SocietiesRole SharerRoleEnum { get { return Sharer != null ? (SocietiesRole)Sharer.PlayerRole : SocietiesRole.Member; } }
        public string SharerNick { get { return Sharer != null ? (Sharer.NickName ?? string.Empty) : string.Empty; } }
        /// <summary>
        /// Builds a new list on every access. It holds the sharer's own character and every player
        /// whose ResultType matches the sharer's, skipping null players and IDs of zero or less. In
        /// a 3v3 the sharer won, this gives the three winners' IDs. It is empty without a sharer.
        /// </summary>
        public List<int> SharerCharacterIDs
        {
            get
            {
                List<int> ids = new List<int>();
                SocietiesReportPlayer s = Sharer;
                if (s == null || Players == null) return ids;
                for (int i = 0; i < Players.Count; ++i)
                {
                    SocietiesReportPlayer p = Players[i];
                    if (p == null || p.CharacterID <= 0) continue;
                    if (p.ResultType != s.ResultType) continue;
                    ids.Add(p.CharacterID);
                }
                return ids;
            }
        }
        /// <summary>
        /// Labels the report by when it was shared, not when the round started or ended.
        /// </summary>
        public string TimeLabel { get { return SocietiesExchangeDefine.FormatTime(ShareTime); } }
    }
    
    [Serializable]
    public class SocietiesReportPlayer
    {
        public long PlayerID;
        public string Account;
        public string NickName;
        public int PlayerRole;
        public int CharacterID;
        public int CharacterSkinID;
        public int CharacterScore;
        /// <summary>
        /// Compared against SocietiesReportDefine.ResultTypeWin and ResultTypeLose.
        /// </summary>
        public int ResultType;     // 0: 패 / 1: 승
    }
    
    public static class SocietiesReportDefine
    {
        public const int KeepDays = 3;

        public const int ResultTypeWin = 1;
        public const int ResultTypeLose = 0;

        /// <summary>
        /// Marks a report without match-type data; no real MatchType value is negative.
        /// </summary>
        public const int MatchTypeUnknown = -1;

        private const string TxtModeSolo = "1v1";
        private const string TxtModeGroup = "3v3";

        /// <summary>
        /// Returns fixed literals that are not localized.
        /// </summary>
        public static string ModeLabel(bool isThreeVsThree)
        {
            return isThreeVsThree ? TxtModeGroup : TxtModeSolo;
        }

        /// <summary>
        /// Returns empty for IDs of zero or less. For a missing table row, a row without a name ID,
        /// or an empty localized name, it returns "#" plus the ID; for example, an unknown 1024
        /// gives "#1024".
        /// </summary>
        public static string CharacterName(int characterID)
        {
            if (characterID <= 0) return string.Empty;
            CharacterClass table = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            if (table == null || table.CHARACTERS_NAME_ID <= 0)
                return string.Format("#{0}", characterID);

            string name = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(table.CHARACTERS_NAME_ID.ToString());
            return string.IsNullOrEmpty(name) ? string.Format("#{0}", characterID) : name;
        }

        /// <summary>
        /// A null or empty list gives a dash. Otherwise names are joined with "、" in list order. An
        /// ID of zero or less adds an empty name, so [7, 0] gives the name for 7 followed by "、"
        /// and nothing after it.
        /// </summary>
        public static string CharacterListLabel(List<int> characterIDs)
        {
            if (characterIDs == null || characterIDs.Count == 0) return "—";
            List<string> names = new List<string>(characterIDs.Count);
            for (int i = 0; i < characterIDs.Count; ++i)
                names.Add(CharacterName(characterIDs[i]));
            return String.Join("、", names);
        }
    }
}
