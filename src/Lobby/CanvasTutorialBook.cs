/*
 * Runs the tutorial book screen. InitializeUI finds the title, the content parent and a hidden row
 * template. Each ShowCanvas sets the title and rebuilds the rows from TutorialCardData.GetAll():
 * one clone per card, with its title and a red point shown while the card is unread. Clicking a
 * row marks that card read, updates the book's red point, then creates the card canvas and shows
 * it in Handbook mode, passing BuildList as its callback.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 教學手冊：列出全部教學卡（未讀者帶紅點），點選後以 Handbook 模式開啟教學卡並標記已讀。
    /// </summary>
    public class CanvasTutorialBook : BaseUIController
    {
        const string TXT_TITLE = "txt_Title";
        const string BTN_CLOSE = "btn_Close";
        const string CONTENT = "Content";
        const string ITEM = "Content/item";
        const string ITEM_TITLE = "txt_Title";
        const string ITEM_RED_POINT = "img_RedPoint";

        private Text txt_Title;
        private Transform _content;
        private GameObject _itemTemplate;
        /// <summary>
        /// Clones from the last BuildList, kept so the next build can destroy them instead of
        /// stacking new rows under old ones.
        /// </summary>
        private readonly List<GameObject> _items = new List<GameObject>();

        public override void ShowCanvas()
        {
            txt_Title.text = TutorialCardData.GetHandbookTitle();
            BuildList();
            base.ShowCanvas();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
            txt_Title = Utilities.Select(RootTransformCache, transform, TXT_TITLE).GetOrAddComponent<Text>();
            _content = Utilities.Select(RootTransformCache, transform, CONTENT).transform;
            _itemTemplate = Utilities.Select(RootTransformCache, transform, ITEM);
            // The template stays in the content as a hidden source for clones; each clone is
            // activated in BuildList.
            _itemTemplate.SetActive(false);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, BTN_CLOSE).GetOrAddComponent<ClickEventWithSound>().OnClickCall = HideCanvas;
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            HideCanvas();
        }

        private void BuildList()
        {
            // Old rows go first, so with no cards the list ends up empty.
            foreach (var item in _items) Destroy(item);
            _items.Clear();

            foreach (var card in TutorialCardData.GetAll())
            {
                var item = Instantiate(_itemTemplate, _content);
                item.SetActive(true);
                item.transform.Find(ITEM_TITLE).GetOrAddComponent<Text>().text = TutorialCardData.GetText(card.TitleMsgId, card.FallbackTitle);
                var redPoint = item.transform.Find(ITEM_RED_POINT);
                // A row without a red point object is still built; only the unread marker is
                // skipped.
                if (redPoint != null) redPoint.gameObject.SetActive(!TutorialCardReadData.Inst.IsRead(card.TutorialId));
                // Each click handler captures its own card's id.
                int tutorialId = card.TutorialId;
                item.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => OpenCard(tutorialId);
                _items.Add(item);
            }
        }

        private void OpenCard(int tutorialId)
        {
            // Marked before the red point event so HasUnread already counts this card; opening the
            // last unread card sends false.
            TutorialCardReadData.Inst.MarkRead(tutorialId);
            RedPointEvent.Trigger(RedPointEventType.TutorialBook_RedPoint, TutorialCardReadData.Inst.HasUnread());
            BaseCreate.Inst.CloneTutorialCard(() =>
            {
                if (MonoSingleton<BaseServiceLocator>.Inst.TryGetService<CanvasTutorialCard>(out var card))
                    card.Show(tutorialId, TutorialCardMode.Handbook, BuildList);
            });
        }
    }
}
