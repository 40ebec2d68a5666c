/*
 * Carries battle-record notifications. Trigger writes the type and any payloads into one shared
 * static instance and sends it through EventMGR. Because that instance is reused, each call
 * overwrites all five fields, so an omitted argument becomes null or 0 rather than keeping an
 * earlier value.
 */
using System.Collections.Generic;
using Utility.Event;

namespace Lobby
{
	/// <summary>
	/// 戰績畫面事件型別
	/// </summary>

	/// <summary>
	/// 戰績畫面事件
	/// </summary>
	public struct BattleRecordEvent
	{
		// 事件類型
		public BattleRecordEventType Type;
		// 排名列表資訊
		public List<UserRecordList> RecordList;
		// 分組排名列表資訊
		public List<QualifyingRecordList> GroupRecordList;
		// 排名列表詳細戰鬥回合編號
		public int RecordDetailRoundID;
		// 排名列表詳細戰鬥壓縮包字串
		public string RecordDetailZip;

		// 最後發出的事件
		private static BattleRecordEvent _event;

		/// <summary>
		/// 觸發
		/// </summary>
		public static void Trigger(BattleRecordEventType type, List<UserRecordList> recordList = null, List<QualifyingRecordList> groupRecordList = null, int recordDetailRoundID = default, string recordDetailZip = null)
		{
			_event.Type = type;
			_event.RecordList = recordList;
			_event.GroupRecordList = groupRecordList;
			_event.RecordDetailRoundID = recordDetailRoundID;
			_event.RecordDetailZip = recordDetailZip;
			EventMGR.SendNotify(_event);
		}
	}
}
