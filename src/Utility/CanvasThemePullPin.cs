/*
 * Runs the on-screen pin-pulling mini game. Begin looks up the level, wraps it in a PullPinBoard
 * and builds the whole board from plain colored rectangles. A click on a pin's hit area slides
 * that pin away with a tween; when the tween ends, Settle asks the board to pull the pin and
 * redraws every zone. One `_pending` sequence is shared by the pull tween and the delayed hand-off
 * of the result, so KillPending runs before each new one and on Begin, Abort and destroy. The
 * `_busy` flag and the captured board or session make late callbacks from an earlier run do
 * nothing. A clear or fail shows a dimmed result panel, then after a pause passes the result, with
 * attempt count and pull order, to `session.Finish`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.UI;

namespace Utility
{
    /// <summary>
    /// 插銷小遊戲的面板表現。
    ///
    /// 怎麼玩：每區肚子一個水平插銷，點一下把插銷拔掉，肚子裡除了霜燄以外的東西
    /// 順著已開的插銷流向下一區。熔岩碰到水變成石頭；熔岩燒到霜燄或零件箱就失敗，
    /// 機器人掉進熔岩會被吞掉；機器人撞到霜燄也失敗。
    /// 零件箱送到霜燄身邊、機器人全停機就過關。
    /// </summary>
    public class CanvasThemePullPin : BaseUIController, IThemeMiniGame
    {
        /// <summary>
        /// Stars awarded on every clear; this panel has no other grading path.
        /// </summary>
        private const int ClearStars = 3;

        /// <summary>
        /// Keys for the extra raw fields Fill attaches to the result: the session's attempt count
        /// and the comma-joined pull order.
        /// </summary>
        private const string RawTries = "tries";
        private const string RawPinOrder = "pinOrder";

        /// <summary>
        /// A pulled pin slides PullDistance board units toward its ring side over PullDuration
        /// seconds while fading out; at the default scale of 3 that is 210 canvas units.
        /// </summary>
        private const float PullDuration = 0.33f;
        private const float PullDistance = 70f;

        private static readonly Color ZoneColor = new Color32(76, 101, 116, 255);
        private static readonly Color ZoneBorderColor = new Color32(14, 22, 28, 255);

        private static string PlayTip => ThemeSeasonEvents.Msg(40401,
            "點插銷拔掉它\n零件箱送到霜燄身邊＋機器人全停機＝過關");

        private static readonly Color PinColor = new Color32(232, 223, 196, 255);
        private static readonly Color PinRingColor = new Color32(216, 207, 181, 255);

        private static string TxtHud => ThemeSeasonEvents.Msg(40402, "機器人 {0}｜零件箱 {1}");
        private static string TxtHeroToken => ThemeSeasonEvents.Msg(1101, "霜燄");
        /// <summary>
        /// Bottom-to-top order of the liquid layers in DrawZones; items not in this list are drawn
        /// as tokens instead.
        /// </summary>
        private static readonly PullPinItem[] LiquidOrder = { PullPinItem.Lava, PullPinItem.Water, PullPinItem.Stone };

        private static string TxtBotToken => ThemeSeasonEvents.Msg(40403, "機");
        private static string TxtGoldToken => ThemeSeasonEvents.Msg(40404, "箱");

        #region 變數

        public ThemeMiniGameType Type => ThemeMiniGameType.PullPin;

        private UnityEngine.UI.Text _title;
        private UnityEngine.UI.Text _subTitle;
        private UnityEngine.UI.Text _hud;
        private UnityEngine.UI.Text _hint;
        private UnityEngine.UI.Text _tip;
        private RectTransform _board;
        private GameObject _resultDim;
        private UnityEngine.UI.Text _resultText;

        /// <summary>板子座標 → 畫布換算；板 330 寬。</summary>
        private float _scale = 3f;

        /// <summary>每區肚子的「水位框」節點，重畫內容時只動它。</summary>
        private readonly Dictionary<string, RectTransform> _zoneContents = new Dictionary<string, RectTransform>();

        /// <summary>每根插銷一個 GameObject（插銷本體＋圓環＋可點區），拔掉時移開並淡出。</summary>
        private readonly Dictionary<string, RectTransform> _pinViews = new Dictionary<string, RectTransform>();

        /// <summary>重畫液體前的排序暫存——避免每區新開一次性清單。</summary>
        private readonly List<PullPinItem> _liquidBuffer = new List<PullPinItem>();

        /// <summary>
        /// Current session and board; both are null after Abort, which lets Settle and FinishLater
        /// drop stale callbacks.
        /// </summary>
        private ThemeMiniGameSession _session;
        private PullPinBoard _state;
        /// <summary>
        /// True from a pin click until its Settle runs, blocking further pin clicks.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// The single live tween sequence: either a pull animation or the delayed result hand-off.
        /// </summary>
        private Sequence _pending;

        #endregion

        public void Begin(ThemeMiniGameSession session)
        {
            // Stops any tween left from a previous run so its callback cannot fire against the new
            // board.
            KillPending();
            _session = session;

            PullPinLevelData level = PullPinLevels.Get(session.Level);
            // An unknown level number ends the session at once instead of building an empty board.
            if (level == null)
            {
                Debug.LogError($"[ThemeMiniGame][PullPin] 沒有第 {session.Level} 關");
                session.Quit();
                return;
            }

            // A fresh board on every Begin, so Retry replays the level from its starting layout.
            _state = new PullPinBoard(level);
            _busy = false;

            BuildBoard();
            RefreshTexts();
            // Hides the result panel left over from a previous clear or fail.
            _resultDim.SetActive(false);
            ShowCanvas();
        }

        public void Abort()
        {
            KillPending();
            _session = null;
            _state = null;
            HideCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _title = GetCachedComponent<UnityEngine.UI.Text>("txt_Title");
            _subTitle = GetCachedComponent<UnityEngine.UI.Text>("txt_SubTitle");
            _hud = GetCachedComponent<UnityEngine.UI.Text>("txt_Hud");
            _hint = GetCachedComponent<UnityEngine.UI.Text>("txt_Hint");
            _tip = GetCachedComponent<UnityEngine.UI.Text>("txt_Tip");
            _board = GetCachedComponent<RectTransform>("Board");
            _resultDim = GetCachedGameObject("img_ResultDim");
            _resultText = GetCachedComponent<UnityEngine.UI.Text>("txt_Result");

            // The tip text never changes, so it is set once here; title, subtitle and hint change
            // per level in RefreshTexts.
            if (_tip != null) _tip.text = PlayTip;
            ThemeMiniGameDefine.ApplySkeletonButtonText(
                GetCachedGameObject("btn_Retry"), GetCachedGameObject("btn_Quit"), GetCachedGameObject("btn_Back"));

            HideCanvas();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // The null-conditional calls make these buttons do nothing after Abort has cleared the
            // session.
            BindClick("btn_Back", () => _session?.Quit());
            BindClick("btn_Quit", () => _session?.Quit());
            BindClick("btn_Retry", () => _session?.Retry());
        }

        protected override void OnDestroy()
        {
            // Kills the sequence before the object goes away; SetLink also ties each tween to this
            // GameObject.
            KillPending();
            base.OnDestroy();
        }

        #region 玩法

        private void OnClickPin(string pinId)
        {
            // Clicks are ignored while a pull is animating, when there is no board, or once the
            // game is over.
            if (_busy || _state == null || _state.IsOver)
            {
                return;
            }

            PullPinBoard.Pin pin = _state.FindPin(pinId);
            if (pin == null || pin.Open)
            {
                return;
            }

            // 動畫期間不讓再點東西
            _busy = true;

            // Captures the board so Settle can tell whether Begin or Abort replaced it before the
            // tween finished.
            PullPinBoard state = _state;
            RectTransform view = _pinViews[pinId];
            // Right pins slide right and the others slide left; for example, a right pin on a
            // 990-wide board (scale 3) moves +210 canvas units.
            float offset = (pin.Data.Right ? PullDistance : -PullDistance) * _scale;
            // BuildBoard adds a CanvasGroup to every pin view, so one is present here.
            CanvasGroup fade = view.GetComponent<CanvasGroup>();
            // 動畫期間不讓再點別根
            fade.blocksRaycasts = false;

            KillPending();
            // The move and the fade run together, and the board only applies the pull after both
            // finish.
            _pending = DOTween.Sequence()
                .Append(view.DOAnchorPosX(view.anchoredPosition.x + offset, PullDuration).SetEase(Ease.InQuad))
                .Join(fade.DOFade(0f, PullDuration))
                .AppendCallback(() => Settle(state, pinId))
                .SetLink(gameObject);
        }

        private void Settle(PullPinBoard state, string pinId)
        {
            // Ignores a pull whose board was replaced or cleared while it animated.
            if (state != _state)
            {
                return;
            }

            // Pull returns Ignored, Continue, Clear or Fail; for Ignored and Continue this step
            // only redraws and re-enables clicks.
            PullPinOutcome outcome = state.Pull(pinId);
            _busy = false;
            DrawZones();
            RefreshHud();

            // Keeps the session that produced this outcome; FinishLater compares it with
            // `_session` before finishing.
            ThemeMiniGameSession session = _session;
            if (outcome == PullPinOutcome.Clear)
            {
                // 過關也留個畫面——HUD 最終值可見、不要一閃就跳走
                ShowBoardResult(ThemeMiniGameDefine.ClearText + ThemeMiniGameDefine.StarText(ClearStars));
                ThemeMiniGameResult result = ThemeMiniGameResult.Clear(session.Level, ClearStars);
                // A clear waits 0.9 seconds and a fail 1.3 seconds before the result is handed
                // over.
                FinishLater(session, Fill(result, session, state), 0.9f);
            }
            else if (outcome == PullPinOutcome.Fail)
            {
                // The fail reason set by the board appears in smaller text under the fail heading.
                ShowBoardResult(ThemeMiniGameDefine.FailText + "\n<size=40>" + state.FailReason + "</size>");
                ThemeMiniGameResult result = ThemeMiniGameResult.Fail(session.Level, state.FailReason);
                FinishLater(session, Fill(result, session, state), 1.3f);
            }
        }

        private static ThemeMiniGameResult Fill(ThemeMiniGameResult result, ThemeMiniGameSession session,
            PullPinBoard state)
        {
            // For example, an Attempt of 3 after pulling p1 and then p3 gives tries 3 and pinOrder
            // "p1,p3".
            return result.SetRaw(RawTries, session.Attempt).SetRaw(RawPinOrder, string.Join(",", state.PullOrder));
        }

        /// <summary>延遲交出結果，面板留成果畫面。</summary>
        private void FinishLater(ThemeMiniGameSession session, ThemeMiniGameResult result, float delay)
        {
            KillPending();
            _pending = DOTween.Sequence()
                .AppendInterval(delay)
                .AppendCallback(() =>
                {
                    // Skips the hand-off if Abort or a new Begin changed the session during the
                    // delay.
                    if (_session == session)
                    {
                        session.Finish(result);
                    }
                })
                .SetLink(gameObject);
        }

        private void KillPending()
        {
            // Kill(false) stops the sequence without completing it, so its remaining callbacks
            // never run.
            _pending?.Kill(false);
            _pending = null;
        }

        #endregion

        #region 畫面文字

        private void RefreshTexts()
        {
            PullPinLevelData data = _state.Level;
            _title.text = ThemeMiniGameDefine.TitleText(_session.Level, data.Title);
            _subTitle.text = ThemeMiniGameDefine.SubTitleText(_session);
            if (_hint != null) _hint.text = data.Hint;
            RefreshHud();
        }

        private void RefreshHud()
        {
            // Gold is shown as 1 or 0 depending only on whether any gold is present, whatever its
            // count.
            _hud.text = string.Format(TxtHud, _state.BotCount, _state.HasGold ? 1 : 0);
        }

        private void ShowBoardResult(string text)
        {
            _resultText.text = text;
            _resultDim.SetActive(true);
        }

        #endregion

        #region 建版

        /// <summary>
        /// 版上不放圖：每區肚子＝兩張顏色方塊（外框＋內襯），肚子裡的液體＝方塊
        /// 分層填進容器；每根插銷一條橫條，一端一個圓環，圓環附近是可點區。
        /// </summary>
        private void BuildBoard()
        {
            // 重建清掉舊的物件
            for (int i = _board.childCount - 1; i >= 0; i--)
            {
                // Destroy takes effect at the end of the frame, so walking the children by index
                // from the end is not disturbed; the two maps are cleared next to drop references
                // to these views.
                Destroy(_board.GetChild(i).gameObject);
            }

            _zoneContents.Clear();
            _pinViews.Clear();

            // 以實際板子尺寸換算（板寬 330 單位）
            _scale = _board.rect.width > 0f ? _board.rect.width / 330f : 3f;

            // 先鋪所有水位框，插銷再疊上去（插銷會蓋過 zone 的邊界）
            foreach (PullPinBoard.Zone zone in _state.Zones)
            {
                PullPinZoneData d = zone.Data;
                // Zones are laid out first so that pins, added later as siblings, draw over zone
                // borders. BoardRect multiplies by `_scale`, which is board width / 330 (a
                // 990-wide board gives 3), or 3 while the rect width is still 0.
                RectTransform frame = BoardRect("zone_" + d.Id, _board, d.X, d.Y, d.Width, d.Height);
                frame.gameObject.AddComponent<Image>().color = ZoneBorderColor;

                // The inner panel is inset 3 board units on each side, so the border color shows
                // as a frame; RectMask2D clips liquid layers and tokens to it.
                RectTransform content = Child("img_Zone", frame);
                content.offsetMin = new Vector2(3f, 3f) * _scale;
                content.offsetMax = new Vector2(-3f, -3f) * _scale;
                content.gameObject.AddComponent<Image>().color = ZoneColor;
                content.gameObject.AddComponent<RectMask2D>();
                // DrawZones only clears and refills this inner panel, leaving the frame and the
                // pins in place.
                _zoneContents[d.Id] = content;
            }

            // 插銷：橫條＋一端的圓環＋可點區
            foreach (PullPinBoard.Pin pin in _state.Pins)
            {
                // A pin bar spans its From zone's width plus 6 units on each side, and is 12 units
                // tall, centered on the pin's Y.
                PullPinZoneData belly = _state.FindZone(pin.Data.From).Data;
                RectTransform view = BoardRect("pin_" + pin.Data.Id, _board, belly.X - 6f,
                    pin.Data.Y - 6f, belly.Width + 12f, 12f);
                // The CanvasGroup lets OnClickPin fade the whole pin and stop its raycasts in one
                // place.
                view.gameObject.AddComponent<CanvasGroup>();

                var body = view.gameObject.AddComponent<Image>();
                body.color = PinColor;
                // The body and ring do not take raycasts, so only the hit child receives clicks.
                body.raycastTarget = false;

                RectTransform ring = Child("img_Ring", view);
                // The ring is anchored at the right end for Right pins and at the left end
                // otherwise; it is 24 units wide and centered 10 units outside the bar's edge.
                ring.anchorMin = ring.anchorMax = new Vector2(pin.Data.Right ? 1f : 0f, 0.5f);
                ring.pivot = new Vector2(0.5f, 0.5f);
                ring.sizeDelta = new Vector2(24f, 24f) * _scale;
                ring.anchoredPosition = new Vector2((pin.Data.Right ? 10 : -10) * _scale, 0f);
                var ringImage = ring.gameObject.AddComponent<Image>();
                ringImage.color = PinRingColor;
                ringImage.raycastTarget = false;

                RectTransform hit = Child("btn_Hit", view);
                // The hit area reaches 10 units above and below the 12-unit bar. On the ring side
                // it extends 26 units past the end, covering the ring, which reaches 22 units out;
                // on the other side it extends 4 units.
                hit.offsetMin = new Vector2(pin.Data.Right ? -4f : -26f, -10f) * _scale;
                hit.offsetMax = new Vector2(pin.Data.Right ? 26f : 4f, 10f) * _scale;
                // A clear Image gives the hit area a raycast target without showing anything.
                hit.gameObject.AddComponent<Image>().color = Color.clear;
                // Captured per pin, so each handler reports its own id.
                string id = pin.Data.Id;
                hit.gameObject.AddComponent<ClickEvent>().OnClickCall = () => OnClickPin(id);

                _pinViews[id] = view;
            }

            DrawZones();
        }

        /// <summary>只動內容層，重畫每個肚子的液體與物件。</summary>
        private void DrawZones()
        {
            foreach (PullPinBoard.Zone zone in _state.Zones)
            {
                RectTransform content = _zoneContents[zone.Data.Id];
                for (int i = content.childCount - 1; i >= 0; i--)
                {
                    Destroy(content.GetChild(i).gameObject);
                }

                List<PullPinItem> items = zone.Items;
                // One list is reused for every zone and cleared before each zone.
                List<PullPinItem> liquids = _liquidBuffer;
                liquids.Clear();
                foreach (PullPinItem liquid in LiquidOrder)
                {
                    if (items.Contains(liquid))
                    {
                        liquids.Add(liquid);
                    }
                }

                // Each liquid gets an equal share of the bottom 52% of the zone, rounded to a
                // whole percent: one liquid gets 0.52, two get 0.26 each, three get 0.17 each.
                float layerHeight = Mathf.Round(52f / Mathf.Max(1, liquids.Count)) / 100f;
                for (int i = 0; i < liquids.Count; i++)
                {
                    RectTransform layer = Child("img_" + liquids[i], content);
                    layer.anchorMin = new Vector2(0f, i * layerHeight);
                    layer.anchorMax = new Vector2(1f, (i + 1) * layerHeight);
                    layer.offsetMin = layer.offsetMax = Vector2.zero;
                    layer.gameObject.AddComponent<Image>().color = ItemColor(liquids[i]);
                }

                // Tokens stand at 46% of the zone's height above liquid, or near the floor at 6%
                // when the zone holds no liquid.
                float liquidTop = liquids.Count > 0 ? 0.46f : 0.06f;

                bool hasGold = items.Contains(PullPinItem.Gold);
                bool hasHero = items.Contains(PullPinItem.Hero);
                int bots = 0;
                foreach (PullPinItem item in items)
                {
                    if (item == PullPinItem.Ghost)
                    {
                        bots++;
                    }
                }

                for (int i = 0; i < bots; i++)
                {
                    // A single bot is centered; several bots spread out from 0.35 in steps of 0.3,
                    // so three bots sit at 0.35, 0.65 and 0.95.
                    Token(content, PullPinItem.Ghost, bots > 1 ? 0.35f + i * 0.3f : 0.5f, liquidTop, 40f, 44f,
                        TxtBotToken);
                }

                if (hasGold)
                {
                    // When gold and hero share a zone they sit side by side, gold at 0.72 and hero
                    // at 0.32; either one alone is centered.
                    Token(content, PullPinItem.Gold, hasHero ? 0.72f : 0.5f, liquidTop, 58f, 58f, TxtGoldToken);
                }

                if (hasHero)
                {
                    Image image = Token(content, PullPinItem.Hero, hasGold ? 0.32f : 0.5f, liquidTop, 64f, 92f,
                        TxtHeroToken);
                    // A downed hero is grayed out; the board sets HeroDown only on a fail, so this
                    // shows on the final frame.
                    if (_state.HeroDown)
                    {
                        image.color = new Color32(110, 110, 110, 255);
                    }
                }
            }
        }

        private UnityEngine.UI.Image Token(RectTransform parent, PullPinItem item, float x, float y, float w, float h,
            string label)
        {
            RectTransform token = Child("tok_" + item, parent);
            // Anchored at a single point with a bottom-center pivot, so x centers the token and y
            // is where its base sits, both as fractions of the zone.
            token.anchorMin = token.anchorMax = new Vector2(x, y);
            token.pivot = new Vector2(0.5f, 0f);
            token.sizeDelta = new Vector2(w, h) * _scale;
            token.anchoredPosition = Vector2.zero;
            var image = token.gameObject.AddComponent<Image>();
            image.color = ItemColor(item);
            image.raycastTarget = false;

            RectTransform textRt = Child("txt_Label", token);
            var text = textRt.gameObject.AddComponent<UnityEngine.UI.Text>();
            // Reuses the HUD's font so the generated labels match the panel.
            text.font = _hud.font;
            text.fontSize = 30;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.color = Color.black;
            text.raycastTarget = false;
            text.text = label;
            return image;
        }

        private static Color ItemColor(PullPinItem item)
        {
            switch (item)
            {
                case PullPinItem.Lava: return new Color32(255, 106, 31, 255);
                case PullPinItem.Water: return new Color32(79, 214, 224, 255);
                case PullPinItem.Stone: return new Color32(132, 125, 143, 255);
                case PullPinItem.Gold: return new Color32(255, 200, 58, 255);
                case PullPinItem.Ghost: return new Color32(213, 222, 229, 255);
                case PullPinItem.Hero: return new Color32(127, 182, 255, 255);
                // Items without a case fall back to white.
                default: return Color.white;
            }
        }

        /// <summary>板上矩形（x,y＝左上角）。</summary>
        private RectTransform BoardRect(string name, RectTransform parent, float x, float y, float w, float h)
        {
            RectTransform rt = Child(name, parent);
            // A top-left pivot and anchor, with y negated, turn board coordinates (which grow
            // downward) into canvas positions; for example, x 20, y 40 at scale 3 lands at (60,
            // -120).
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y) * _scale;
            rt.sizeDelta = new Vector2(w, h) * _scale;
            return rt;
        }

        private static RectTransform Child(string name, RectTransform parent)
        {
            // The child is created on the parent's layer and stretched over the whole parent;
            // callers then override anchors and offsets. SetParent with false keeps local values
            // instead of the world position.
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        #endregion

        private void BindClick(string node, Action action)
        {
            ClickEvent click = GetCachedComponent<ClickEvent>(node);
            // Nodes without a ClickEvent are left unbound without any message.
            if (click != null)
            {
                click.OnClickCall = action;
            }
        }
    }
}
