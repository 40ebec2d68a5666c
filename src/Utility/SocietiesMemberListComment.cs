/*
 * Handles the member list reply and holds the member normalizer that the invite search handler
 * also calls. Each raw member object is rewritten in place to current field names before
 * JsonUtility parses the JSON. The resulting list goes to SocietiesMemberCache and then to the
 * SetMemberList event.
 */
using System.Collections.Generic;
using Lobby;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Utility
{
    public class SocietiesMemberListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // Runs before parsing, because JsonUtility only sees the rewritten fields.
            NormalizeMembers(data);

            var info = JsonUtility.FromJson<SocietiesMemberListInfo>(data.ToString());

            if (info == null)
            {
                return;
            }

            if (SocietiesErrorText.ShowIfError(info.e, info.ErrString, true, info.s))
            {
                return;
            }

            // A missing List becomes empty, so the cache is set and listeners get zero members
            // instead of null.
            List<SocietiesMemberInfo> members = info.List ?? new List<SocietiesMemberInfo>();

            SocietiesMemberCache.Set(members);

            SocietiesEvent.Trigger(SocietiesEventType.SetMemberList, null, null, null, members);
        }

        private static void NormalizeMembers(JObject data)
        {
            if (data["List"] is not JArray list)
            {
                return;
            }

            foreach (var token in list)
            {
                // Entries that are not objects reach NormalizeMember as null and are skipped
                // there.
                NormalizeMember(token as JObject);
            }
        }

        /// <summary>
        /// 將舊欄位名稱與文字職位轉成目前的欄位格式。
        /// </summary>
        public static void NormalizeMember(JObject member)
        {
            if (member == null)
            {
                return;
            }

            var fighting = member["IsFightting"];

            // Legacy keys are copied only when the current key is missing, so a current value
            // always wins; the legacy key stays in the object.
            if (fighting != null && member["IsFighting"] == null)
            {
                member["IsFighting"] = fighting;
            }

            var nickname = member["Nickname"];

            if (nickname != null && member["NickName"] == null)
            {
                member["NickName"] = nickname;
            }

            // An existing Power is kept as is, and Role is then not looked at.
            if (member["Power"] != null)
            {
                return;
            }

            var role = member["Role"];

            if (role == null)
            {
                return;
            }

            // Role may be text or a number. Text goes through ParseLegacyRoleText, and a number is
            // cast straight to SocietiesRole. For example, "副社長" gives ViceLeader, which ToPower
            // turns into the stored Power.
            SocietiesRole parsedRole = role.Type == JTokenType.String
                ? ParseLegacyRoleText(role.Value<string>())
                : (SocietiesRole)role.Value<int>();

            member["Power"] = SocietiesMemberInfo.ToPower(parsedRole);
        }

        private static SocietiesRole ParseLegacyRoleText(string role)
        {
            // Any text that does not match, null included, maps to Member.
            switch (role)
            {
                case "社長":
                    return SocietiesRole.Leader;
                case "副社長":
                    return SocietiesRole.ViceLeader;
                case "幹部":
                    return SocietiesRole.Cadre;
                default:
                    return SocietiesRole.Member;
            }
        }
    }
}
