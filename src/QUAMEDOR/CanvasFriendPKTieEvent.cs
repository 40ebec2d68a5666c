/*
 * Broadcasts a friend PK tie notification through EventMGR by overwriting one shared static
 * struct's type and player result on each trigger and sending it.
 */
using System.Collections.Generic;
using Utility;
using Utility.Event;

namespace QUAMEDOR
{
  /// <summary>
  /// 好友PK平局事件
  /// </summary>
  public struct CanvasFriendPKTieEvent
  {
    public CanvasFriendPKTieEventType Type;
    public Player PlayerResult;
    public List<ResultAward> Awards;

    static CanvasFriendPKTieEvent _event;

    public static void Trigger(CanvasFriendPKTieEventType type, Player playerResult = null)
    {
      _event.Type = type;
      _event.PlayerResult = playerResult;
      EventMGR.SendNotify(_event);
    }
  }
}
