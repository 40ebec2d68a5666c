/*
 * Gathers what an incoming club invite needs before it is shown: the club's detail and, when an
 * account is given, the inviter's profile. Begin starts one round, issues both requests and arms a
 * 5-second timeout. SetClub and SetInviter (or SetInviterFailed) fill in the data, and the popup
 * opens as soon as both halves are ready. Only one round runs at a time, and a session counter
 * lets a timeout from an earlier round see that it is stale.
 */
using System;
using Utility;

namespace Lobby
{
    /// <summary>
    /// Payload sent with ShowInviteNotify; InviterName stays empty when the inviter lookup fails or
    /// times out.
    /// </summary>
    public class SocietiesInviteNotify
    {
        public SocietiesInfo Club;
        public long InviterID;
        public string InviterAccount;
        public string InviterName = string.Empty;
        public int InviterIcon;
    }

    public static class SocietiesInviteNotifyFlow
    {
        public const string ResultStatisticsSource = "SocietiesInviteNotify";

        private const int TimeoutMs = 5000;

        private static bool _running;
        /// <summary>
        /// Bumped by Begin and Cancel, so a pending timeout can tell whether its round is still the
        /// current one.
        /// </summary>
        private static int _session;
        private static long _clubID;

        private static SocietiesInviteNotify _data;
        private static bool _clubReady;
        private static bool _inviterReady;

        public static void Begin(long clubID, long inviterID, string inviterAccount)
        {
            if (clubID <= 0)
                return;

            // 自己已在社團內就不處理邀請
            if (SocietiesDefine.MyClubID > 0)
                return;

            if (_running)
                return; // 上一輪還沒結束先忽略

            _running = true;
            ++_session;
            _clubID = clubID;
            _clubReady = false;
            _inviterReady = false;
            _data = new SocietiesInviteNotify
            {
                InviterID = inviterID,
                InviterAccount = inviterAccount,
            };

            ClientSend.Inst.ClubGroupDetail(clubID);
            // With no account there is nothing to fetch, so the inviter half counts as ready at
            // once.
            if (string.IsNullOrEmpty(inviterAccount))
                _inviterReady = true;
            else
                ClientSend.Inst.ResultStatistics(inviterAccount, 0, ResultStatisticsSource);

            WaitTimeoutAsync(_session).Forget();
        }

        /// <summary>
        /// True only while the current round still waits for the detail of that exact club.
        /// </summary>
        public static bool IsWaitingDetail(long clubID)
        {
            return _running && !_clubReady && clubID > 0 && clubID == _clubID;
        }

        /// <summary>
        /// Details for any other club are ignored and leave the round untouched.
        /// </summary>
        public static void SetClub(SocietiesInfo info)
        {
            if (!_running || info == null)
                return;
            if (info.ID != _clubID)
                return;
            _data.Club = info;
            _clubReady = true;
            TryOpen();
        }

        /// <summary>
        /// Matches the reply by account and accepts only the first match; a null nickname becomes
        /// empty text.
        /// </summary>
        public static void SetInviter(ResultStatisticsInfo info)
        {
            if (!_running || _inviterReady || info == null)
                return;
            if (string.IsNullOrEmpty(_data.InviterAccount))
                return;
            if (info.PlayerAccount != _data.InviterAccount)
                return;
            _data.InviterName = info.PlayerNickname ?? string.Empty;
            _data.InviterIcon = info.PlayerIcon;
            _inviterReady = true;
            TryOpen();
        }

        public static void SetInviterFailed()
        {
            if (!_running || _inviterReady)
                return;
            _inviterReady = true;
            TryOpen();
        }

        /// <summary>
        /// Ends the round without opening anything; the session bump makes the pending timeout
        /// return early.
        /// </summary>
        public static void Cancel()
        {
            _running = false;
            ++_session;
            _data = null;
            _clubID = 0;
        }

        private static void TryOpen()
        {
            if (!_running || !_clubReady || !_inviterReady)
                return;
            Open();
        }

        /// <summary>
        /// The round is cleared before opening, so a new Begin can start at once; nothing is shown
        /// if the club detail is missing.
        /// </summary>
        private static void Open()
        {
            var data = _data;
            _running = false;
            _data = null;
            _clubID = 0;
            if (data?.Club == null)
                return;

            LobbyCreate.Inst.CloneSocietiesInit(() =>
            {
                SocietiesEvent.Trigger(SocietiesEventType.ShowInviteNotify, null, null, null, null, null, null, null,
                    null, 0L, 0, "", 0, false, false, 0, null, ClubGroupPacket.Unknown, false, data, false);
            });
        }

        private static async Cysharp.Threading.Tasks.UniTaskVoid WaitTimeoutAsync(int session)
        {
            await Cysharp.Threading.Tasks.UniTask.Delay(TimeoutMs, Cysharp.Threading.Tasks.DelayType.UnscaledDeltaTime,
                Cysharp.Threading.Tasks.PlayerLoopTiming.Update);

            // A stale or finished round does nothing. After 5 s, a known club opens without the
            // inviter profile, while a missing club detail drops the invite.
            if (!_running || session != _session)
                return;

            if (_clubReady)
            {
                _inviterReady = true;
                Open();
            }
            else
            {
                Cancel();
            }
        }
    }
}
