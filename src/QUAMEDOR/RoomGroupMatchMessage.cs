/*
 * Data shapes for a group match reply, filled by Newtonsoft.Json, which matches JSON property
 * names to these public fields. RoomGroupMatch carries the error code e and the ErrString checked
 * by the handlers. It also holds timing values, the player list and the chosen selections.
 * ApplyBotNames rewrites player nicknames after deserialization.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace QUAMEDOR {
[Serializable]
public class RoomGroupMatch {
    public int e;
    public string s = "";
    public string ErrString = "";
    public string State = "";
    public List<RoomGroupPlayerInfo> Players = new();

    public bool IsOpenFightTip;
    
    public int TableID;
    public int ListenLauchID;
    public bool IsBotTest = false;

    /// <summary>
    /// Has no initializer, so it stays null when the packet omits it, unlike Players.
    /// </summary>
    public List<SelectsInfo> Selects;

    public long ReadyDuration;
    public long ReadyTimeup;
    public long TimeDuration;
    public int SceneID;

    /// <summary>
    /// Replaces each non-null player's NickName with the result of ResolveMatchName, built from the
    /// player's account, current nickname and dispatch ID. A null list or null entries are skipped.
    /// </summary>
    public void ApplyBotNames()
    {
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
            p.NickName = Utility.BotNickNameTool.ResolveMatchName(p.Account, p.NickName, p.DispatchID);
        }
    }
}

[Serializable]
public class SelectsInfo {
    public int CharacterID;
    public int SkinID;
    public List<int> SkillIDs = new();
}

public class RoomGroupPlayerInfo {
    public List<int> CharacterRank;
    public int Icon;
    public long DispatchID;
    public string CharacterSkin = "";
    public string Account = "";
    public string AvatarUrl = "";
    public string NickName = "";
    public List<int> WinloseRecord = new();
    public List<int> CharacterID = new();
    public List<int> SkinID = new();
    public List<int> CardID = new();
    public List<int> Skills = new();
    public List<int> MatchEffectID = new();

    /// <summary>
    /// The converter is applied to each element of the list, not to the list as a whole.
    /// </summary>
    [JsonProperty(ItemConverterType = typeof(VictoryPoseIdConverter))]
    public List<int> VictoryPoseID = new();
    public List<Sprite> SpriteSkills = new();
    public int Score;
    public int PointsLevel;
    public Guild Club;
    public int TitleID;
    public Sprite SpriteLevel;
}
}
