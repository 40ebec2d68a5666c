using System.Collections.Generic;
using Utility;
using Utility.Event;

namespace QUAMEDOR
{
  /// <summary>
  /// 好友PK胜利界面事件结构体
  /// 用于触发好友PK胜利界面的显示和隐藏，以及传递游戏结果数据
  /// </summary>
  public struct CanvasFriendPKVictoryEvent
  {
    /// <summary>
    /// 好友PK胜利界面事件类型
    /// </summary>
    public CanvasFriendPKVictoryEventType Type;
    
    /// <summary>
    /// 玩家游戏结果数据
    /// 包含玩家的积分、奖励等信息
    /// </summary>
    public Player PlayerResult;
    
    /// <summary>
    /// 奖励列表
    /// 包含游戏获得的各种奖励信息
    /// </summary>
    public List<ResultAward> Awards;

    /// <summary>
    /// 静态事件实例，用于减少内存分配
    /// </summary>
    private static CanvasFriendPKVictoryEvent _event;

    /// <summary>
    /// 触发好友PK胜利界面事件
    /// </summary>
    /// <param name="type">事件类型</param>
    /// <param name="playerResult">玩家游戏结果数据（可选）</param>
    /// <param name="awards">奖励列表（可选）</param>
    public static void Trigger(CanvasFriendPKVictoryEventType type, Player playerResult = null, List<ResultAward> awards = null)
    {
      // One static instance is reused for every send, so each call overwrites all three fields.
      // Omitted playerResult or awards are sent as null.
      _event.Type = type;
      _event.PlayerResult = playerResult;
      _event.Awards = awards;
      EventMGR.SendNotify(_event);
    }
  }
}
