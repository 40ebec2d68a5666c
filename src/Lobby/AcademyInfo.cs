/*
 * Sends academy info and record-visibility requests to the server and hands each reply back to the
 * callback that asked for it. Query and RefreshShowRecord share one dictionary keyed by source
 * tag. Page queries carry an increasing number, so only the newest one is answered, while
 * SetShowRecord keeps a single visibility callback. OnInfo and OnVisibility consume the replies
 * and also keep the cached own-record setting current. A room reconnect fails every waiting
 * callback with error -1.
 */
using System;
using System.Collections.Generic;
using Utility;
using Utility.Event;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>學院資訊服務入口。</summary>
    public static class AcademyInfo
    {
        public static bool Enabled => true;

        /// <summary>可替換的服務；預設為封包服務。</summary>
        public static IAcademyInfoService Service { get; set; } = new AcademyInfoPacketService();

        /// <summary>
        /// Null when Service has been replaced by another implementation.
        /// </summary>
        public static AcademyInfoPacketService Packet => Service as AcademyInfoPacketService;
    }

    /// <summary>
    /// 學院資訊封包服務。回覆依 seq 路由：
    /// - 頁面查詢帶遞增序號（SourcePage:n），只接受最新一次。
    /// - 公開設定查詢固定為 SourceSetting。
    /// 重連時所有等待中的答覆以 e = -1 作廢。
    /// </summary>
    public class AcademyInfoPacketService : IAcademyInfoService, IEventListener<BaseService.BaseServiceEvent>
    {
        /// <summary>頁面查詢來源。</summary>
        public const string SourcePage = "AcademyInfo";
        /// <summary>公開設定查詢來源。</summary>
        public const string SourceSetting = "AcademySetting";
        private const char PageSeqSeparator = ':';
        /// <summary>重連作廢用的錯誤碼。</summary>
        private const int ReplyErrorLost = -1;

        /// <summary>
        /// Holds at most one callback per source tag; a new request with the same tag replaces the
        /// old callback without calling it.
        /// </summary>
        private readonly Dictionary<string, Action<AcademyInfoReply>> _pendingInfo = new Dictionary<string, Action<AcademyInfoReply>>();

        private Action<AcademyShowRecordReply> _pendingVisibility;

        private int _pageQuerySeq;

        private bool _isShowRecord = true;

        public bool IsShowRecord => _isShowRecord;

        public AcademyInfoPacketService()
        {
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        public void OnEventTrigger(BaseService.BaseServiceEvent e)
        {
            if (e.Type != BaseService.BaseServiceEventType.RoomReconnect) return;
            // 重連：所有等待中的答覆作廢。
            Action<AcademyInfoReply>[] pending = new Action<AcademyInfoReply>[_pendingInfo.Count];
            _pendingInfo.Values.CopyTo(pending, 0);
            Action<AcademyShowRecordReply> vis = _pendingVisibility;
            _pendingInfo.Clear();
            _pendingVisibility = null;
            foreach (var cb in pending) cb?.Invoke(new AcademyInfoReply { e = ReplyErrorLost });
            // The visibility callback receives the last known setting alongside the error.
            vis?.Invoke(new AcademyShowRecordReply { e = ReplyErrorLost, ShowRecord = _isShowRecord });
        }

        /// <summary>
        /// Drops the waiting callbacks without calling them and resets the cached setting to shown.
        /// </summary>
        public void ResetPending()
        {
            _pendingInfo.Clear();
            _pendingVisibility = null;
            _isShowRecord = true;
        }

        public void Query(string account, ResultStatisticsInfo seed, Action<AcademyInfoReply> onReply)
        {
            // 查本人時帳號送空字串。
            string selfAccount = Singleton<CacheData>.Inst.SelfInfo.Account;
            string target = string.IsNullOrEmpty(account) || account == selfAccount ? string.Empty : account;
            _pendingInfo[SourcePage] = onReply;
            // Example: two calls send AcademyInfo:1, then AcademyInfo:2. A late reply to the first
            // no longer matches and is dropped, while the second reaches the latest callback.
            _pageQuerySeq++;
            Singleton<ClientSend>.Inst.AcademyInfo(target, 0, $"{SourcePage}{PageSeqSeparator}{_pageQuerySeq}");
        }

        public void SetShowRecord(bool showRecord, Action<AcademyShowRecordReply> onReply)
        {
            _pendingVisibility = onReply;
            // Replaces any earlier visibility callback, so only the last caller hears the reply.
            Singleton<ClientSend>.Inst.AcademyVisibility(showRecord, "");
        }

        /// <summary>重新取得本人的公開紀錄設定。</summary>
        public void RefreshShowRecord(Action<AcademyShowRecordReply> onReply)
        {
            // Wraps the info reply so the caller receives a visibility reply, with ShowRecord set
            // to the inverse of IsHidden.
            _pendingInfo[SourceSetting] = reply => onReply?.Invoke(new AcademyShowRecordReply
            {
                e = reply.e,
                ErrString = reply.ErrString,
                ShowRecord = !reply.IsHidden,
            });
            Singleton<ClientSend>.Inst.AcademyInfo(string.Empty, 0, SourceSetting);
        }

        public void OnInfo(AcademyInfoPacket packet)
        {
            AcademyInfoReply reply = packet.ToReply();
            // Runs before routing, so even stale or unrequested replies about oneself update the
            // cached setting and the title.
            if (reply.IsSuccess && reply.IsSelf)
            {
                _isShowRecord = !reply.IsHidden;
                ApplySelfTitle(packet, reply);
            }

            string seq = packet.s ?? string.Empty;
            string pagePrefix = $"{SourcePage}{PageSeqSeparator}";
            if (seq.StartsWith(pagePrefix, StringComparison.Ordinal))
            {
                // 過期的頁面查詢不處理。
                if (seq != $"{pagePrefix}{_pageQuerySeq}") return;
                // The newest page reply is mapped back to the plain key its callback was stored
                // under.
                seq = SourcePage;
            }

            if (!_pendingInfo.TryGetValue(seq, out var cb)) return;
            // Removed before the call, so the callback can register a new request under the same
            // key.
            _pendingInfo.Remove(seq);
            cb?.Invoke(reply);
        }

        /// <summary>
        /// 本人佩戴稱號：封包帶稱號時通知稱號服務，否則沿用稱號服務的佩戴值。
        /// </summary>
        private static void ApplySelfTitle(AcademyInfoPacket packet, AcademyInfoReply reply)
        {
            IAcademyTitleService title = AcademyTitle.Service;
            if (title == null) return;
            // This also changes reply.Card before any callback sees it, because OnInfo calls this
            // before routing.
            if (packet.HasEquippedTitle) title.OnSelfEquipped(packet.TitleID);
            else if (AcademyTitle.Enabled) reply.Card.TitleID = title.EquippedTitleId;
        }

        /// <summary>公開設定的回覆。</summary>
        public void OnVisibility(AcademyVisibilityPacket packet)
        {
            AcademyShowRecordReply reply = new AcademyShowRecordReply
            {
                e = packet.e,
                ErrString = packet.ErrString,
                ShowRecord = packet.IsPublic,
            };
            // The cached setting only changes on success; failures keep the previous value.
            if (reply.IsSuccess) _isShowRecord = reply.ShowRecord;
            var cb = _pendingVisibility;
            _pendingVisibility = null;
            cb?.Invoke(reply);
        }
    }
}
