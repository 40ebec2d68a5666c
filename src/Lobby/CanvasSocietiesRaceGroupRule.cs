/*
 * Shows the rules popup for the group points race. Open creates the popup and raises OpenRule; the
 * instance subscribes to SocietiesRaceGroupEvent in RegisterEvent, rebuilds its content and shows
 * itself on OpenRule, and hides on CloseRule. The rule text is filled with schedule and count
 * settings and split on blank lines into blocks. When the block count equals the number of block
 * titles, a two-column grid of nav buttons is built above the blocks, and each button scrolls to
 * its block with a tween and highlights itself. BuildRules fills _navButtons and _blocks, which
 * JumpTo and HighlightNav then read by index.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Singleton;
using Ease = DG.Tweening.Ease;

namespace Lobby
{
    /// <summary>
    /// 群組積分賽「規則」彈窗。
    /// 規則文案依空行切分為區塊；區塊數與區塊標題數相符時，另建導覽列可跳至各區塊。
    /// </summary>
    public class CanvasSocietiesRaceGroupRule : SocietiesRaceGroupPopupBase, IEventListener<SocietiesRaceGroupEvent>
    {
        private const string NodeNav = "obj_RuleNav";
        private const string NodeNavButton = "btn_RuleNav";
        /// <summary>
        /// Two columns of 436 by 76 cells, so six titles would make three rows.
        /// </summary>
        private const int NavColumns = 2;
        private const float NavCellWidth = 436f;
        private const float NavCellHeight = 76f;
        /// <summary>
        /// Left and right padding inside each nav button; top and bottom stay zero.
        /// </summary>
        private const int NavTextPadding = 16;
        private const int NavFontSize = 30;
        /// <summary>
        /// Best-fit text shrinks from 30 down to 20 before it is cut off.
        /// </summary>
        private const int NavMinFontSize = 20;
        /// <summary>
        /// Leaves this much space above the target block after a jump.
        /// </summary>
        private const float JumpMargin = 16f;
        /// <summary>
        /// Length of the scroll tween in seconds.
        /// </summary>
        private const float JumpDuration = 0.25f;

        /// <summary>
        /// Running scroll tween; it is killed before each new jump and before each rebuild so two
        /// tweens never move the content at once.
        /// </summary>
        private Tween _jumpTween;

        public static bool IsOpened { get; private set; }

        public static void Open()
        {
            // OpenRule is raised from the clone callback, after the popup instance exists.
            Singleton<LobbyCreate>.Inst.CloneSocietiesRaceGroupRule(() =>
            {
                SocietiesRaceGroupEvent.Trigger(SocietiesRaceGroupEventType.OpenRule);
            });
        }

        public void OnEventTrigger(SocietiesRaceGroupEvent events)
        {
            switch (events.Type) {
                case SocietiesRaceGroupEventType.OpenRule:
                    // Content is rebuilt on every open, before the canvas is shown.
                    ApplyTexts();
                    ShowCanvas();
                    break;
                case SocietiesRaceGroupEventType.CloseRule:
                    HideCanvas();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
            IsOpened = true;
        }

        public override void HideCanvas()
        {
            base.HideCanvas();
            IsOpened = false;
        }

        /// <summary>
        /// Left empty: this popup reacts only to SocietiesRaceGroupEvent.
        /// </summary>
        protected override void OnSeasonEvent(SocietiesRaceGroupSeasonEvent events)
        {
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            // Subscribes on top of whatever the base registers; UnregisterEvent mirrors this.
            Utility.Event.EventMGR.Subscribe<SocietiesRaceGroupEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            Utility.Event.EventMGR.UnSubscribe<SocietiesRaceGroupEvent>(this);
        }

        private void ApplyTexts()
        {
            SetTitle(SocietiesRaceGroupSeasonDefine.RulePopupTitle.Get());
            // The old tween is stopped before Redraw so it does not keep moving content that is
            // being rebuilt.
            _jumpTween?.Kill();
            Redraw(BuildRules, true);
        }

        private void BuildRules()
        {
            // 依空行切分區塊；區塊數與區塊標題數不符時只渲染內文（不建導覽列）。
            var parts = SocietiesRaceGroupDefine.RuleBody.Format(
                SocietiesRaceGroupDefine.OpenHour,
                SocietiesRaceGroupDefine.OpenMinute,
                SocietiesRaceGroupDefine.RoundRunCount,
                SocietiesRaceGroupDefine.QualRunRound,
                SocietiesRaceGroupDefine.SeasonRound,
                SocietiesRaceGroupDefine.QualRoundSeason).Split(new[] {"\r\n\r\n", "\n\n"}, StringSplitOptions.RemoveEmptyEntries);
            // RemoveEmptyEntries keeps parts that hold only spaces, so each part is trimmed and
            // blank ones are dropped; for example, "a\n\n \n\nb" gives two blocks.
            var blocks = new List<string>(parts.Length);
            for (int i = 0; i < parts.Length; i++) {
                string part = parts[i].Trim();
                if (part.Length > 0) {
                    blocks.Add(part);
                }
            }
            // For example, five titles and five blocks give nav and titled blocks, while six
            // blocks give untitled blocks and no nav.
            bool useNav = blocks.Count == SocietiesRaceGroupDefine.RuleBlockTitles.Length;
            // Both lists are cleared on every rebuild so no references from an earlier open are
            // reused.
            _navButtons.Clear();
            _blocks.Clear();
            if (useNav) {
                // The nav grid is added before the header and blocks.
                BuildNav();
            }
            Kit.AddHeader(SocietiesRaceGroupDefine.RuleTitle.Get());
            for (int i = 0; i < blocks.Count; i++) {
                var go = Kit.AddBlock(
                    useNav ? SocietiesRaceGroupDefine.RuleBlockTitles[i].Get() : null,
                    blocks[i]);
                var rt = go != null ? go.transform as RectTransform : null;
                if (rt != null) {
                    _blocks.Add(rt);
                }
            }
        }

        private void BuildNav()
        {
            var nav = Kit.AddContainer(NodeNav);
            if (nav == null) {
                return;
            }
            // The grid layout is added at run time and fixed to NavColumns columns.
            var grid = nav.gameObject.AddComponent<GridLayoutGroup>();
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = NavColumns;
            grid.cellSize = new Vector2(NavCellWidth, NavCellHeight);
            grid.spacing = NavSpacing;
            grid.childAlignment = TextAnchor.UpperLeft;
            // Buttons are added between PushParent and PopParent so that they are nested under the
            // nav container.
            Kit.PushParent(nav);
            for (int i = 0; i < SocietiesRaceGroupDefine.RuleBlockTitles.Length; i++) {
                // Each button is a block with a title and no body, restyled as a centred, best-fit
                // label of fixed height.
                var btn = Kit.AddBlock(SocietiesRaceGroupDefine.RuleBlockTitles[i].Get(), null);
                if (btn == null) {
                    continue;
                }
                btn.name = NodeNavButton;
                var vlg = btn.GetComponent<VerticalLayoutGroup>();
                if (vlg != null) {
                    vlg.padding = new RectOffset(NavTextPadding, NavTextPadding, 0, 0);
                    vlg.childAlignment = TextAnchor.MiddleCenter;
                }
                var title = SocietiesRaceGroupUiKit.FindText(btn, "t_BlockTitle");
                if (title != null) {
                    title.alignment = TextAnchor.MiddleCenter;
                    title.alignByGeometry = true;
                    title.resizeTextForBestFit = true;
                    title.resizeTextMaxSize = NavFontSize;
                    title.resizeTextMinSize = NavMinFontSize;
                    title.fontSize = NavFontSize;
                    title.horizontalOverflow = HorizontalWrapMode.Wrap;
                    title.verticalOverflow = VerticalWrapMode.Truncate;
                    title.gameObject.GetOrAddComponent<LayoutElement>().preferredHeight = NavCellHeight;
                }
                // The loop index is copied so each lambda keeps its own value; capturing i
                // directly would give every button the value left at the end of the loop.
                int index = i;
                SocietiesRaceGroupUiKit.SetClick(btn, null, () => JumpTo(index));
                _navButtons.Add(btn);
            }
            Kit.PopParent();
            // -1 matches no button, so all of them start with the normal tint.
            HighlightNav(-1);
        }

        private void JumpTo(int index)
        {
            if (Scroll == null || index < 0 || index >= _blocks.Count || _blocks[index] == null) {
                return;
            }
            var content = Scroll.content;
            // Falls back to the scroll rect's own transform when no viewport is set.
            var viewport = Scroll.viewport != null ? Scroll.viewport : Scroll.transform as RectTransform;
            if (content == null) {
                return;
            }
            // For example, a block at y -800 gives 800 - 16 = 784; with content 3000 high in a
            // 1200 viewport, max is 1800, so 784 is kept, and content shorter than the viewport
            // gives max 0.
            float target = -_blocks[index].anchoredPosition.y - JumpMargin;
            float max = Mathf.Max(0f, content.rect.height - viewport.rect.height);
            float clamped = Mathf.Clamp(target, 0f, max);
            // Stops inertia first so scrolling momentum does not fight the tween.
            Scroll.StopMovement();
            _jumpTween?.Kill();
            // SetUpdate(true) runs the tween on unscaled time, so it still moves when the time
            // scale is zero; SetLink ties the tween to the content object's lifetime.
            _jumpTween = content.DOAnchorPosY(clamped, JumpDuration).SetEase(Ease.OutCubic).SetUpdate(true).SetLink(content.gameObject);
            HighlightNav(index);
        }

        private void HighlightNav(int index)
        {
            for (int i = 0; i < _navButtons.Count; i++) {
                SocietiesRaceGroupUiKit.SetTint(
                    _navButtons[i],
                    i == index ? SocietiesRaceGroupUiKit.TintMine : SocietiesRaceGroupUiKit.TintNormal);
            }
        }

        private readonly List<GameObject> _navButtons = new List<GameObject>();
        private readonly List<RectTransform> _blocks = new List<RectTransform>();
        private static readonly char[] LineBreaks = new[] {'\n'};
        /// <summary>
        /// Gap between nav cells: 20 across, 12 down.
        /// </summary>
        private static readonly Vector2 NavSpacing = new Vector2(20f, 12f);
    }
}
