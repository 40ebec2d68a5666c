using System.Collections.Generic;

namespace Lobby
{
    /// <summary>週首領與競速獎勵區段的內部快照。</summary>
    public sealed class SocietiesWeekPrizeSection
    {
        /// <summary>分項類別。</summary>
        public SocietiesWeekPrizeKind Kind;
        /// <summary>服務器排程週 ID。</summary>
        public long WeekID;
        /// <summary>領取開始時間（毫秒）。</summary>
        public long StartMs;
        /// <summary>領取截止時間（毫秒）。</summary>
        public long EndMs;
        /// <summary>競速輪次。</summary>
        public int RaceRound;
        /// <summary>競速是否為上一季。</summary>
        public bool RacePrevSeason;
        /// <summary>競速季別來源。</summary>
        public int RaceSeasonSource;
        /// <summary>名次獎勵清單。</summary>
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }

    /// <summary>週首領與競速獎勵的領取結果快照。</summary>
    public sealed class SocietiesWeekPrizeClaim
    {
        /// <summary>分項類別。</summary>
        public SocietiesWeekPrizeKind Kind;
        /// <summary>服務器排程週 ID。</summary>
        public long WeekID;
        /// <summary>領取鍵。</summary>
        public string Key;
        /// <summary>是否已收到回應。</summary>
        public bool Replied;
        /// <summary>是否領取成功。</summary>
        public bool Success;
        /// <summary>競速獎勵紀錄。</summary>
        public SocietiesRaceGroupPrizeRecord Race;
        /// <summary>競速是否為上一季。</summary>
        public bool RacePrevSeason;
        /// <summary>領取的獎勵清單。</summary>
        public List<SocietiesAwardInfo> Awards = new List<SocietiesAwardInfo>();
    }
}
