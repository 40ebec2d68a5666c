/*
 * Contract for querying academy info by account and for setting, refreshing and reading the
 * show-record flag, with replies delivered through callbacks.
 */
namespace Lobby
{
    public interface IAcademyInfoService
    {
        void Query(string account, Utility.ResultStatisticsInfo seed, System.Action<AcademyInfoReply> onReply);
        void SetShowRecord(bool showRecord, System.Action<AcademyShowRecordReply> onReply);
        void RefreshShowRecord(System.Action<AcademyShowRecordReply> onReply);
        bool IsShowRecord { get; }
    }
}
