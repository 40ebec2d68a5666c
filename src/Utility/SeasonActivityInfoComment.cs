/*
 * Each class here receives one season-activity reply as a JObject and passes it unchanged to a
 * single handler reached through ThemeSeasonNet. The info reply goes to ThemeSeasonNet itself.
 * Mission, milestone, settlement and mission-reward replies go to its EventService. Mini-game
 * start, finish, list and reward replies go to MiniGameService, and story list and read replies go
 * to PlatformService. None of the classes hold state or inspect the data, so parsing and checks
 * are left to those services.
 */
using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>季節活動資訊回應。</summary>
    public class SeasonActivityInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // The general info reply is the only one handed to ThemeSeasonNet directly rather than
            // to one of its services.
            ThemeSeasonNet.OnInfo(data);
        }
    }

    /// <summary>季節任務清單回應。</summary>
    public class SeasonActivityMissionListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            ThemeSeasonNet.EventService.OnMissionList(data);
        }
    }

    /// <summary>里程碑資訊回應。</summary>
    public class SeasonActivityMilestoneInfoComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            ThemeSeasonNet.EventService.OnMilestoneInfo(data);
        }
    }

    /// <summary>任務結算回應。</summary>
    public class TableSeasonactivityMissionSettlementComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            ThemeSeasonNet.EventService.OnMissionSettlement(data);
        }
    }

    /// <summary>任務獎勵領取回應。</summary>
    public class SeasonActivityMissionRewardGetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            ThemeSeasonNet.EventService.OnMissionRewardGet(data);
        }
    }

    /// <summary>季節迷你遊戲 · 開始回應。</summary>
    public class SeasonActivityMinigameStartComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // All four mini-game replies reach the same MiniGameService object, so start, finish,
            // list and reward results meet in one place.
            ThemeSeasonNet.MiniGameService.OnStart(data);
        }
    }

    /// <summary>季節迷你遊戲 · 結算回應。</summary>
    public class SeasonActivityMinigameFinishComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            ThemeSeasonNet.MiniGameService.OnFinish(data);
        }
    }

    /// <summary>季節迷你遊戲 · 遊戲列表回應。</summary>
    public class SeasonActivityMinigameListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            ThemeSeasonNet.MiniGameService.OnList(data);
        }
    }

    /// <summary>季節迷你遊戲 · 領取遊戲獎勵回應。</summary>
    public class SeasonActivityMinigameRewardGetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            ThemeSeasonNet.MiniGameService.OnRewardGet(data);
        }
    }

    /// <summary>季節主線 · 故事清單回應。</summary>
    public class SeasonActivityStoryListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // Story replies go to PlatformService, not EventService like the mission replies
            // above.
            ThemeSeasonNet.PlatformService.OnStoryList(data);
        }
    }

    /// <summary>季節主線 · 讀故事回應。</summary>
    public class SeasonActivityStoryReadComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            ThemeSeasonNet.PlatformService.OnStoryRead(data);
        }
    }
}
