using QUAMEDOR;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// グループ戦イベント
    /// </summary>
    public struct GroupMatchEvent
    {
        /// <summary>
        /// グループ戦イベント
        /// </summary>
        public GroupMatchEventType Type;
        
        /// <summary>
        /// ルームのグループマッチ情報
        /// </summary>
        public RoomGroupMatch RoomGroupMatch;
        
        /// <summary>
        /// ユーザーの準備グループ情報
        /// </summary>
        public UserReadyGroup UserReadyGroup;
        
        /// <summary>
        /// テーブルアニメーション情報
        /// </summary>
        public TableAnimation TableAnimation;
        
        /// <summary>
        /// ロボットかどうかの判定
        /// </summary>
        public bool Robot;
        
        /// <summary>
        /// One shared static instance is refilled on every Trigger. All five fields are overwritten
        /// each call, so omitted arguments become null or false instead of keeping earlier values.
        /// </summary>
        private static GroupMatchEvent _event;
        
        /// <summary>
        /// グループ戦のデータを送信するためのメソッド
        /// </summary>
        /// <param name="type"></param>
        /// <param name="roomGroupMatch"></param>
        /// <param name="userReadyGroup"></param>
        /// <param name="tableAnimation"></param>
        /// <param name="robot"></param>
        public static void Trigger(GroupMatchEventType type, RoomGroupMatch roomGroupMatch = null, UserReadyGroup userReadyGroup = null, TableAnimation tableAnimation = null, bool robot = false)
        {
            _event.Type = type;
            _event.RoomGroupMatch = roomGroupMatch;
            _event.UserReadyGroup = userReadyGroup;
            _event.TableAnimation = tableAnimation;
            _event.Robot = robot;
            EventMGR.SendNotify( _event );
        }
    }
}
