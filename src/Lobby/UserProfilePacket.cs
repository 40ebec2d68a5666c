/*
 * Parses the user profile packet into UserProfileInfo with JsonUtility and raises SetUserProfile
 * only when e is 0 and ErrString is empty. A failed reply raises no event and logs nothing.
 */
using Utility;
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Lobby
{
    public class UserProfileComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            string jsonString = data.ToString();
            UserProfileInfo info = JsonUtility.FromJson<UserProfileInfo>(jsonString);

            if (info.e == 0 && string.IsNullOrEmpty(info.ErrString))
            {
                Lobby.UserProfileEvent.Trigger(Lobby.UserProfileEventType.SetUserProfile, info);
            }
        }
    }

    [Serializable]
    public class UserProfileInfo
    {
        public int e;

        public string s;

        /// <summary>
        /// Defaults to empty so a reply without this field still counts as success.
        /// </summary>
        public string ErrString = "";

        public int ID;

        public string NickName;

        public string Account;

        public int Icon;

        public string AvatarUrl;

        public int IconFrame;

        public long CreateTime;

        public int GuildIcon;

        public string GuildName;

        public int Points;

        public int CharacterCount;

        public int SkillCount;

        public List<int> AchievementID;

        public List<int> SkillID;
    }
}
