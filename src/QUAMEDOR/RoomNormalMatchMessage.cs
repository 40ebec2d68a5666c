/*
 * Data shapes for a normal match reply as deserialized by Newtonsoft.Json. RoomNormalMatch holds
 * the error fields, the MatchType that becomes the cached game type, and the timing, round count,
 * scene and players. Each RoomNormalPlayerInfo has single character, skin and card values where
 * the group version holds lists. Guild holds the club data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace QUAMEDOR {

[Serializable]
public class RoomNormalMatch {
    public int e;
    public int MatchType;
    public string s = "";
    public string ErrString = "";
    public string State = "";
    public List<RoomNormalPlayerInfo> Players = new List<RoomNormalPlayerInfo>();
    public long ReadyDuration;
    public long ReadyTimeup;
    public long TimeDuration;
    public int CurRoundCount;
    public int SceneID;

    /// <summary>
    /// Only PvP match types get bot names. Example: a PvP MatchType of 5 or 8 skips
    /// BeginSingleMatch but still resolves each player's NickName. Any other PvP type first begins
    /// single-match naming with ReadyTimeup. A null player list or null entries are skipped.
    /// </summary>
    public void ApplyBotNames()
    {
        if (!BotNickNameTool.IsPvpMatch(MatchType))
        {
            return;
        }
        if (MatchType != 5 && MatchType != 8)
        {
            BotNickNameTool.BeginSingleMatch(ReadyTimeup);
        }
        if (Players == null)
        {
            return;
        }
        foreach (var p in Players)
        {
            if (p == null)
            {
                continue;
            }
            p.NickName = BotNickNameTool.ResolveMatchName(p.Account, p.NickName, p.DispatchID);
        }
    }
}

public class RoomNormalPlayerInfo {
    public int CharacterID = 0;
    public string CharacterSkin = "";
    public int SkinID = 0;
    public int CardID = 0;
    public string Account = "";
    public string AvatarUrl = "";
    public string NickName = "";
    public int CharacterRank = 0;
    public List<int> WinloseRecord = new List<int>();
    public List<int> Skills = new List<int>();
    public List<Sprite> SpriteSkills = new List<Sprite>();
    public int Icon = 0;
    public long DispatchID;
    public int Score = 0;
    public int PointsLevel = 0;
    public Guild Guild;
    public int TitleID = 0;
    public int MatchEffectID = 0;
    /// <summary>
    /// The converter sits on the field itself because this reply carries one pose ID per player
    /// rather than a list.
    /// </summary>
    [JsonConverter(typeof(VictoryPoseIdConverter))]
    public int VictoryPoseID = 0;
    public Sprite SpriteLevel;
}

[Serializable]
public class Guild {
    public long ClubID;
    public long BadgeID;
    public string ClubName;
}
}
