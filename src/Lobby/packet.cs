/*
 * Defines the serializable reply models for academy info: the card, battle records, story
 * progress, boss damage, collection counts and the visibility reply. Both reply classes judge
 * success the same way. Helper members turn raw counts into states such as coming soon or
 * complete.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>
    /// 學院資訊回覆。所有成員皆有明確初始值；時間等欄位只搬運，不做計算。
    /// </summary>
    [Serializable]
    public class AcademyInfoReply
    {
        public int e;
        public string ErrString = "";
        /// <summary>是否為本人視角。</summary>
        public bool IsSelf;
        public bool IsHidden;
        public AcademyCard Card = new AcademyCard();
        public List<AcademyRecord> Records = new List<AcademyRecord>();
        /// <summary>
        /// Unlike the lists, Story starts null and stays null unless it is filled.
        /// </summary>
        public AcademyStory Story;
        public List<AcademyBossBest> DayBoss = new List<AcademyBossBest>();
        public List<AcademyBossBest> WeekBoss = new List<AcademyBossBest>();
        public List<AcademyCollection> Collection = new List<AcademyCollection>();
        public List<string> FailedSections = new List<string>();

        /// <summary>
        /// Requires both a zero code and an empty error string; the e = -1 sent on reconnect counts
        /// as a failure.
        /// </summary>
        public bool IsSuccess => e == 0 && string.IsNullOrEmpty(ErrString);

        /// <summary>
        /// Section keys are the AcademyInfoDefine Section constants; a null list means no section
        /// failed.
        /// </summary>
        public bool IsSectionFailed(string section) => FailedSections != null && FailedSections.Contains(section);

        /// <summary>隱藏態：只剩名片，其餘段無意義。</summary>
        public bool IsCardOnly => IsHidden;

        /// <summary>
        /// Returns the first record of the given type, or null when none matches or Records is
        /// null.
        /// </summary>
        public AcademyRecord FindRecord(int type) => Records?.Find(_ => _.Type == type);

        public AcademyCollection FindCollection(string type) => Collection?.Find(_ => _.Type == type);
    }

    [Serializable]
    public class AcademyCard
    {
        public string Account;
        public string NickName;
        public int Icon;
        /// <summary>佩戴的稱號。</summary>
        public int TitleID;
    }

    /// <summary>對戰模式紀錄；Type 見 AcademyInfoDefine.RecordDuel／RecordGroup。</summary>
    [Serializable]
    public class AcademyRecord
    {
        public int Type;
        public int Wins;
        public int TotalGames;
        public int HighestWinStreak;
        public int Score;
        public int ScoreMax;
    }

    [Serializable]
    public class AcademyStory
    {
        public string ChapterMainKey;
        public int ChapterSceneID;
    }

    [Serializable]
    public class AcademyBossBest
    {
        public string BossKey;
        public long Best;
        public long World;
    }

    [Serializable]
    public class AcademyCollection
    {
        public string Type;
        public int Owned;
        public int Total;

        /// <summary>Total 不大於 0：該類目尚未開放，不是完成。</summary>
        public bool IsComingSoon => Total <= 0;

        /// <summary>
        /// Example: Owned 12 of Total 12 is complete, and so is 13 of 12. Total 0 is never
        /// complete, even with Owned 0.
        /// </summary>
        public bool IsComplete => Total > 0 && Owned >= Total;
    }

    /// <summary>公開個人紀錄設定的回覆。</summary>
    [Serializable]
    public class AcademyShowRecordReply
    {
        public int e;
        public string ErrString = "";
        public bool ShowRecord;

        public bool IsSuccess => e == 0 && string.IsNullOrEmpty(ErrString);
    }
}
