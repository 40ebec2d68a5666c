/*
 * Shows the round report popup for the group points race and decides when it may open on its own.
 * CheckAutoOpen only sends a round-result request; TryAutoOpen takes a result, drops invalid or
 * provisional ones, waits for the login popup queue to go idle, needs the main group race page to
 * be open and skips rounds already marked seen. Open creates the popup and raises an OpenRound
 * season event, which OnSeasonEvent turns into a render, a show and, for final results, a seen
 * mark that later auto-open checks honour. BuildResultRows is public and static so the season page
 * can reuse it with a shorter layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 群組積分賽「本圈戰報」彈窗。
    /// 登入後若有尚未看過的正式結算，且群組積分賽主頁已開啟，則自動開啟。
    /// </summary>
    public class CanvasSocietiesRaceGroupRound : SocietiesRaceGroupPopupBase
    {
        /// <summary>
        /// Key under which the deferred re-check is queued with the login popup queue.
        /// </summary>
        private const string AutoOpenQueueKey = "SocietiesRaceGroupRound";

        public static bool IsOpened { get; private set; }

        public static void CheckAutoOpen()
        {
            // Only sends a request with a zero id, round zero and a tag string; no UI is touched
            // here.
            Singleton<ClientSend>.Inst.ClubRaceGroupRoundResult(0L, 0, "RaceGroupAutoRound");
        }

        /// <summary>
        /// 依後端正式結算判斷是否自動彈出本圈戰報。
        /// </summary>
        public static void TryAutoOpen(SocietiesRaceGroupRoundResultInfo info)
        {
            // Round zero or below and provisional results never auto-open, though Open can still
            // show them directly.
            if (info == null
                || info.Round <= 0
                || !info.IsFinal) {
                return;
            }
            // 登入彈窗隊列忙碌時，待閒置後再評估。
            if (LobbyLoginPopupQueue.IsBusy) {
                // The lambda captures info, so the same result is checked again from the top once
                // idle, including the busy check.
                LobbyLoginPopupQueue.RunWhenIdle(AutoOpenQueueKey, () => TryAutoOpen(info));
                return;
            }

            // 群組積分賽主頁未開啟時不彈出。
            if (!CanvasSocietiesRaceGroup.IsOpened) {
                return;
            }
            // The check uses season and round; OnSeasonEvent marks final rounds, so a round shown
            // once is skipped here afterwards.
            if (SocietiesRaceGroupSeasonDefine.HasSeenRound(info.SeasonID, info.Round)) {
                return;
            }
            Open(info);
        }

        public static void Open(SocietiesRaceGroupRoundResultInfo info)
        {
            if (info == null) {
                return;
            }
            // OpenRound is raised from the clone callback, after the popup instance has been
            // created, instead of straight away.
            Singleton<LobbyCreate>.Inst.CloneSocietiesRaceGroupRound(() =>
            {
                SocietiesRaceGroupSeasonEvent.Trigger(SocietiesRaceGroupSeasonEventType.OpenRound, info);
            });
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            // Static flag set after the base call so other code can tell whether the report is
            // visible.
            IsOpened = true;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
        }

        protected override void OnSeasonEvent(SocietiesRaceGroupSeasonEvent events)
        {
            switch (events.Type) {
                case SocietiesRaceGroupSeasonEventType.OpenRound:
                    if (events.RoundResult == null) {
                        return;
                    }
                    // Rows are built before the canvas is shown, so each open shows fresh content.
                    Render(events.RoundResult);
                    ShowCanvas();
                    // Only final results are marked seen; a provisional result opened by hand can
                    // still auto-open later once it is final.
                    if (events.RoundResult.IsFinal) {
                        SocietiesRaceGroupSeasonDefine.MarkSeenRound(events.RoundResult.SeasonID, events.RoundResult.Round);
                    }
                    break;
                case SocietiesRaceGroupSeasonEventType.CloseRound:
                    HideCanvas();
                    break;
            }
        }

        private void Render(SocietiesRaceGroupRoundResultInfo info)
        {
            SetTitle(SocietiesRaceGroupSeasonDefine.RoundTitle.Format(info.Round));
            // The popup always passes false for inSeasonPage and leaves settled at false, so it
            // gets the full layout and a non-final result gets the provisional note.
            Redraw(() => BuildResultRows(Kit, info, false), true);
        }

        /// <summary>
        /// 本圈結算列：暫定提示 / 資格 / 本圈排行表 → 前幾圈 → 獎勵提示頁尾。
        /// inSeasonPage=true 時只顯示資格與本圈排行表，供賽季內容區與戰報彈窗共用。
        /// </summary>
        public static void BuildResultRows(SocietiesRaceGroupUiKit kit, SocietiesRaceGroupRoundResultInfo info, bool inSeasonPage, bool settled = false)
        {
            if (kit == null || info == null) {
                return;
            }
            // settled lets a caller drop the provisional note even when IsFinal is false.
            if (!info.IsFinal && !settled) {
                kit.AddNote(SocietiesRaceGroupSeasonDefine.RoundProvisional.Get(), SocietiesRaceGroupUiKit.ColorWarn);
            }
            // For example, with two valid runs and no qualification the text shows 2 against
            // QualRunsPerRound.
            string qual = info.Qualified
                ? SocietiesRaceGroupSeasonDefine.RoundQualified.Format(info.MyValidRuns)
                : SocietiesRaceGroupSeasonDefine.RoundNotQualified.Format(info.MyValidRuns, SocietiesRaceGroupSeasonDefine.QualRunsPerRound);
            if (inSeasonPage) {
                kit.AddNote(qual,
                    info.Qualified ? SocietiesRaceGroupUiKit.ColorGood : SocietiesRaceGroupUiKit.ColorWarn);
            } else {
                // An absent player gets the absent text and the pending tint instead of rank,
                // points and meters.
                string rank = info.IsAbsent ? SocietiesRaceGroupSeasonDefine.RoundAbsent.Get()
                    : SocietiesRaceGroupSeasonDefine.RoundMyRank.Format(info.MyRank, info.MyPoint, SocietiesRaceGroupDefine.Meters(info.MyRoundM));
                kit.AddBlock(SocietiesRaceGroupSeasonDefine.RoundSummaryHead.Get(),
                    $"{rank}\n{qual}", info.IsAbsent ? SocietiesRaceGroupUiKit.TintPending : (Color?)null);
            }
            kit.AddHeader(SocietiesRaceGroupSeasonDefine.RoundGroupHead.Get());
            if (info.List != null) {
                for (int i = 0; i < info.List.Count; i++) {
                    var r = info.List[i];
                    if (r == null) {
                        continue;
                    }
                    // NPC rows get a full-width space (U+3000) and the NPC tag after the name, and
                    // AddUnitRow draws their name muted.
                    string mark = r.IsNPC ? "\u3000" + SocietiesRaceGroupDefine.NpcTag.Get() : string.Empty;
                    // A rank of zero or below shows the empty placeholder.
                    string rank = r.Rank > 0 ? r.Rank.ToString() : SocietiesRaceGroupSeasonDefine.EmptyValue.Get();
                    string name = SocietiesRaceGroupDefine.UnitName(r) + mark;
                    string m = SocietiesRaceGroupDefine.Meters(r.RoundM);
                    string pt = SocietiesRaceGroupSeasonDefine.PointFormat.Format(r.Point);
                    AddUnitRow(kit, rank, name, m, pt, r.IsMine, r.IsNPC);
                }
            }
            // The season page stops after the group table, with no past rounds and no footer.
            if (inSeasonPage) {
                return;
            }
            kit.AddHeader(SocietiesRaceGroupSeasonDefine.RoundPrevHead.Get());
            if (info.PrevRounds == null || info.PrevRounds.Count == 0) {
                kit.AddNote(SocietiesRaceGroupSeasonDefine.RoundPrevNone.Get());
            } else {
                for (int i = 0; i < info.PrevRounds.Count; i++) {
                    var b = info.PrevRounds[i];
                    if (b == null) {
                        continue;
                    }
                    // Unregistered past rounds show the unregistered label and placeholders for
                    // meters and points.
                    if (SocietiesRaceGroupSeasonDefine.IsUnregistered(b, info.SeasonID)) {
                        AddUnitRow(kit, "R" + b.Round, SocietiesRaceGroupDefine.PhaseUnregistered.Get(),
                            SocietiesRaceGroupSeasonDefine.EmptyValue.Get(), SocietiesRaceGroupSeasonDefine.EmptyValue.Get(), false, false);
                        continue;
                    }
                    // Absent past rounds show 0 m and 0 points whatever is stored; for example, an
                    // absent round 3 gives "R3", the absent rank text, Meters(0) and
                    // PointFormat(0).
                    AddUnitRow(kit, "R" + b.Round,
                        SocietiesRaceGroupSeasonDefine.RankText(b.Rank, b.IsAbsent),
                        SocietiesRaceGroupDefine.Meters(b.IsAbsent ? 0L : b.RoundM),
                        SocietiesRaceGroupSeasonDefine.PointFormat.Format(b.IsAbsent ? 0 : b.Point),
                        false, false);
                }
            }
            kit.AddFooter(SocietiesRaceGroupSeasonDefine.RoundRewardHint.Get());
        }

        /// <summary>
        /// Spawns one row from the template and returns quietly if that fails; isMine picks the row
        /// tint and dim picks the muted name colour.
        /// </summary>
        private static void AddUnitRow(SocietiesRaceGroupUiKit kit, string rank, string name, string meters, string point, bool isMine, bool dim)
        {
            var row = kit.Spawn("tpl_UnitRow");
            if (row == null) {
                return;
            }
            SocietiesRaceGroupUiKit.SetTint(row, isMine ? SocietiesRaceGroupUiKit.TintMine : SocietiesRaceGroupUiKit.TintNormal);
            SocietiesRaceGroupUiKit.SetText(row, "t_UnitRank", rank);
            SocietiesRaceGroupUiKit.SetText(row, "t_UnitName", name, dim ? SocietiesRaceGroupUiKit.ColorMuted : SocietiesRaceGroupUiKit.ColorDark);
            SocietiesRaceGroupUiKit.SetText(row, "t_UnitM", meters);
            SocietiesRaceGroupUiKit.SetText(row, "t_UnitPoint", point);
        }
    }
}
