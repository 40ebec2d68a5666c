/*
 * Builds a result summary panel under a frame object and fills it with a pace line, a two-column
 * grid of label/value cells and wrapped notes, all drawn as copies of a template Text taken from
 * the award banner. Setup must run first to capture the banner, its starting position, the
 * template and the panel's parent. Show then renders the cached result, and while showing, a
 * Received event re-renders with the event's own result. Refresh turns a result into cell and note
 * lists, Layout positions pooled Text objects, stretches the frame background and moves the banner
 * below the frame, and a DOTween sequence animates a club rank change. Hide and OnDestroy undo the
 * static showing counter, which is shared by every instance.
 */
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// クラブ対抗戦の結果サマリーパネル。
    /// 自分結果（<see cref="ClubRaceGroupResult"/>）を、フレーム内部の固定幅パネルにペース行・2 列のセル・注記の順で中央寄せで組み立てる。
    /// </summary>
    public class ClubRaceGroupResultSummary : MonoBehaviour, IEventListener<ClubRaceGroupResultEvent>
    {
        // ===== フレーム内部の規定サイズとビジュアル仕様 =====
        private const float PanelWidth = 915f;
        private const float PanelPadding = 20f;
        private const float CellHeight = 56f;
        private const float NoteSpacing = 6f;      // 注記ブロック間の間隔
        private const float BlockGap = 16f;        // 各ブロックの間隔
        private const float NickNameGap = 16f;     // indicator_nickName の下辺とパネル上端の間隔
        private const float FrameBottomPadding = 36f; // 注記の下端とフレーム（＝パネル）下端の間隔
        /// <summary>
        /// Returned by ContentTopInFrame when the fraction module or its nickname rect is missing.
        /// </summary>
        private const float DefaultContentTop = 190f; // indicator_nickName 不明時の暫定上端
        // ラベル／値／注記／ペース行で文字サイズを分ける。
        private const int LabelFontSize = 30;
        private const int ValueFontSize = 34;
        private const int NoteFontSize = 28;
        private const int PaceLineFontSize = 38;
        private static readonly Color LabelColor = new Color(0.42f, 0.42f, 0.45f, 1f);
        private static readonly Color ValueColor = new Color(0.20f, 0.20f, 0.22f, 1f);
        private static readonly Color PositiveColor = new Color(0.18f, 0.60f, 0.22f, 1f);
        private static readonly Color NegativeColor = new Color(0.86f, 0.26f, 0.22f, 1f);
        private static readonly Color HighlightColor = new Color(0.86f, 0.56f, 0.05f, 1f);
        /// <summary>
        /// Seconds during which the rank cell shows only the old rank before the sequence callback
        /// switches it to "old → new".
        /// </summary>
        private const float OvertakeDelay = 0.6f;  // 新順位を出すまでの遅れ

        private const string ValidMark = "○";
        private const string InvalidMark = "×";

        /// <summary>
        /// Created by EnsurePanel on the first successful Refresh and reused afterwards; every
        /// pooled Text is its child.
        /// </summary>
        private RectTransform _panel;          // 都度生成するフレーム内部の規定サイズパネル
        private RectTransform _resultAward;    // 結果発表横断幕（Setup から注入）
        /// <summary>
        /// Layout resets the banner to this position before measuring, so offsets from earlier
        /// refreshes never add up.
        /// </summary>
        private Vector2 _awardOriginPos;       // 横断幕の編集時位置（Hide 時の原位置復帰に使う）
        private Text _template;                // 色・フォントを拝借してセルに複製する Text
        private RectTransform _frameAbove;     // パネルの親
        private QUAMEDOR.ClubRaceGroupResultFractionModule _fraction; // 背景高さ連動に使うフレーム側モジュール（見つからない場合あり）
        /// <summary>
        /// Guards ShowingCount so that repeated Show or Hide calls change it only once.
        /// </summary>
        private bool _isShowing;               // Show 〜 Hide の間
        private Tween _overtakeTween;
        private Text _paceLine;                // ペース1行テキスト

        /// <summary>Show〜Hide の間に表示中のサマリーの数。</summary>
        public static int ShowingCount { get; private set; }

        /// <summary>
        /// Index-aligned pools: _labels[i] and _values[i] form the i-th cell, and entries beyond
        /// the current cell count are hidden rather than destroyed.
        /// </summary>
        private readonly List<Text> _labels = new List<Text>();
        private readonly List<Text> _values = new List<Text>();
        private readonly List<Text> _notes = new List<Text>();

        private void Awake()
        {
            // Stays subscribed for the object's whole lifetime; OnEventTrigger ignores events
            // while not showing.
            EventMGR.Subscribe<ClubRaceGroupResultEvent>(this);
        }

        private void OnDestroy()
        {
            EventMGR.UnSubscribe<ClubRaceGroupResultEvent>(this);
            _overtakeTween?.Kill();
            if (_isShowing)
                ShowingCount--; // Hide が走らずに破棄されるケースに備え、表示中の数を戻す
        }

        /// <summary>
        /// フレームと結果発表横断幕の参照を受け取る。パネルはフレーム側オブジェクトの子に都度生成する。
        /// </summary>
        public void Setup(GameObject resultFraction, GameObject resultAward)
        {
            // The position read here becomes the baseline that Hide restores and Layout offsets
            // from.
            _resultAward = resultAward.GetComponent<RectTransform>();
            _awardOriginPos = _resultAward.anchoredPosition;
            // セル文字の色・フォントを横断幕のタイトルから取る
            var source = resultAward.transform.Find("obj_title/txt_Title");
            _template = source != null ? source.GetComponent<Text>() : null;
            // Falls back to the first Text anywhere under the banner, inactive ones included; if
            // there is none, _template stays null and Refresh shows nothing.
            if (_template == null)
                _template = resultAward.GetComponentInChildren<Text>(true);
            var above = resultFraction.transform.Find("img_OverBackground1");
            // The panel's parent is the over-background child when it exists, otherwise the frame
            // root itself.
            _frameAbove = (RectTransform)(above != null ? above : resultFraction.transform);
            // May be null; every use checks it, which skips background resizing and makes
            // ContentTopInFrame use DefaultContentTop.
            _fraction = _frameAbove.GetComponent<QUAMEDOR.ClubRaceGroupResultFractionModule>();
        }

        /// <summary>
        /// 表示する。キャッシュ済みの結果を使う。
        /// </summary>
        public void Show()
        {
            if (!_isShowing)
                ShowingCount++;
            _isShowing = true;
            // Renders whatever is cached right now; a later Received event replaces it.
            Refresh(Singleton<CacheData>.Inst.ClubRaceGroupResult);
        }

        /// <summary>非表示にし、横断幕の位置と背景の追加高さを戻す。</summary>
        public void Hide()
        {
            if (_isShowing)
                ShowingCount--;
            _isShowing = false;
            _overtakeTween?.Kill();
            if (_panel != null)
                _panel.gameObject.SetActive(false);
            if (_resultAward != null)
                _resultAward.anchoredPosition = _awardOriginPos;
            if (_fraction != null)
                _fraction.SetOverBackgroundExtraHeight(0f);
        }

        public void OnEventTrigger(ClubRaceGroupResultEvent events)
        {
            if (!_isShowing)
                return;
            // Other event types are ignored, and the result carried by the event is rendered
            // directly instead of being reread from the cache.
            if (events.Type == ClubRaceGroupResultEventType.Received)
                Refresh(events.Result);
        }

        /// <summary>走行なしの注記行。出ないものは null。
        /// Outcome 4（相手不在）／5（相手放棄）／6（自分放棄）を出し分ける。</summary>
        public static string OutcomeNote(int outcome)
        {
            // Only outcomes 4, 5 and 6 produce a note; any other value returns null, so Refresh
            // adds no outcome note.
            switch (outcome)
            {
                case 4: return SocietiesRaceGroupDefine.ResultOpponentAbsent.Get();
                case 5: return SocietiesRaceGroupDefine.ResultOpponentForfeit.Get();
                case 6: return SocietiesRaceGroupDefine.ResultSelfForfeit.Get();
                default: return null;
            }
        }

        /// <summary>補填の注記を出す条件。Outcome 4 の文言と重複させない。</summary>
        public static bool ShowRefundedNote(ClubRaceGroupResult result)
        {
            // Outcome 4 already has its own note, so a refunded run with Outcome 4 shows only the
            // opponent-absent note.
            return result.RunRefunded && result.Outcome != 4;
        }

        /// <summary>ペース1行（ペース名・勝敗・距離）。Outcome 5 は勝ち、6 は負けとして扱う。結果がなければ null。</summary>
        public static string PaceLine(ClubRaceGroupResult result)
        {
            string resultText;
            // Outcome 4 and any unlisted value return null, which makes Layout hide the pace line
            // and skip its row.
            switch (result.Outcome)
            {
                case 1: resultText = SocietiesRaceGroupDefine.ResultWin.Get(); break;
                case 2: resultText = SocietiesRaceGroupDefine.ResultLose.Get(); break;
                case 3: resultText = SocietiesRaceGroupDefine.ResultTie.Get(); break;
                case 5: resultText = SocietiesRaceGroupDefine.ResultWin.Get(); break;
                case 6: resultText = SocietiesRaceGroupDefine.ResultLose.Get(); break;
                default: return null;
            }
            // ClampPace keeps the index inside PaceName, and the match distance is passed through
            // SignedNumber before formatting.
            string paceName = ClubRaceGroupPaceDefine.PaceName[ClubRaceGroupPaceDefine.ClampPace(result.Pace)].Get();
            return SocietiesRaceGroupDefine.ResultPaceLine.Format(paceName, resultText, SocietiesRaceGroupDefine.SignedNumber(result.MatchM));
        }

        /// <summary>自分の貢献度順位の表示（0 以下は順位なしの表示）。</summary>
        public static string RankText(int rank)
        {
            // A zero or negative rank shows the no-rank text instead of a number.
            if (rank <= 0)
                return SocietiesRaceGroupDefine.MyRankNone.Get();
            return SocietiesRaceGroupDefine.MyRank.Format(rank);
        }

        /// <summary>増減の符号で色を変える（0 は値色）。</summary>
        public static Color SignColor(long value)
        {
            // A zero change maps to ValueColor, so it looks like an ordinary value.
            if (value > 0) return PositiveColor;
            if (value < 0) return NegativeColor;
            return ValueColor;
        }

        private void Refresh(ClubRaceGroupResult result)
        {
            // 結果がないときは何も出さない
            if (result == null || _template == null)
            {
                if (_panel != null) _panel.gameObject.SetActive(false);
                if (_fraction != null) _fraction.SetOverBackgroundExtraHeight(0f); // 残っていた追加高さを戻す
                return;
            }
            EnsurePanel();
            // Killed before rebuilding so that an older sequence cannot overwrite the rank cell
            // after the new text is set.
            _overtakeTween?.Kill();

            // Order matters: index 4 is the club rank cell, which Refresh later hands to
            // PlayOvertake. The list always has six cells, plus a seventh medal cell only when
            // MedalAdd > 0.
            var cells = new List<(string Label, string Value, Color Sign)>
            {
                (SocietiesRaceGroupDefine.ResultMatchM.Get(), SocietiesRaceGroupDefine.Meters(result.MatchM, true), SignColor(result.MatchM)),
                (SocietiesRaceGroupDefine.ResultContrib.Get(), SocietiesRaceGroupDefine.Meters(result.ContribDelta, true), SignColor(result.ContribDelta)),
                (SocietiesRaceGroupDefine.ResultRoundNet.Get(), SocietiesRaceGroupDefine.Meters(result.RoundNetBefore, false) + " → " + SocietiesRaceGroupDefine.Meters(result.RoundNetAfter, false), ValueColor),
                (SocietiesRaceGroupDefine.ResultRoundContrib.Get(), SocietiesRaceGroupDefine.Meters(result.RoundContribAfter, false), ValueColor),
                (SocietiesRaceGroupDefine.ResultClubRank.Get(), RankText(result.ClubRankAfter), ValueColor),
                (SocietiesRaceGroupDefine.ResultValid.Get(), result.IsValid ? ValidMark : InvalidMark, result.IsValid ? PositiveColor : NegativeColor),
            };
            // For example, MedalAdd 1200 shows "×1,200" with invariant digit grouping.
            if (result.MedalAdd > 0)
                cells.Add((SocietiesRaceGroupDefine.ResultMedal.Get(), "×" + result.MedalAdd.ToString("N0", CultureInfo.InvariantCulture), HighlightColor));
            var notes = new List<(string Text, Color Sign)>();
            string outcomeNote = OutcomeNote(result.Outcome);
            if (outcomeNote != null)
                notes.Add((outcomeNote, HighlightColor));
            if (ShowRefundedNote(result))
                notes.Add((SocietiesRaceGroupDefine.ResultRunRefunded.Get(), HighlightColor));
            // Added whenever the contribution delta differs from the match distance, for example
            // MatchM -300 with ContribDelta 0.
            if (result.ContribDelta != result.MatchM)
                notes.Add((SocietiesRaceGroupDefine.ResultDailyFloor.Get(), LabelColor));
            string paceLine = PaceLine(result);
            Layout(paceLine, SignColor(result.MatchM), cells, notes);
            // Needs a positive previous rank to animate from. It runs after Layout, so it replaces
            // the after-rank text that Layout just wrote.
            if (result.IsRankChanged && result.ClubRankBefore > 0)
                PlayOvertake(_values[4], result.ClubRankBefore, result.ClubRankAfter);
        }

        /// <summary>
        /// パネルの組み立て。上からペース行、2 列のセル、注記の順に積み、パネルの高さとフレーム背景の追加高さ、横断幕の位置を合わせる。
        /// </summary>
        private void Layout(string paceLine, Color paceColor, List<(string Label, string Value, Color Sign)> cells, List<(string Text, Color Sign)> notes)
        {
            // 915 - 2 × 20 gives 875 content width, so each column is 437.5 wide.
            float contentWidth = PanelWidth - PanelPadding * 2f;
            float half = contentWidth / 2f;
            // Rows are stacked downward, so y becomes more negative as content is added.
            float y = 0f; // パネル内での次の行の上端（下方向を負で積む）

            // ペースライン 1 行
            if (_paceLine == null)
                _paceLine = GetOrCreate(new List<Text>(), 0, "race_pace", TextAnchor.MiddleCenter, PaceLineFontSize);
            _paceLine.gameObject.SetActive(paceLine != null);
            if (paceLine != null)
            {
                _paceLine.text = paceLine;
                _paceLine.color = paceColor;
                Place(_paceLine.rectTransform, -contentWidth / 2f, y, contentWidth, CellHeight);
                y -= CellHeight;
            }

            // セルを 2 列で積む
            int cellRows = (cells.Count + 1) / 2;
            // Loops over the larger of the new cell count and the pool size, so leftovers from a
            // longer earlier result get hidden.
            for (int i = 0; i < Mathf.Max(cells.Count, _labels.Count); i++)
            {
                bool visible = i < cells.Count;
                var label = GetOrCreate(_labels, i, "race_lbl", TextAnchor.MiddleLeft, LabelFontSize);
                var value = GetOrCreate(_values, i, "race_val", TextAnchor.MiddleRight, ValueFontSize);
                label.gameObject.SetActive(visible);
                value.gameObject.SetActive(visible);
                if (!visible)
                    continue;
                value.rectTransform.localScale = Vector3.one; // 前回の順位演出（DOPunchScale）の変形を持ち越さない
                // Even indices go in the left column and odd ones in the right; for example i = 3
                // gives x = -437.5 + 437.5 = 0 and rowY = y - 56.
                float x = -contentWidth / 2f + i % 2 * half;
                float rowY = y - i / 2 * CellHeight;
                // The label takes 55% of the column (240.625), and the value takes the rest minus
                // padding (196.875 - 20 = 176.875).
                Place(label.rectTransform, x, rowY, half * 0.55f, CellHeight);
                Place(value.rectTransform, x + half * 0.55f, rowY, half * 0.45f - PanelPadding, CellHeight);
                label.text = cells[i].Label;
                label.color = LabelColor;
                value.text = cells[i].Value;
                value.color = cells[i].Sign;
            }
            // Advances by whole rows even when the last row holds a single cell.
            y -= cellRows * CellHeight;

            // 注記ブロック：幅いっぱいで折り返し、測った高さで積む
            for (int i = 0; i < Mathf.Max(notes.Count, _notes.Count); i++)
            {
                var text = GetOrCreate(_notes, i, "race_note", TextAnchor.MiddleCenter, NoteFontSize);
                bool visible = i < notes.Count;
                text.gameObject.SetActive(visible);
                if (visible)
                {
                    text.text = notes[i].Text;
                    text.color = notes[i].Sign;
                    text.horizontalOverflow = HorizontalWrapMode.Wrap;
                    // Placed with zero height first so the preferred height measured next reflects
                    // the text wrapped at full content width.
                    Place(text.rectTransform, -contentWidth / 2f, y - NoteSpacing, contentWidth, 0f);
                    // FrameBottomPadding also works as a minimum note height of 36. Because each
                    // note is placed NoteSpacing lower, it takes h + 6 in total.
                    float h = Mathf.Max(LayoutUtility.GetPreferredHeight(text.rectTransform), FrameBottomPadding);
                    text.rectTransform.sizeDelta = new Vector2(contentWidth, h);

                    y -= h + NoteSpacing;
                }
            }

            // パネルはニックネーム帯下端から NickNameGap 空けて置く
            float panelHeight = -y;
            float contentTop = ContentTopInFrame() + NickNameGap;
            _panel.sizeDelta = new Vector2(PanelWidth, panelHeight);
            _panel.anchoredPosition = new Vector2(0f, -contentTop);
            _panel.gameObject.SetActive(true);

            // フレーム背景をパネル下端＋下余白まで伸ばす
            if (_fraction != null)
                _fraction.SetOverBackgroundExtraHeight(contentTop + panelHeight + FrameBottomPadding - _fraction.OverBackgroundBaseHeight);

            // 結果発表横断幕の上端をフレーム下端から NickNameGap 下に合わせる
            if (_resultAward != null)
            {
                // Reset first so the banner's top is measured from its original position rather
                // than from the previous Layout's offset.
                _resultAward.anchoredPosition = _awardOriginPos;
                float resultAwardTop = TopInParent(_resultAward, transform);
                // Both edges are expressed in this component's transform space. The banner is then
                // shifted so its top sits NickNameGap below the frame's bottom.
                float awardLimit = BottomInParent(_frameAbove, transform) - NickNameGap;
                _resultAward.anchoredPosition = _awardOriginPos + new Vector2(0f, awardLimit - resultAwardTop);
            }
        }

        /// <summary>フレーム上端からニックネーム帯下端までの距離。ニックネーム帯が不明なときは暫定値。</summary>
        private float ContentTopInFrame()
        {
            var nickName = _fraction != null ? _fraction.NickNameRect : null;
            if (nickName == null)
                return DefaultContentTop;
            // Starts from the nickname rect's bottom edge in its own space, then adds each level's
            // pivot position in its parent to express it in frame space.
            float top = nickName.rect.yMin;
            for (RectTransform t = nickName; t != null && (Transform)t != _frameAbove; t = t.parent as RectTransform)
                top += PivotYInParent(t);
            // Converts to a distance below the frame's top edge; for example frame yMax 300 and
            // nickname bottom at 120 give 180.
            return _frameAbove.rect.yMax - top;
        }

        /// <summary>
        /// 子要素の pivot の、親の rect 中央を原点とした局所座標での y 位置。
        /// anchor・pivot・親の高さから求める。
        /// </summary>
        private static float PivotYInParent(RectTransform t)
        {
            var parent = t.parent as RectTransform;
            if (parent == null)
                return t.localPosition.y;
            Rect r = parent.rect;
            // The anchor reference is interpolated between anchorMin and anchorMax by pivot y,
            // then anchoredPosition is added. For example, parent height 200 (yMin -100), anchors
            // and pivot at 1 and anchoredPosition -30 give -100 + 200 - 30 = 70.
            return r.yMin + Mathf.Lerp(t.anchorMin.y, t.anchorMax.y, t.pivot.y) * r.height
                + t.anchoredPosition.y;
        }

        /// <summary>
        /// 追い抜き演出：変更前の順位を出し、遅れて新順位を出して弾ませる。
        /// </summary>
        private void PlayOvertake(Text rankValue, int before, int after)
        {
            rankValue.text = RankText(before);
            rankValue.color = ValueColor;
            var t = rankValue.rectTransform;
            _overtakeTween = DOTween.Sequence()
                .AppendInterval(OvertakeDelay)
                .AppendCallback(() =>
                {
                    rankValue.text = RankText(before) + " → " + RankText(after);
                    // A lower number is an improvement and gets HighlightColor, so 5 → 3 is
                    // highlighted and 3 → 5 uses NegativeColor.
                    rankValue.color = after < before ? HighlightColor : NegativeColor;
                })
                .Append(t.DOPunchScale(Vector3.one * 0.3f, 0.45f, 6, 0.6f))
                .SetLink(gameObject);
        }

        private void EnsurePanel()
        {
            if (_panel != null)
                return;
            var panel = new GameObject("race_ResultSummary", typeof(RectTransform));
            _panel = panel.GetComponent<RectTransform>();
            _panel.SetParent(_frameAbove, false);
            // Top-center anchor with a top pivot, so Layout's negative anchoredPosition y is the
            // distance below the frame's top.
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 1f);
            _panel.pivot = new Vector2(0.5f, 1f);
            // 同じ親の他の表示より手前に出す
            _panel.SetAsLastSibling();
        }

        private Text GetOrCreate(List<Text> pool, int index, string prefix, TextAnchor alignment, int fontSize)
        {
            if (index < pool.Count)
                return pool[index];
            // Cloned from the banner text to inherit its font and color; everything layout-related
            // is overwritten below.
            var t = Instantiate(_template, _panel, false);
            t.name = $"{prefix}_{index}";
            t.raycastTarget = false;
            t.alignment = alignment;
            // 文字サイズはコードで上書きする
            t.fontSize = fontSize;
            t.resizeTextForBestFit = false;
            // Cells stay on one line; Layout switches notes to Wrap.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            foreach (var effect in t.GetComponents<BaseMeshEffect>())
                effect.enabled = false; // 横断幕の文字の装飾（輪郭など）をセルに持ち込まない
            var rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            // Top-left pivot under a top-center anchor makes Place's x an offset from the panel
            // center, so -437.5 is the left content edge, 20 inside the panel.
            rt.pivot = new Vector2(0f, 1f);
            t.gameObject.SetActive(true);
            pool.Add(t);
            return t;
        }

        /// <summary>RectTransform をパネル基準座標に置く（x は pivot (0,1) の左端）。</summary>
        private static void Place(RectTransform rt, float x, float y, float width, float height)
        {
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// rt のボックス下辺を root 基準で求める。
        /// </summary>
        private static float BottomInParent(RectTransform rt, Transform root)
        {
            // The edge in root space is the rect edge in its own local space plus the summed
            // offsets of the chain.
            return rt.rect.yMin + OffsetInParent(rt, root);
        }

        /// <summary>ボックスの上辺を root 基準で求める。</summary>
        private static float TopInParent(RectTransform rt, Transform root)
        {
            return rt.rect.yMax + OffsetInParent(rt, root);
        }

        /// <summary>node から root までの localPosition.y の合計。</summary>
        private static float OffsetInParent(Transform node, Transform root)
        {
            float value = 0f;
            // Only the y translations of each transform up to root are summed.
            for (Transform t = node; t != null && t != root; t = t.parent)
                value += t.localPosition.y;
            return value;
        }
    }
}
