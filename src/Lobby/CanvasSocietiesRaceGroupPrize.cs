/*
 * Shows a lobby popup with two tabs. The claim tab lists the player's race-group prize records,
 * and the overview tab previews the prizes that can be won. Open triggers an OpenPrize season
 * event, and its handler resets the cached data, draws a loading layout, shows the canvas and then
 * sends queries for prize info, claim records and each finished round's result. Replies come back
 * as season events that fill _info, _record and _rounds and trigger a redraw. Every redraw clears
 * the tracked award rows and passes Build to the base Redraw, which rebuilds the whole content for
 * the current tab. The static IsOpened flag makes the handler drop replies while the canvas is
 * hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Lobby
{
	public class CanvasSocietiesRaceGroupPrize : SocietiesRaceGroupPopupBase
	{
		/// <summary>
		/// Claim is the tab forced on every OpenPrize event; Overview is reached only by clicking
		/// its tab.
		/// </summary>
		private enum PrizeTab
		{
			Claim,      // 獎勵領取
			Overview,   // 獎項預覽
		}

		/// <summary>
		/// Set only by ShowCanvas and HideCanvas; being static, it is shared by every instance and
		/// gates all reply events in OnSeasonEvent.
		/// </summary>
		public static bool IsOpened { get; private set; }
		private const string RunProgressFormat = "{0} / {1}";
		/// <summary>
		/// Placeholders are title, separator, sub font size, hex RGB colour and sub text; e.g.
		/// title "A", sub "B", size 40 gives "A" + separator +
		/// "&lt;size=28&gt;&lt;color=#FFFFFF&gt;B&lt;/color&gt;&lt;/size&gt;".
		/// </summary>
		private const string HeaderSubFormat = "{0}{1}<size={2}><color=#{3}>{4}</color></size>"; // 標題 + 分隔 + 縮小字級的 sub
		private const float HeaderSubScale = 0.7f;   // sub 對主標題的字級比例
		private const string HeaderSubSeparator = "　"; // 單行時標題與 sub 的分隔空格
		private const string HeaderSubLineBreak = "\n";  // sub 太長時採換行
		private const string HeaderLineNode = "t_HeaderLine"; // Header 內的長線子節點
		/// <summary>
		/// FitRowSubHeight snaps a row subtitle to one of these two heights: measured text at or
		/// below 34 units gets 34, anything taller gets 64.
		/// </summary>
		private const float RowSubSingleLineHeight = 34f; // 列獎勵副標單行高
		private const float RowSubTwoLineHeight = 64f;    // 列獎勵副標二行高
		/// <summary>
		/// FitStateButtonWidth clamps the measured width into 200..340; e.g. a 100-unit label plus
		/// 80 margin gives 180, raised to 200, while 300 plus 80 gives 380, cut to 340.
		/// </summary>
		private const float StateBtnBaseWidth = 200f;  // 狀態按鈕最小寬
		private const float StateBtnMaxWidth = 340f;   // 狀態按鈕最大寬
		private const float StateBtnTextMargin = 80f;   // 文字左右內邊距
		private const float QualTagGap = 16f;           // 合資格標籤與標題的間距
		private const string TplClaimRow = "tpl_ClaimRow";
		private const string TplRowPair = "tpl_RowPair";
		private const string TplTabBar = "tpl_TabBar";

		// 紀錄狀態值
		private const int StateNotSettled = 0;
		/// <summary>
		/// Parsed from the record's State string by StateOf; values outside 1..4 fall to the
		/// default branches and display as not settled.
		/// </summary>
		private const int StatePending = 1;
		private const int StateGranted = 2;
		private const int StateNoQual = 3;
		private const int StateExpired = 4;
		// 紀錄來源值
		private const int SourceUnknown = 0;
		/// <summary>
		/// Records of other seasons are kept in the claim list only when their source is
		/// SourceSeasonRank or SourceSeasonQualify.
		/// </summary>
		private const int SourceMilestone = 1;
		private const int SourceRoundRank = 2;
		private const int SourceSeasonRank = 3;
		private const int SourceSeasonQualify = 4;
		// 回合名單狀態值
		private const int RosterStateMember = 1;
		private const int RosterStateRelay = 4;
		/// <summary>
		/// BuildSeasonQual prints one R1..R4 mark per round up to this count, regardless of how
		/// many flags QualRounds holds.
		/// </summary>
		private const int RoundsPerSeason = 4;
		/// <summary>
		/// A server milestone whose State differs from this value counts as reached in
		/// MilestoneReached.
		/// </summary>
		private const int MilestoneStateNone = 0;
		/// <summary>
		/// Prefixes the callback string of each round-result query; SetRoundResult replies not
		/// starting with it are ignored, and the round key comes from RoundResult.Round, not from
		/// the "|round" suffix.
		/// </summary>
		private const string RaceGroupPrizeQualCallbackTag = "RaceGroupPrizeQual";

		// 清除獎勵列
		private void ClearRowAwards()
		{
			// Each row is cleared before the list is emptied, so no award row outlives a redraw or
			// hide.
			for (var i=0; i<_rowAwards.Count; ++i)
				_rowAwards[i].Clear();
			_rowAwards.Clear();
		}

		private void OnClickTab(PrizeTab tab)
		{
			// Re-clicking the active tab does nothing; SetTab also gives the active tab no click
			// handler at all.
			if (_tab == tab)
				return;
			_tab = tab;
			// Switching tabs scrolls back to the top, while data replies redraw with scrollToTop
			// false to keep the position.
			Render(true);
		}

		private PrizeTab _tab;
		/// <summary>
		/// Null until a SetPrizeInfo reply arrives; the overview and progress block then fall back
		/// to SocietiesRaceGroupDefine.LastInfo and QualRunsPerRound.
		/// </summary>
		private SocietiesRaceGroupPrizeInfo _info;
		/// <summary>
		/// Null until SetPrizeRecord; while null, Build shows the loading note, or the retry note
		/// when _recordFailed is set.
		/// </summary>
		private SocietiesRaceGroupPrizeRecordInfo _record;
		private bool _recordFailed;   // 認領紀錄查詢失敗
		// 各回合結果；逐回合認領狀態依此顯示
		private readonly Dictionary<int, SocietiesRaceGroupRoundResultInfo> _rounds =
			new Dictionary<int, SocietiesRaceGroupRoundResultInfo>();
		// 各列獎勵行，供 Close / 重建時 Clear
		private readonly List<SocietiesAwardRow> _rowAwards = new List<SocietiesAwardRow>();

		// 面板自動裁切為內容高
		protected override bool FitPanelToContent => true;

		/// <summary>
		/// Only creates the canvas; all state reset and queries happen when the OpenPrize event
		/// reaches OnSeasonEvent.
		/// </summary>
		public static void Open()
		{
			Singleton<LobbyCreate>.Inst.CloneSocietiesRaceGroupPrize(()=>
				{
					SocietiesRaceGroupSeasonEvent.Trigger(
						SocietiesRaceGroupSeasonEventType.OpenPrize);
				});
		}

		public override void ShowCanvas()
		{
			base.ShowCanvas();
			IsOpened = true;
		}

		public override void HideCanvas()
		{
			// Rows are cleared before the base hide so the next opening starts with an empty
			// _rowAwards list.
			ClearRowAwards();
			base.HideCanvas();
			IsOpened = false;
		}

		/// <summary>
		/// Routes season events: open/close control visibility, and the four reply types store data
		/// and redraw only while IsOpened is true and the payload is not null.
		/// </summary>
		protected override void OnSeasonEvent(SocietiesRaceGroupSeasonEvent events)
		{
			switch (events.Type)
			{
			case SocietiesRaceGroupSeasonEventType.OpenPrize:
				SetTitle(SocietiesRaceGroupSeasonDefine.PrizeTitle.Get());
				// Cached data from an earlier opening is dropped first, so the first render shows
				// loading notes instead of stale rows.
				_tab = PrizeTab.Claim;
				_info = null;
				_record = null;
				_recordFailed = false;
				_rounds.Clear();
				// ShowCanvas sets IsOpened before the queries below are sent, so their replies
				// pass the IsOpened check in this handler.
				Render(true);
				ShowCanvas();
				// 先送出資訊查詢，再送出紀錄查詢
				Singleton<ClientSend>.Inst.ClubRaceGroupPrizeInfo();
				Singleton<ClientSend>.Inst.ClubRaceGroupPrizeGetRecord();
				// Queries rounds 1 up to CurrentRound - 1 only; e.g. CurrentRound 3 asks for
				// rounds 1 and 2, and a round of 0 or 1 sends none.
				for (int rd=1; rd<CurrentRound; ++rd)
				{
					Singleton<ClientSend>.Inst.ClubRaceGroupRoundResult(
						0, rd, $"{RaceGroupPrizeQualCallbackTag}|{rd}");
				}
				break;
			case SocietiesRaceGroupSeasonEventType.ClosePrize:
				HideCanvas();
				break;
			case SocietiesRaceGroupSeasonEventType.SetPrizeInfo:
				if (!IsOpened)
					break;
				if (events.PrizeInfo == null)
					break;
				_info = events.PrizeInfo;
				Render(false);
				break;
			case SocietiesRaceGroupSeasonEventType.SetPrizeRecord:
				if (!IsOpened)
					break;
				if (events.PrizeRecord == null)
					break;
				_record = events.PrizeRecord;
				_recordFailed = false;
				Render(false);
				break;
			// The failure only redraws when no record is loaded; an earlier record stays on
			// screen, since Build shows the retry note only when _record is null.
			case SocietiesRaceGroupSeasonEventType.PrizeRecordFailed:
				if (!IsOpened)
					break;
				_recordFailed = true;
				if (_record == null)   // 已載入舊明細時保留資料
					Render(false);
				break;
			case SocietiesRaceGroupSeasonEventType.SetRoundResult:
				if (!IsOpened)
					break;
				if (events.RoundResult == null)
					break;
				// 只收本頁送出的逐回合查詢結果
				if (events.RoundResult.s == null ||
					!events.RoundResult.s.StartsWith(
						RaceGroupPrizeQualCallbackTag, System.StringComparison.Ordinal))
					break;
				// A later reply for the same round replaces the stored one.
				_rounds[events.RoundResult.Round] = events.RoundResult;
				Render(false);
				break;
			}
		}

		/// <summary>
		/// Clearing the flag first makes the redraw show the loading note while the record query is
		/// resent.
		/// </summary>
		private void OnClickRetryRecord()
		{
			_recordFailed = false;
			Render(false);
			Singleton<ClientSend>.Inst.ClubRaceGroupPrizeGetRecord();
		}

		// ---- 紀錄列所屬賽季；無賽季時取紀錄查詢的賽季 ----

		private long SeasonOf(SocietiesRaceGroupPrizeRecord record)
		{
			// A record with SeasonID 0 or less takes the record query's season, or 0 when no
			// record reply exists.
			return record.SeasonID > 0
					? record.SeasonID
					: (_record?.SeasonID ?? 0);
		}

		/// <summary>
		/// Prefers the prize info's season, then the record query's, and 0 when neither has
		/// arrived.
		/// </summary>
		private long CurrentSeasonID => _info?.SeasonID ?? _record?.SeasonID ?? 0L;

		// 目前回合取自 SocietiesRaceGroupDefine.LastInfo
		private static int CurrentRound => SocietiesRaceGroupDefine.LastInfo?.Round ?? 0;

		// ############################################################
		/// <summary>清除獎勵列後依目前 Tab 重繪</summary>
		void Render(bool scrollToTop)
		{
			// Rows are cleared before Redraw because Build creates new ones for every row it
			// draws.
			ClearRowAwards();
			Redraw(Build, scrollToTop);
		}

		// ############################################################
		/// <summary>依 Tab 重新產生內容</summary>
		void Build()
		{
			// The tab bar is drawn on both tabs; the overview path returns early, skipping the
			// claim-only notes below.
			BuildTabBar();
			if (_tab == PrizeTab.Overview)
			{
				BuildOverview();
				return;
			}
			BuildMyRunBlock();
			Kit.AddHeader(SocietiesRaceGroupSeasonDefine.RecordListHead.Get());
			// Without a record, the failed note is made clickable to call OnClickRetryRecord;
			// otherwise a plain loading note is shown.
			if (_record == null)
			{
				if (_recordFailed)
				{
					var note = Kit.AddNote(SocietiesRaceGroupSeasonDefine.SeasonLoadFailed.Get(), 
							SocietiesRaceGroupUiKit.ColorWarn);
					SocietiesRaceGroupUiKit.SetClick(
							note != null ? note.gameObject : null, null, OnClickRetryRecord);
				}
				else
					Kit.AddNote(SocietiesRaceGroupSeasonDefine.SeasonLoading.Get());
			}
			else if (!BuildRecordRows())
			{
				Kit.AddNote(SocietiesRaceGroupSeasonDefine.RecordNone.Get());
			}
			// This note closes the claim tab in every branch, including loading, failure and empty
			// lists.
			Kit.AddNote(SocietiesRaceGroupSeasonDefine.PrizeAutoNote.Get());
		}

		/// <summary>
		/// Merges server records with synthesized per-round status entries, sorts them and draws
		/// each one. It returns false when the records list is null or nothing was added, which
		/// Build turns into the no-records note.
		/// </summary>
		private bool BuildRecordRows()
		{
			var records = _record?.Records;
			if (records == null)
				return false;
			var currentSeason = CurrentSeasonID;
			var entries = new List<RecordEntry>();
			var claimed = new HashSet<int>();   // 目前賽季已有紀錄的回合
			for (var i=0; i<records.Count; ++i)
			{
				var record = records[i];
				if (record == null)
					continue;
				var source = SocietiesRaceGroupPrizeRecordDefine.SourceOf(record);
				// Every current-season record marks its round as covered; other-season records
				// survive only as season rank or season qualify entries.
				if (SeasonOf(record) == currentSeason)
				{
					claimed.Add(record.Round);
				}
				else if (source != SourceSeasonRank &&
						source != SourceSeasonQualify)
				{
					continue;
				}
				entries.Add(new RecordEntry {
						Record = record, SeasonID = SeasonOf(record),
						Round = record.Round, Source = source,
					});
			}
			// 無紀錄的回合補狀態列：目前回合尚未結算、已結算回合依回合結果顯示
			for (var rd=1; rd<=CurrentRound; ++rd)
			{
				// Covered rounds get no status row. The current round always gets a not-settled
				// row, and earlier rounds get one only when a round result arrived; e.g.
				// CurrentRound 3 with a record for round 1 adds round 2 if _rounds has it, plus
				// round 3.
				if (claimed.Contains(rd))
					continue;
				if (rd == CurrentRound)
				{
					entries.Add(StatusEntry(currentSeason, rd, 
							SocietiesRaceGroupSeasonDefine.ClaimNotSettled.Get(),
							SocietiesRaceGroupSeasonDefine.PrizeSubNotSettled.Get()));
				}
				else if (_rounds.TryGetValue(rd, out var result))
				{
					entries.Add(StatusEntry(currentSeason, rd, result));
				}
			}
			// Sorting runs after merging so status rows interleave with records by round.
			entries.Sort(CompareEntry);
			for (var i=0; i<entries.Count; ++i)
			{
				if (entries[i].Record != null)
					AddRecordRow(entries[i].Record);
				else
					AddStatusRow(entries[i]);
			}
			return entries.Count > 0;
		}

		// 該回合狀態列：直接顯示標籤與說明
		private static RecordEntry StatusEntry(long season, int round, string label, string sub)
		{
			// Record stays null so the draw loop picks AddStatusRow; SourceUnknown is 0, so the
			// entry sorts before real records of the same season and round.
			return new RecordEntry {
					SeasonID = season, Round = round,
					Source = SourceUnknown,
					Label = label, Sub = sub,
				};
		}

		// 以回合結果推算該回合狀態（標籤／副標）
		private static RecordEntry StatusEntry(long season, int round,
			SocietiesRaceGroupRoundResultInfo result)
		{
			// Absent participants get the absent tag. Qualified ones get the no-prize label.
			// Unqualified ones get the no-qualification label with their valid runs appended, e.g.
			// "2 / 5" style text formatted from MyValidRuns and QualRunsPerRound.
			if (result.MyRosterState == RosterStateMember ||
				result.MyRosterState == RosterStateRelay)
			{
				if (result.IsAbsent)
					return StatusEntry(season, round,
						SocietiesRaceGroupSeasonDefine.AbsentTag.Get(),
						SocietiesRaceGroupSeasonDefine.RecordSubAbsent.Get());
				return result.Qualified
						? StatusEntry(season, round,
							SocietiesRaceGroupSeasonDefine.RecordNoPrize.Get(),
							SocietiesRaceGroupSeasonDefine.RecordSubNoPrize.Get())
						: StatusEntry(season, round,
							SocietiesRaceGroupSeasonDefine.ClaimNoQual.Get(),
							SocietiesRaceGroupSeasonDefine.PrizeSubNoQual.Get() + HeaderSubSeparator + 
							SocietiesRaceGroupSeasonDefine.PrizeValidRuns.Format(result.MyValidRuns, 
							SocietiesRaceGroupSeasonDefine.QualRunsPerRound));
			}
			return StatusEntry(season, round,
				SocietiesRaceGroupSeasonDefine.RecordNotJoined.Get(),
				SocietiesRaceGroupSeasonDefine.RecordSubNotJoined.Get());
		}

		// 目前賽季排前、其他賽季排後；再依賽季、回合、來源、獎勵排序
		private int CompareEntry(RecordEntry a, RecordEntry b)
		{
			// Current-season entries come first, then other seasons in ascending season ID; ties
			// are broken by round, source and prize ID. E.g. with current season 5: (5,r1),
			// (5,r2), (4,r1).
			var currentSeason = CurrentSeasonID;
			var inA = a.SeasonID == currentSeason;
			var inB = b.SeasonID == currentSeason;
			if (inA != inB)
				return inA ? -1 : 1;
			var ret = a.SeasonID.CompareTo(b.SeasonID);
			if (ret != 0) return ret;
			ret = a.Round.CompareTo(b.Round);
			if (ret != 0) return ret;
			ret = a.Source.CompareTo(b.Source);
			if (ret != 0) return ret;
			return (a.Record?.PrizeID ?? 0).CompareTo(b.Record?.PrizeID ?? 0);
		}

		// 紀錄列：列模板 + 獎勵列，右側按鈕顯示狀態
		private void AddRecordRow(SocietiesRaceGroupPrizeRecord record)
		{
			// SpawnPrizeRow may return null when the template is missing, in which case nothing is
			// drawn or tracked.
			var row = SpawnPrizeRow();
			if (row == null)
				return;
			var state = StateOf(record);
			var label = SourceLabel(record);
			// 其他賽季的紀錄加上賽季標記
			if (SeasonOf(record) != CurrentSeasonID)
				label = SocietiesRaceGroupSeasonDefine.PrizePrevSeasonTag.Format(label);
			// Only not-settled records get the pending tint.
			SocietiesRaceGroupUiKit.SetTint(row, state == StateNotSettled
					? SocietiesRaceGroupUiKit.TintPending
					: SocietiesRaceGroupUiKit.TintNormal);
			SocietiesRaceGroupUiKit.SetText(row, "t_ClaimTitle", label);
			SetRowSub(row, StateSub(state) + NotQualRunsSuffix(record, state));
			// The button's highlight shows only for granted records.
			SetStateLabel(row, ClaimStateLabel(state), state == StateGranted);
			var awards = new SocietiesAwardRow();
			awards.Bind(row.transform);
			awards.Show(RecordAwards(record, state));
			// Tracked so ClearRowAwards can clear it on the next redraw or hide.
			_rowAwards.Add(awards);
		}

		// 狀態列：列模板 + 空獎勵列 + 狀態標籤
		private void AddStatusRow(RecordEntry entry)
		{
			var row = SpawnPrizeRow();
			if (row == null)
				return;
			// The current round's status row is tinted pending to match its not-settled label.
			SocietiesRaceGroupUiKit.SetTint(row, entry.Round == CurrentRound ? SocietiesRaceGroupUiKit.TintPending : SocietiesRaceGroupUiKit.TintNormal);
			SocietiesRaceGroupUiKit.SetText(row, "t_ClaimTitle", SocietiesRaceGroupSeasonDefine.RecordRound.Format(entry.Round));
			SetRowSub(row, entry.Sub);
			SetStateLabel(row, entry.Label, false);
			var awards = new SocietiesAwardRow();
			awards.Bind(row.transform);
			awards.Show(new List<SocietiesAwardInfo>());    // 無獎勵；保留列寬與其他列齊整
			_rowAwards.Add(awards);
		}

		// 按鈕兼作狀態標籤：點擊無動作
		private static void SetStateLabel(GameObject row, string label, bool on)
		{
			// The highlight node and text colour both follow on, so granted or reached states look
			// active while others look muted.
			SocietiesRaceGroupUiKit.SetActive(row, "t_ClaimBtnOn", on);
			SocietiesRaceGroupUiKit.SetText(row, "t_ClaimBtnText",
					label, on ? SocietiesRaceGroupUiKit.ColorDark : SocietiesRaceGroupUiKit.ColorMuted);
			SocietiesRaceGroupUiKit.SetClick(row, "t_ClaimBtn", null);
			FitStateButtonWidth(row);
		}

		// 依文字長度調整按鈕寬
		private static void FitStateButtonWidth(GameObject row)
		{
			// Measures the label at its maximum font size with best-fit off and no wrapping,
			// giving the widest the text could need. The result is divided by pixelsPerUnit into
			// layout units before adding padding and margin.
			var text = SocietiesRaceGroupUiKit.FindText(row, "t_ClaimBtnText");
			var btn = SocietiesRaceGroupUiKit.Find(row, "t_ClaimBtn")?.transform as RectTransform;
			if (text == null || btn == null)
				return;
			var gen = text.GetGenerationSettings(Vector2.zero);
			gen.resizeTextForBestFit = false;
			gen.fontSize = text.resizeTextMaxSize;
			gen.horizontalOverflow = HorizontalWrapMode.Overflow;
			var width = text.cachedTextGeneratorForLayout.GetPreferredWidth(text.text, gen);
			// A text rect inset inside the button has a negative sizeDelta.x; e.g. -20 adds back
			// 20 units of inner padding.
			var padding = -text.rectTransform.sizeDelta.x;
			var target = Mathf.Clamp(width / text.pixelsPerUnit + padding + StateBtnTextMargin,
					StateBtnBaseWidth, StateBtnMaxWidth);
			btn.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, target);
		}

		// 列獎勵依狀態：發放中／已發放顯示，其餘不顯示
		private static List<SocietiesAwardInfo> RecordAwards(SocietiesRaceGroupPrizeRecord record, int state)
		{
			// Only pending and granted records show their prize; other states return an empty list
			// so the row keeps its layout with no items.
			var awards = new List<SocietiesAwardInfo>();
			if (state != StatePending &&
				state != StateGranted)
				return awards;
			SocietiesWeekPrizeDefine.AppendPrize(awards, record.PrizeID);
			return awards;
		}

		private static int StateOf(SocietiesRaceGroupPrizeRecord record)
		{
			// A null or non-numeric State parses as not settled.
			return int.TryParse(record.State, out var v) ? v : StateNotSettled;
		}

		private static string SourceLabel(SocietiesRaceGroupPrizeRecord record)
		{
			// Milestone and round-rank labels include the round number; season labels do not, and
			// unknown sources use the generic label.
			switch (SocietiesRaceGroupPrizeRecordDefine.SourceOf(record))
			{
			case SourceMilestone:
				return SocietiesRaceGroupSeasonDefine.PrizeSrcMilestone.Format(record.Round);
			case SourceRoundRank:
				return SocietiesRaceGroupSeasonDefine.PrizeSrcRoundRank.Format(record.Round);
			case SourceSeasonRank:
				return SocietiesRaceGroupSeasonDefine.PrizeSrcSeasonRank.Get();
			case SourceSeasonQualify:
				return SocietiesRaceGroupSeasonDefine.PrizeSrcSeasonQualify.Get();
			default:
				return SocietiesRaceGroupSeasonDefine.PrizeSrcOther.Get();
			}
		}

		// 目前賽季「未符合條件」的紀錄補上該回合有效場次
		private string NotQualRunsSuffix(SocietiesRaceGroupPrizeRecord record, int state)
		{
			// Adds the valid-runs text only for current-season no-qualification records whose
			// round result was received; otherwise it returns an empty suffix.
			if (state != StateNoQual || 
				SeasonOf(record) != CurrentSeasonID)
				return string.Empty;
			if (!_rounds.TryGetValue(record.Round, out var result))
				return string.Empty;
			return HeaderSubSeparator + SocietiesRaceGroupSeasonDefine.PrizeValidRuns.Format(
					result.MyValidRuns, SocietiesRaceGroupSeasonDefine.QualRunsPerRound);
		}

		/// <summary>
		/// State 0 and any unlisted value share the not-settled subtitle.
		/// </summary>
		private static string StateSub(int state)
		{
			switch (state)
			{
			case StatePending:
				return SocietiesRaceGroupSeasonDefine.RecordSubPending.Get();
			case StateGranted:
				return SocietiesRaceGroupSeasonDefine.RecordSubGranted.Get();
			case StateNoQual:
				return SocietiesRaceGroupSeasonDefine.PrizeSubNoQual.Get();
			case StateExpired:
				return SocietiesRaceGroupSeasonDefine.PrizeSubExpired.Get();
			default:
				return SocietiesRaceGroupSeasonDefine.PrizeSubNotSettled.Get();
			}
		}

		// 紀錄列狀態標籤
		private static string ClaimStateLabel(int state)
		{
			// Shares its default with StateSub, so unknown states read as not settled in both
			// title and subtitle.
			switch (state)
			{
			case StatePending:
				return SocietiesRaceGroupSeasonDefine.RecordPending.Get();
			case StateGranted:
				return SocietiesRaceGroupSeasonDefine.RecordGranted.Get();
			case StateNoQual:
				return SocietiesRaceGroupSeasonDefine.ClaimNoQual.Get();
			case StateExpired:
				return SocietiesRaceGroupSeasonDefine.ClaimExpired.Get();
			default:
				return SocietiesRaceGroupSeasonDefine.ClaimNotSettled.Get();
			}
		}

		// ---- Tab 外框 ----

		// ############################################################
		/// <summary>建立兩個分頁的 Tab 列。</summary>
		void BuildTabBar()
		{
			// A missing tab-bar template skips both tabs; the rest of Build still runs.
			var bar = Kit.Spawn(TplTabBar);
			if (bar == null)
				return;
			SetTab(bar, "t_Tab0", SocietiesRaceGroupSeasonDefine.PrizeTabClaim.Get(), PrizeTab.Claim);
			SetTab(bar, "t_Tab1", SocietiesRaceGroupSeasonDefine.PrizeTabOverview.Get(), PrizeTab.Overview);
		}

		// ############################################################
		/// <summary>設定一個 tab：t_TabOn 顯示選中狀態，t_TabText 顯示文字。</summary>
		void SetTab(GameObject bar, string node, string label, PrizeTab tab)
		{
			// Missing tab nodes are skipped, leaving the other tab working.
			var go = SocietiesRaceGroupUiKit.Find(bar, node)?.gameObject;
			if (go == null)
				return;
			var on = _tab == tab;
			SocietiesRaceGroupUiKit.SetActive(go, "t_TabOn", on);
			SocietiesRaceGroupUiKit.SetText(go, "t_TabText", label,
					on ? SocietiesRaceGroupUiKit.ColorDark : SocietiesRaceGroupUiKit.ColorMuted);
			// The inactive tab gets a closure over its own tab value; the active one gets a null
			// handler.
			SocietiesRaceGroupUiKit.SetClick(go, null, on ? (System.Action)null : (()=>
				{
					OnClickTab(tab);
				}));
		}

		// ---- 頂部本回合有效場次進度 ----

		void BuildMyRunBlock()
		{
			// Uses the server prize info when loaded, otherwise LastInfo with the fixed
			// QualRunsPerRound; no block is drawn when no group exists or its round is 0 or less.
			int round;
			int run;
			int need;
			if (_info != null)
			{
				round = _info.Round;
				run = _info.MyValidRuns;
				need = _info.QualNeed;
			}
			else
			{
				var group = SocietiesRaceGroupDefine.LastInfo;
				if (group == null || group.Round <= 0)
					return;
				round = group.Round;
				run = SocietiesRaceGroupDefine.MyValidRuns(group);
				need = SocietiesRaceGroupSeasonDefine.QualRunsPerRound;
			}
			// E.g. run 3, need 5 shows "3 / 5" plus a line with the need note; run 5 or more shows
			// the qualified text with the mine tint.
			var qualified = run >= need;
			var block = Kit.AddBlock(SocietiesRaceGroupSeasonDefine.PrizeRunProgressHead.Format(round),
					qualified
					? SocietiesRaceGroupSeasonDefine.RoundQualified.Format(run)
					: string.Format(RunProgressFormat, run, need)
					+ HeaderSubLineBreak
					+ SocietiesRaceGroupSeasonDefine.PrizeRunProgressNote.Format(need),
					qualified ? SocietiesRaceGroupUiKit.TintMine : (Color?)null);
			SetQualifiedTag(block, qualified);
		}

		// 合資格標籤緊接標題；未合資格隱藏
		private static void SetQualifiedTag(GameObject block, bool qualified)
		{
			// The tag is positioned just after the title's preferred width plus 16, so it follows
			// titles of any length; when not qualified it is only hidden.
			SocietiesRaceGroupUiKit.SetActive(block, "t_BlockTag", qualified);
			if (!qualified)
				return;
			SocietiesRaceGroupUiKit.SetText(block, "t_BlockTagText",
					SocietiesRaceGroupDefine.MemberTagQualified.Get(), SocietiesRaceGroupUiKit.ColorGood);
			var title = SocietiesRaceGroupUiKit.FindText(block, "t_BlockTitle");
			if (title == null)
				return;
			if (!(SocietiesRaceGroupUiKit.Find(block, "t_BlockTag") is RectTransform tag))
				return;
			tag.anchoredPosition = new Vector2(
					LegacyTextAutoWrap.GetSourcePreferredWidth(title) + QualTagGap, 0);
		}

		// ############################################################
		/// <summary>[獎項預覽]：競速、里程碑、回合排名、賽季排名獎勵與規則入口。</summary>
		void BuildOverview()
		{
			// Sections are appended in this order, ending with the rules footer.
			BuildRunPrizes();
			BuildMilestonePrizes();
			BuildRoundRankPrizes();
			BuildSeasonRankPrizes();
			BuildRulesEntry();
		}

		// 底部顯示規則入口；整行可點，內容由共用小對話框呈現。
		private void BuildRulesEntry()
		{
			// The footer becomes clickable to open the rules dialog.
			var footer = Kit.AddFooter("ⓘ " + SocietiesRaceGroupSeasonDefine.OverviewRulesTitle.Get() + " ›");
			// AddFooter 可能回傳 null
			SocietiesRaceGroupUiKit.SetClick(
					footer != null ? footer.gameObject : null, null, ShowRules);
		}

		// 顯示規則說明對話框。
		private static void ShowRules()
		{
			CanvasSocietiesTip.ShowInfo(SocietiesRaceGroupSeasonDefine.OverviewRulesTitle.Get(),
				FormatRules(), true);
		}

		private static string FormatRules()
		{
			// If the localized body template throws FormatException, the Fallback template is
			// formatted with the same two values.
			var magicRound = SocietiesRaceGroupDefine.QualRunRound;
			var magicSeason = SocietiesRaceGroupDefine.QualRoundSeason;
			try
			{
				return SocietiesRaceGroupSeasonDefine.OverviewRulesBody.Format(
					magicRound, magicSeason);
			}
			catch (System.FormatException)
			{
				return string.Format(
					SocietiesRaceGroupSeasonDefine.OverviewRulesBody.Fallback,
					magicRound, magicSeason);
			}
		}

		// [競速]：WIN／LOSE-TIE 結果配對
		void BuildRunPrizes()
		{
			// The run-prize count note appears only once prize info has arrived.
			Kit.AddHeader(SocietiesRaceGroupSeasonDefine.OverviewRunHead.Get());
			if (_info != null)
				Kit.AddNote(SocietiesRaceGroupSeasonDefine.PrizeRunPrize.Format(
						_info.RunPrizeCount), SocietiesRaceGroupUiKit.ColorDark);
			// The two preview rows are placed under the pair template when it spawns.
			var pair = Kit.Spawn(TplRowPair);
			Kit.PushParent(pair != null ? pair.transform : null);
			// WIN and LOSE use separate prize variants; a missing table entry yields 0 and shows
			// no award.
			AddPreviewRow(SocietiesRaceGroupDefine.ResultWin.Get(), string.Empty, RunPrizeID("WIN"), null, false, false);
			AddPreviewRow(SocietiesRaceGroupDefine.ResultLose.Get()
					+ SocietiesRaceGroupSeasonDefine.OverviewRunLoseSeparator
					+ SocietiesRaceGroupSeasonDefine.OverviewRunTie.Get(),
					string.Empty, RunPrizeID("LOSE"), null, false, false);
			if (pair != null)
				Kit.PopParent();
		}

		// [里程碑] 各段門檻。到達顯示「已達成」；未符合條件時顯示提示
		void BuildMilestonePrizes()
		{
			// The qualification flag and progress come from _info when loaded, else from LastInfo;
			// knows is false before any round data, which hides per-tier state labels.
			Kit.AddHeader(SocietiesRaceGroupDefine.MilestoneTitle.Get());
			var group = SocietiesRaceGroupDefine.LastInfo;
			var need = _info?.QualNeed ?? SocietiesRaceGroupSeasonDefine.QualRunsPerRound;
			var run = _info?.MyValidRuns ?? SocietiesRaceGroupDefine.MyValidRuns(group);
			var knows = _info != null 
					|| (group != null && group.Round > 0);
			var qualified = run >= need;
			if (knows && !qualified)
				Kit.AddNote(SocietiesRaceGroupSeasonDefine.OverviewMilestoneNoQual.Format(run, need),
						SocietiesRaceGroupUiKit.ColorWarn);
			var thresholds = SocietiesRaceGroupDefine.MilestoneThresholds;
			for (var i=0; i<thresholds.Length; ++i)
			{
				var tier = i + 1;
				// A tier counts as reached only when the round is known and the player is
				// qualified, even if the distance passes the threshold.
				var reached = knows && qualified
						&& MilestoneReached(i, thresholds[i], group);
				// Tier numbers are 1-based threshold indexes looked up in the prize table; a
				// missing row gives prize ID 0.
				var data = Singleton<ClubPrizeTable>.Inst?.FindByTier(
						"RACE_MILESTONE", tier);
				// A null state leaves the row's status button hidden.
				AddPreviewRow(SocietiesRaceGroupDefine.Meters(thresholds[i], false), string.Empty,
						data != null ? data.CLUB_PRIZE_ID : 0,
						knows
						? (reached ? SocietiesRaceGroupDefine.MilestoneReached.Get()
							: SocietiesRaceGroupSeasonDefine.MilestoneNotReached.Get())
						: null, reached, false);
			}
		}

		// 1. 有伺服器里程碑資料：依其狀態判斷
		// 2. 否則以本回合距離與門檻值判斷
		private bool MilestoneReached(int index, int threshold, SocietiesRaceGroupInfo info)
		{
			// A matching server milestone decides the result; otherwise the round distance from
			// LastInfo is compared with the threshold.
			var milestone = FindMilestone(index, threshold);
			if (milestone != null)
				return milestone.State != MilestoneStateNone;
			return info != null && info.MyRoundM >= threshold;
		}

		// 依門檻值查找伺服器回傳的里程碑項目
		private SocietiesRaceGroupMilestone FindMilestone(int index, int threshold)
		{
			// E.g. items with M 500 and 1000: threshold 1000 returns the second item, while
			// threshold 1500 returns null. Index order is used only when no item has a positive M.
			var list = _info?.Milestones;
			if (list == null)
				return null;
			// 有 M 數值時只依 M 比對門檻；沒有任何 M 數值時才依陣列順序。
			var anyM = false;
			foreach (var item in list)
			{
				if (item == null || item.M <= 0)
					continue;
				anyM = true;
				if (item.M == threshold)
					return item;
			}
			if (anyM)
				return null;
			return index < list.Count ? list[index] : null;
		}

		// [回合排名獎勵]：依設定表列出，標示自己的排名
		void BuildRoundRankPrizes()
		{
			Kit.AddHeader(SocietiesRaceGroupSeasonDefine.OverviewRoundRankHead.Get());
			var group = SocietiesRaceGroupDefine.LastInfo;
			// Rank is 0 without an active round, and since ranges start at 1 no row is then marked
			// as the player's.
			var rank = group != null && group.Round > 0 ? group.MyRank : 0;
			AddRankRanges(Singleton<ClubSettingTable>.Inst?.Setting?.CLUB_RACE_ROUND_PRIZE_ID, rank);
		}

		// [賽季排名獎勵]：標題附資格說明、資格區塊、排名獎勵與其後名次的參加獎
		void BuildSeasonRankPrizes()
		{
			// Season rank rows pass 0 as the player's rank, so none are highlighted; the
			// qualification block appears only once prize info has arrived.
			var setting = Singleton<ClubSettingTable>.Inst?.Setting;
			AddHeaderWithSub(SocietiesRaceGroupSeasonDefine.OverviewSeasonRankHead.Get(),
					SocietiesRaceGroupSeasonDefine.OverviewSeasonQualSub.Format(
						setting != null ? setting.CLUB_RACE_QUAL_ROUND_SEASON : 0));
			if (_info != null)
				BuildSeasonQual();
			var prizeIDs = setting != null ? setting.CLUB_RACE_SEASON_TOP_PRIZE_ID : null;
			AddRankRanges(prizeIDs, 0);
			// The join-prize row starts one past the ranked places; e.g. 10 top prize IDs label it
			// from place 11.
			AddPreviewRow(SocietiesRaceGroupSeasonDefine.OverviewSeasonAfter.Format(
					(prizeIDs != null ? prizeIDs.Length : 0) + 1),
					SocietiesRaceGroupSeasonDefine.OverviewSeasonNeedQual.Get(),
					setting != null ? setting.CLUB_RACE_SEASON_JOIN_PRIZE_ID : 0);
		}

		// 排名列 [prizeIDs]：連續相同獎勵合併為一個名次區間
		void AddRankRanges(int[] prizeIDs, int myRank)
		{
			// Merges runs of equal adjacent IDs; e.g. [7,7,9] gives place range 1-2 with prize 7
			// and single place 3 with prize 9. Equal IDs that are not adjacent stay separate, and
			// a null or empty array draws nothing.
			var total = prizeIDs != null ? prizeIDs.Length : 0;
			var start = 0;
			for (var i=1; i<=total; ++i)
			{
				if (i < total && prizeIDs[i] == prizeIDs[start])
					continue;
				var first = start + 1;
				var name = first == i
						? SocietiesRaceGroupSeasonDefine.PrizeSeasonSingle.Format(first)
						: SocietiesRaceGroupSeasonDefine.PrizeSeasonRange.Format(first, i);
				AddPreviewRow(name, string.Empty, prizeIDs[start], mine: 
						myRank >= first && myRank <= i);
				start = i;
			}
		}

		// 賽季各回合資格＋賽季俱樂部
		void BuildSeasonQual()
		{
			// E.g. QualRounds [true,false] gives "R1 ✓", "R2 —", "R3 —", "R4 —" joined by the
			// separator; missing flags count as not met.
			var qual = new System.Text.StringBuilder();
			for (var i = 0; i < RoundsPerSeason; ++i)
			{
				var hit = _info.QualRounds != null 
						&& i < _info.QualRounds.Count && _info.QualRounds[i];
				if (i > 0) qual.Append(HeaderSubSeparator);
				qual.Append('R').Append(i + 1).Append(hit ? " ✓" : " —");
			}
			// The club name goes on a new line, worded as final when locked and as tentative
			// otherwise.
			if (!string.IsNullOrEmpty(_info.SeasonClubName))
				qual.Append(HeaderSubLineBreak).Append(_info.SeasonClubLocked 
						? SocietiesRaceGroupSeasonDefine.PrizeSeasonClub.Format(_info.SeasonClubName)
						: SocietiesRaceGroupSeasonDefine.PrizeSeasonClubTentative.Format(_info.SeasonClubName));
			Kit.AddBlock(_info.SeasonQualified
					? SocietiesRaceGroupSeasonDefine.PrizeSeasonQualified.Get() 
					: SocietiesRaceGroupSeasonDefine.PrizeSeasonNotQualified.Get(), qual.ToString(),
					_info.SeasonQualified 
					? SocietiesRaceGroupUiKit.TintMine : (Color?)null);
		}

		// 獎勵列模板；隱藏圖示
		GameObject SpawnPrizeRow()
		{
			// Returns null when the template cannot spawn; every caller checks for that and skips
			// the row.
			var row = Kit.Spawn(TplClaimRow);
			if (row != null)
				SocietiesRaceGroupUiKit.SetActive(row, "t_ClaimIcon", false);
			return row;
		}

		// 設定副標並依行數調整高度：單行 34、多行 64
		private static void SetRowSub(GameObject row, string sub)
		{
			SocietiesRaceGroupUiKit.SetText(row, "t_ClaimSub", sub);
			// 空內容需隱藏，否則 LayoutElement 會保留空白
			SocietiesRaceGroupUiKit.SetActive(row, "t_ClaimSub", !string.IsNullOrEmpty(sub));
			if (string.IsNullOrEmpty(sub))
				return;
			FitRowSubHeight(row);
		}

		// 依文字行數設定高度：單行 34、多行則為 64。
		private static void FitRowSubHeight(GameObject row)
		{
			var text = SocietiesRaceGroupUiKit.FindText(row, "t_ClaimSub");
			var layout = text != null ? text.GetComponent<LayoutElement>() : null;
			var area = text != null ? text.transform.parent as RectTransform : null;
			if (layout == null || area == null)
				return;
			// Measures at the parent's width with best-fit off, so the wrapped height reflects the
			// real line count.
			var gen = text.GetGenerationSettings(new Vector2(area.rect.width, 0));
			gen.resizeTextForBestFit = false;
			var height = text.cachedTextGeneratorForLayout.GetPreferredHeight(
					text.text, gen) / text.pixelsPerUnit <= RowSubSingleLineHeight
					? RowSubSingleLineHeight : RowSubTwoLineHeight;
			layout.minHeight = height;
			layout.preferredHeight = height;
		}

		// 區塊標題 + 副標；副標字級較小並接在標題後。
		void AddHeaderWithSub(string title, string sub)
		{
			// Tries font sizes from max down to min on one line, stopping at the first whose
			// preferred width fits. If none fits, it uses the minimum size with a line break and
			// grows the header.
			var header = Kit.AddHeader(title);
			var text = SocietiesRaceGroupUiKit.FindText(header, "t_HeaderText");
			if (text == null || string.IsNullOrEmpty(sub))
				return;
			// Rich text must be on for the size and color tags in HeaderSubFormat to render.
			text.supportRichText = true;
			var maxWidth = HeaderTextMaxWidth(header);
			// 先嘗試由大到小的字級單行顯示；太長則改為雙行
			for (var size = text.resizeTextMaxSize; size >= text.resizeTextMinSize; --size)
			{
				SetHeaderText(text, title, sub, size, HeaderSubSeparator);
				if (text.preferredWidth <= maxWidth)
					return;
			}
			// 雙行顯示：換行並使用最小字級
			SetHeaderText(text, title, sub, text.resizeTextMinSize, HeaderSubLineBreak);
			FitHeaderHeight(header, text);
		}

		// 設定標題 + sub 格式文字（sub 縮至 HeaderSubScale）
		static void SetHeaderText(Text header, string title, string sub, int size, string separator)
		{
			// The sub size is the main size times 0.7, rounded; e.g. 40 gives 28 and 33 gives 23.
			header.fontSize = size;
			header.text = string.Format(HeaderSubFormat, title, separator,
					Mathf.RoundToInt(size * HeaderSubScale),
					ColorUtility.ToHtmlStringRGB(Color.white), sub);
		}

		// Header 內文字可用寬度（扣除間距、內邊距與長線）
		static float HeaderTextMaxWidth(GameObject headerRow)
		{
			// E.g. a 600-wide row with spacing 10, horizontal padding 40 and a 100 min-width line
			// leaves 450. Only one spacing gap is subtracted.
			var width = ((RectTransform)headerRow.transform).rect.width;
			var layout = headerRow.GetComponent<HorizontalLayoutGroup>();
			if (layout != null)
				width -= layout.spacing + layout.padding.horizontal;
			var line = SocietiesRaceGroupUiKit.Find(headerRow, HeaderLineNode);
			var lineLayout = line?.GetComponent<LayoutElement>();
			if (lineLayout != null && lineLayout.minWidth > 0)
				width -= lineLayout.minWidth;
			return width;
		}

		// 雙行時加高文字框，並同步 Header 列高
		static void FitHeaderHeight(GameObject headerRow, Text header)
		{
			// The text rect is only ever enlarged, never shrunk.
			var textHeight = header.preferredHeight;
			var rect = header.rectTransform;
			if (textHeight > rect.rect.height)
				rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, textHeight);
			var rowLayout = headerRow.GetComponent<LayoutElement>();
			var rowGroup = headerRow.GetComponent<HorizontalLayoutGroup>();
			if (rowLayout == null)
				return;
			var padding = rowGroup != null ? rowGroup.padding.vertical : 0f;
			// The row height only grows, to the text height plus vertical padding.
			rowLayout.minHeight = Mathf.Max(rowLayout.minHeight, rect.rect.height + padding);
		}

		// WIN／LOSE 競速獎勵 ID
		static int RunPrizeID(string variant)
		{
			// Looks up tier 1 with the given variant; a missing table or row gives 0.
			return Singleton<ClubPrizeTable>.Inst?.FindByTier("RACE_RUN", 1, variant)
					?.CLUB_PRIZE_ID ?? 0;
		}

		// 預覽列（唯讀）：主標＋副標＋獎勵，達成或自己的名次以 TintMine 標示
		void AddPreviewRow(string title, string sub, int id, string state = null, bool stateOn = false, bool mine = false)
		{
			// The status button is hidden when no state text is passed; a prize ID of 0 or less
			// shows an empty award row.
			var row = SpawnPrizeRow();
			if (row == null)
				return;
			SocietiesRaceGroupUiKit.SetTint(row, stateOn || mine ? SocietiesRaceGroupUiKit.TintMine : SocietiesRaceGroupUiKit.TintNormal);
			SocietiesRaceGroupUiKit.SetText(row, "t_ClaimTitle", title);
			SetRowSub(row, sub);
			var hasState = !string.IsNullOrEmpty(state);
			SocietiesRaceGroupUiKit.SetActive(row, "t_ClaimBtn", hasState);
			if (hasState)
				SetStateLabel(row, state, stateOn);
			var awards = new List<SocietiesAwardInfo>();
			if (id > 0)
				SocietiesWeekPrizeDefine.AppendPrize(awards, id);
			var awardRow = new SocietiesAwardRow();
			awardRow.Bind(row.transform);
			awardRow.Show(awards);
			_rowAwards.Add(awardRow);
		}

		/// <summary>
		/// An entry holds either a server record, with Record set, or a synthesized round status,
		/// with Record null and Label and Sub filled.
		/// </summary>
		private struct RecordEntry
		{
			public SocietiesRaceGroupPrizeRecord Record;
			public long SeasonID;
			public int Round;
			public int Source;
			public string Label;
			public string Sub;
		}
	}
}
