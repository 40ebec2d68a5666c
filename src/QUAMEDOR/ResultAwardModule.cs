/*
 * Builds the battle-result award grid: SetAward turns a list of awards into cells placed four per
 * row, each row a centered horizontal layout under the Content node. Cells are created hidden;
 * Refresh later shows the panel and every cell, or hides the panel when there are none. Character
 * awards also either open the get-character screen at once or, during the beginner guide, are
 * queued for the lobby. Initialization must run before SetAward because it caches the nodes that
 * rows and scrolling depend on, and ResetModule destroys the rows and turns scrolling off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using DG.Tweening;

namespace QUAMEDOR
{
    /// <summary>
    /// ResultAwardComponent , ResultAwardItem Module
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class ResultAwardModule : CharacterModule
    {
        /// <summary>
        /// Skill-currency cells get a larger icon rect (215x202) at 1.3x scale; every other cell
        /// uses 153x153 at 1x.
        /// </summary>
        private const float SKILL_CURRENCY_ICON_SCALE = 1.3f;
        private const float ITEM_ICON_SCALE = 1f;
        private static readonly Vector2 SKILL_CURRENCY_ICON_SIZE = new Vector2(215f, 202f);
        private static readonly Vector2 ITEM_ICON_SIZE = new Vector2(153f, 153f);

        [SerializeField]
        private AwardObject awardObject;
        [SerializeField]
        private GameObject _prefabAward;

        /// <summary>
        /// Cells from the latest SetAward in award order; Refresh shows exactly these.
        /// </summary>
        private List<ResultAwardItem> _resultAwards = new List<ResultAwardItem>();
        private CanvasGroup _canvasGroup;
        private GameObject _targetPoint;
        private Text _txtTitle;
        private ResultAwardLoopVerticalScrollInitialize _scrollInitialize;
        private ScrollRect _scrollRect;
        private Graphic _scrollRaycastArea;
        private RectTransform _viewportRect;
        private RectTransform _contentRect;
        private VerticalLayoutGroup _contentLayout;
        private const string LocalizationKeyAwardTitle = "8157";
        /// <summary>
        /// Used both for the row count and for mapping an award index to its row.
        /// </summary>
        private const int MAX_ITEMS_PER_ROW = 4;
        private const float ROW_ITEM_SPACING = 48f;
        private const string NodeAwardRow = "AwardRow";

        /// <summary>
        /// A null or empty list returns before anything is replaced, so earlier cells stay. Rows
        /// already under Content are not removed here; ResetModule does that.
        /// </summary>
        public void SetAward(List<ResultAward> awards)
        {
            if (awards == null || awards.Count == 0)
            {
                return;
            }
            _resultAwards = new List<ResultAwardItem>();
            // Ceiling division: 9 awards give (9 + 3) / 4 = 3 rows, and award 5 lands in row 5 / 4
            // = 1.
            int rowCount = (awards.Count + MAX_ITEMS_PER_ROW - 1) / MAX_ITEMS_PER_ROW;
            float rowHeight = GetAwardItemHeight();
            List<Transform> rows = new List<Transform>(rowCount);
            for (int i = 0; i < rowCount; i++)
            {
                rows.Add(CreateAwardRow(rowHeight));
            }
            for (int i = 0; i < awards.Count; i++)
            {
                ResultAwardItemData resultAwardItemData = new ResultAwardItemData();
                var gameObject = Instantiate(_prefabAward, rows[i / MAX_ITEMS_PER_ROW]);
                var item = gameObject.GetComponent<ResultAwardItem>();
                item.InitializeUI();
                if (awards[i].PrizeType == "CharacterID")
                {
                    // int.Parse throws if TargetID is not a whole number.
                    int characterId = int.Parse(awards[i].TargetID);
                    item.SetIcon(characterId, awards[i].Amount.ToString());
                    // 新手引導中戰鬥結算獲得的角色:延後到返回大廳後再顯示。
                    if (CanvasGuide.ShouldDeferBattleGetCharacter())
                    {
                        // Each character ID is queued once, so the local data update and the
                        // newbie gift store call also run once per ID even when awards repeat it.
                        if (!CacheData.Inst.PendingBattleGetCharacterIds.Contains(characterId))
                        {
                            CacheData.Inst.PendingBattleGetCharacterIds.Add(characterId);
                            // 同步更新本地角色資料。
                            NewCharacterTool.Inst.UpdateData(characterId, "NewCharacter");
                            ClientSend.Inst.StoreNewbieGiftList();
                        }
                    }
                    else
                    {
                        // Outside the deferral case the screen is opened for every character
                        // award, repeats included.
                        UICreationService.Inst.OpenGetCharacter(characterId);
                    }
                }
                else
                {
                    var itemClass = ItemTable.Inst.FindDataByType(awards[i].PrizeType, awards[i].TargetID);
                    if (itemClass == null)
                    {
                        Debug.LogWarning($"[ResultAwardModule] 道具表查無 PrizeType={awards[i].PrizeType}" +
                                         $" TargetID={awards[i].TargetID}（Amount={awards[i].Amount}）→ 該格獎勵不會顯示");
                    }
                    if (itemClass != null)
                    {
                        resultAwardItemData.ItemName = itemClass.ITEM_NAME;
                        if (awards[i].PrizeType == "SkillCurrency")
                        {
                            resultAwardItemData.AwardCount = awards[i].Amount.ToString();
                            // The skill icon arrives through a callback, and the cell's size,
                            // scale and data are set only when it runs, so until then the cell
                            // keeps empty data.
                            ResourceService.Inst.GetSkillIconByType(awards[i].PrizeType, awards[i].TargetID, v =>
                            {
                                resultAwardItemData.SpriteAward = v;
                                item.SetRect(SKILL_CURRENCY_ICON_SIZE);
                                item.SetIconScale(SKILL_CURRENCY_ICON_SCALE);
                                item.SetData(resultAwardItemData);
                            });
                        }
                        else
                        {
                            // Regular item sprites are fetched synchronously; a null sprite still
                            // passes the count through, so the cell's Refresh shows the count text
                            // without an icon.
                            resultAwardItemData.SpriteAward = ResourceService.Inst.GetItem(itemClass.ICON);
                            if (resultAwardItemData.SpriteAward == null)
                            {
                                Debug.LogWarning($"[ResultAwardModule] ItemSpriteAtlas 取不到圖 ICON={itemClass.ICON}" +
                                                 $"（PrizeType={awards[i].PrizeType} TargetID={awards[i].TargetID}）" +
                                                 "→ 該格獎勵不會顯示");
                            }
                            resultAwardItemData.AwardCount = awards[i].Amount.ToString();
                            resultAwardItemData.ItemType = itemClass.ITEM_TYPE;
                            item.SetRect(ITEM_ICON_SIZE);
                            item.SetIconScale(ITEM_ICON_SCALE);
                            item.SetData(resultAwardItemData);
                        }
                    }
                    else
                    {
                        // With no table entry only the count is set, which the cell likewise shows
                        // as text alone.
                        resultAwardItemData.AwardCount = awards[i].Amount.ToString();
                        item.SetRect(ITEM_ICON_SIZE);
                        item.SetIconScale(ITEM_ICON_SCALE);
                        item.SetData(resultAwardItemData);
                    }
                }
                // Cells stay hidden until Refresh calls their ShowModule, which also starts any
                // armed count-up.
                item.HideModule();
                _resultAwards.Add(item);
            }

            // Scrolling is decided from the row count and prefab height, not from measured layout.
            UpdateScrollState(rowCount, rowHeight);
        }

        /// <summary>
        /// Shows the panel before its cells; ShowModule also plays the reward sound on every call.
        /// </summary>
        public void Refresh()
        {
            if (_resultAwards.Count > 0)
            {
                ShowModule();
                _resultAwards.ForEach(item =>
                {
                    item.ShowModule();
                });
            }
            else
            {
                HideModule();
            }
        }

        public void ShowModule()
        {
            if (!_txtTitle.IsNull(""))
            {
                _txtTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyAwardTitle);
            }
            SoundEvent.Trigger(SoundEventType.Play, SceneType.BattleResult, SoundStateType.Battle,
                "get_rewards", false, false);
            TargetCanvasEnabled(_canvasGroup, true);
        }

        public void HideModule()
        {
            TargetCanvasEnabled(_canvasGroup, false);
        }

        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
            HideModule();
        }

        /// <summary>
        /// Children are removed last to first; Unity destroys objects at the end of the frame, so
        /// they linger until then. The emptied list makes a following Refresh hide the panel.
        /// </summary>
        public override void ResetModule()
        {
            base.ResetModule();
            if (_targetPoint.transform.childCount > 0)
            {
                for (int i = _targetPoint.transform.childCount - 1; i >= 0; i--)
                {
                    Destroy(_targetPoint.transform.GetChild(i).gameObject);
                }
            }
            _resultAwards = new List<ResultAwardItem>();
            UpdateScrollState(0, 0f);
        }

        /// <summary>
        /// Linear search returning the first entry with a matching AwardID, or null when none
        /// matches.
        /// </summary>
        public Sprite GetAwardSprite(int id)
        {
            foreach (var award in awardObject.m_Data)
            {
                if (id == award.AwardID)
                {
                    return award.ICON;
                }
            }
            return null;
        }

        /// <summary>
        /// The ResultAwardScrollGrid node supplies the scroll initializer, viewport rect,
        /// ScrollRect and raycast Graphic; Content supplies the row parent and its
        /// VerticalLayoutGroup. Ending with UpdateScrollState(0, 0) leaves scrolling off until
        /// awards are set.
        /// </summary>
        private void InitializeUI()
        {
            _canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            _targetPoint = Utilities.Select(NodeCache, transform, "Content");
            _txtTitle = Utilities.Select(NodeCache, transform, "txt_Title").GetOrAddComponent<Text>();
            _scrollInitialize = Utilities.Select(NodeCache, transform, "ResultAwardScrollGrid")
                .GetOrAddComponent<ResultAwardLoopVerticalScrollInitialize>();
            _scrollInitialize.Initialize();
            var viewport = Utilities.Select(NodeCache, transform, "ResultAwardScrollGrid");
            _viewportRect = viewport.GetComponent<RectTransform>();
            _contentRect = _targetPoint.GetComponent<RectTransform>();
            _contentLayout = _targetPoint.GetComponent<VerticalLayoutGroup>();
            _scrollRect = viewport.GetComponent<ScrollRect>();
            _scrollRaycastArea = viewport.GetComponent<Graphic>();
            UpdateScrollState(0, 0f);
        }

        /// <summary>
        /// Rows take the prefab's own height; 0 if it has no RectTransform.
        /// </summary>
        private float GetAwardItemHeight()
        {
            var itemRect = _prefabAward.GetComponent<RectTransform>();
            return itemRect != null ? itemRect.sizeDelta.y : 0f;
        }

        /// <summary>
        /// Rows hang from the top center of Content at its full width and the given height; the
        /// horizontal layout centers cells 48 units apart without resizing them. Copying Content's
        /// layer keeps cameras and raycasters treating rows like their parent.
        /// </summary>
        private Transform CreateAwardRow(float rowHeight)
        {
            var rowObject = new GameObject(NodeAwardRow, typeof(RectTransform))
            {
                layer = _targetPoint.layer
            };
            var rowRect = rowObject.GetComponent<RectTransform>();
            rowRect.SetParent(_targetPoint.transform, false);
            rowRect.anchorMin = new Vector2(0.5f, 1f);
            rowRect.anchorMax = new Vector2(0.5f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            rowRect.sizeDelta = new Vector2(_contentRect.rect.width, rowHeight);
            var horizontalLayout = rowObject.AddComponent<HorizontalLayoutGroup>();
            horizontalLayout.childAlignment = TextAnchor.MiddleCenter;
            horizontalLayout.spacing = ROW_ITEM_SPACING;
            horizontalLayout.childControlWidth = false;
            horizontalLayout.childControlHeight = false;
            horizontalLayout.childForceExpandWidth = false;
            horizontalLayout.childForceExpandHeight = false;
            return rowObject.transform;
        }

        /// <summary>
        /// Scrolling is enabled only when the computed content height exceeds the viewport.
        /// Example: padding 20 top and bottom, 3 rows of 153 and spacing 10 give 40 + 459 + 20 =
        /// 519, so a 500-high viewport scrolls. Every call also stops motion and returns content to
        /// anchored position zero.
        /// </summary>
        private void UpdateScrollState(int rowCount, float rowHeight)
        {
            bool canScroll = false;
            if (rowCount > 0 && _contentLayout != null && _viewportRect != null)
            {
                float contentHeight = _contentLayout.padding.top
                    + _contentLayout.padding.bottom
                    + rowCount * rowHeight
                    + (rowCount - 1) * _contentLayout.spacing;
                canScroll = contentHeight > _viewportRect.rect.height;
            }

            if (_scrollRect != null)
            {
                _scrollRect.StopMovement();
                _scrollRect.enabled = canScroll;
            }
            if (_scrollRaycastArea != null)
            {
                _scrollRaycastArea.raycastTarget = canScroll;
            }
            if (_contentRect != null)
            {
                _contentRect.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// Same as the cell's version but keeps no shown flag; nothing changes when the group is
        /// reported null.
        /// </summary>
        private void TargetCanvasEnabled(CanvasGroup group, bool isShow)
        {
            if (!group.IsNull(""))
            {
                group.alpha = isShow ? 1 : 0;
                group.interactable = isShow;
                group.blocksRaycasts = isShow;
            }
        }


    }
}
