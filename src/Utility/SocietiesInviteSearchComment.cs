/*
 * Handles the reply to searching for a player to invite. Legacy member fields inside Info are
 * rewritten before the JSON is parsed. A missing Info or either not-found code sends an empty
 * SetInviteResult instead of an error banner. Other errors go through the common error text. On
 * success the event carries the member, the has-club and invited flags, and whether the target has
 * yet to unlock club invites.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class SocietiesInviteSearchComment : IPacketHandler
    {
        // 以 ID 搜尋時，若伺服器回「玩家不存在」，視為找不到對象；
        // 不走一般錯誤橫幅，改送空結果讓 UI 顯示「玩家不存在」。
        private const int NotFound = 420102;
        private const int InvitePlayerNotFound = 420208;

        /// <summary>
        /// 伺服器補的玩家是否已解鎖俱樂部邀請欄位。
        /// 以布林回應；若伺服器未帶該欄位則回退舊行為（以遊戲積分估算）。
        /// </summary>
        private const string KeyClubUnlocked = "ClubUnlocked";

        public void Process(JObject data)
        {
            // The presence of Info is read before parsing; without it the reply counts as not
            // found even when e is 0.
            var userClubs = data["Info"] as JObject;
            bool hasUserClub = userClubs != null;
            // NormalizeMember edits the JObject in place, so it must run before data.ToString()
            // feeds JsonUtility; a null Info is ignored.
            SocietiesMemberListComment.NormalizeMember(data["Info"] as JObject);
            var info = JsonUtility.FromJson<SocietiesInviteSearchInfo>(data.ToString());

            if (info == null)
            {
                return;
            }

            // This check precedes ShowIfError, so the two not-found codes never reach the error
            // banner.
            if (info.e == NotFound || info.e == InvitePlayerNotFound || !hasUserClub)
            {
                SocietiesEvent.Trigger(SocietiesEventType.SetInviteResult);
                return;
            }

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, false, ""))
            {
                return;
            }

            SocietiesEvent.Trigger(
                SocietiesEventType.SetInviteResult,
                member: info.Info,
                hasClub: info.HasClub,
                invited: info.Invited,
                targetLocked: IsTargetLocked(data, info.Info));
        }

        /// <summary>
        /// 判斷目標玩家是否尚未解鎖俱樂部邀請。伺服器以布林回 ClubUnlocked；
        /// 缺欄位或非布林時，回退以玩家遊戲積分與解鎖門檻估算（舊行為）。
        /// </summary>
        private static bool IsTargetLocked(JObject data, SocietiesMemberInfo member)
        {
            // With no member object the target is reported as unlocked.
            if (member == null)
            {
                return false;
            }

            // A top-level ClubUnlocked wins over the one inside Info. Only a boolean token counts;
            // a string "true" falls through to the score check.
            var token = data[KeyClubUnlocked] ?? (data["Info"] as JObject)?[KeyClubUnlocked];
            if (token != null && token.Type == JTokenType.Boolean)
            {
                return !token.Value<bool>();
            }

            // When the setting table or its value is missing, the threshold is 200. A GameScore of
            // 150 is then locked, and a GameScore of 200 is unlocked.
            long unlockScore = ClubSettingTable.Inst?.Setting?.CLUB_UNLOCK_SCORE ?? 200;
            return member.GameScore < unlockScore;
        }
    }
}
