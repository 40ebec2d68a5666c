/*
 * Builds one cell of a store list, filling one of five product sections, chosen by the index
 * passed to ConfigureCell, from a list of ProductsInfo. Each section setter activates its panel
 * and shows a ComingSoon marker when the list is empty. It pulls item views from pool transforms
 * or instantiates prefabs, configures them, then forces a layout rebuild. From the measured
 * content height plus a per-section padding it sizes the panel and its background. Reset and the
 * Recycle methods return item views to their pools, so pooled objects move between a content
 * parent and a pool parent instead of being destroyed. After layout, ConfigureCell copies the
 * final height into the LayoutElement so the hosting list can size the cell.
 */
using Cysharp.Threading.Tasks;
using Lobby;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Implements PolyAndCode.UI.ICell, so a list driver can call Initialize once and ConfigureCell
    /// each time the cell gets new data and an index.
    /// </summary>
    public class ProductItem : MonoBehaviour, PolyAndCode.UI.ICell
    {
        #region Name Define
        private const string UiNameImgTitleBg = "img_TitleBG";
        private const string UiNameTxtTitle = "img_Title/txt_Title";
        private const string UiNameTitleBoxText = "img_TitleBox/txt_Title";
        private const string UiNameImgBackground = "Img_Background";
        private const string UiNameComingSoon = "ComingSoon";
        private const string UiNameMoreSkinHeader = "img_MoreSkinHeader";
        private const string UiNameTxtSectionTitle = "txt_SectionTitle";
        /// <summary>
        /// These names are compared against parent object names in ApplyLocalizedSectionTitle, so
        /// they must match the hierarchy spelling exactly, including the spelling used in the
        /// string values.
        /// </summary>
        private const string UiNameDiscountPropSection = "DiscaountRpopItem";
        private const string UiNameSkinSection = "DiamondSkinItem";
        private const string UiNameResourcesTitle01 = "img_ResourcesTitle01";
        private const string UiNameResourcesTitle02 = "img_ResourcesTitle02";
        private const string UiNameResourcesTitle03 = "img_ResourcesTitle03";
        private const string UiNameResourcesTitle04 = "img_ResourcesTitle04";
        private const string UiNameResourcesTitle05 = "img_ResourcesTitle05";
        private const string UiNameDiscountCurrencySection = "DiscaountCurrencyItem";
        private const string UiNameDiscountCurrencyTitle02 = "img_DiscountCurrencyTitle02";
        #endregion
        /// <summary>
        /// Width given to every section panel's sizeDelta; each section setter keeps this width and
        /// changes only the height.
        /// </summary>
        private readonly float _x = 836f;
        /// <summary>
        /// Fallback content height used by each section when ProductsInfo is empty, so the
        /// ComingSoon panel still has room; for example, the discount section then gets 500 + 130 =
        /// 630.
        /// </summary>
        private readonly float _y = 500f;

        /// <summary>
        /// Fixed width of every section background; also used by RoundUpToTile to work out how tall
        /// one tile of a tiled sprite renders.
        /// </summary>
        private const float BackgroundWidth = 2146f;
        /// <summary>
        /// Per-section paddings are added to the rebuilt content height to get the panel height;
        /// the discount prop background is further extended by DiscountPropBackgroundTopExtend.
        /// </summary>
        private const float PaddingDiscountCurrency = 50f;
        private const float PaddingDiscountProp = 130f;
        private const float DiscountPropBackgroundTopExtend = 1000f;
        private const float DiscountPropTitleSpace = 0f;
        private const float PaddingDiamond = 400f;
        private const float PaddingResources = 109f;
        private const float PaddingDiamondSkin = 39f;
        private const float PaddingMoneyAllEmpty = 100f;

        /// <summary>
        /// Column count written into each section's GridLayoutGroup.constraintCount by
        /// ConfigureCell.
        /// </summary>
        private const int DefaultGridColumns = 3;

        /// <summary>
        /// Root of the skin section whose rebuilt height sizes DiamondSkinItem; the more-skin
        /// header is looked up as its child.
        /// </summary>
        public RectTransform DiamondSkinContentAll;
        //diamondSkin
        public Transform DiamondSkinContent;
        public Transform DiamondSkinContentSmall;
        //DiamondItem
        public Transform DiamondContent;
        //GoldCoin
        public Transform GoldCoinContent;
        //DiscaountRpopItem
        public Transform DiscountPropContent;
        public Transform PropForAllContent;       
        //ResourcesItem
        public RectTransform ResourcesContentAll;
        /// <summary>
        /// Indexed in parallel with ResourcesContents; SetResourcesItem reads indices 0 to 4, so
        /// both lists need at least five entries.
        /// </summary>
        public List<GameObject> img_ResourcesTitleAll;
        /// <summary>
        /// Grid parents for the five resource groups, filled in StoreItemTarget.Resources_1 to
        /// Resources_5 order.
        /// </summary>
        public List<RectTransform> ResourcesContents;
        //DiscaountCurrencyTitle
        public RectTransform DiscountCurrencyContentAll;
        /// <summary>
        /// SetMoneyBuyGammaCoinList uses only entry 0, as the title over the diamond-priced group.
        /// </summary>
        public List<GameObject> img_DiscountCurrencyTitleAll;
        /// <summary>
        /// Entry 0 holds real-money items and entry 1 holds diamond-priced items; both are emptied
        /// and hidden by RecycleDiscountCurrencyContent.
        /// </summary>
        public List<RectTransform> DiscountCurrencyContents;
        //Timeup
        public Text DiamondSkinTimeup;
        public Text DiamondTimeup;
        public Text DiscountPropTimeup;
        public Text DiscountCurrencyTimeup;
        //ProductType
        public RectTransform DiamondSkinItem;
        public RectTransform DiamondItem;
        public RectTransform GoldCoinItem;
        public RectTransform DiscaountRpopItem;
        public RectTransform DiscaountCurrencyItem;
        public RectTransform ResourcesItem;
        //PropForWeek
        public GameObject PropForWeek;
        public GameObject PropForMonth;
        public GameObject PropForAll;
        public PropForWeekView PropForWeekView;
        public PropForMonthView PropForMonthView;
        //Prefabs
        public GameObject DiamondSkinPrefab;
        public GameObject DiamondSkinPrefabSmall;
        public GameObject DiamondPrefab;
        public GameObject GoldCoinPrefab;
        public GameObject DiscountPropPrefab;
        public GameObject DiscountCurrencyPrefab;
        public GameObject DiamondProductItemPrefab;
        //Pool Targets
        public Transform DiamondSkinPoolTarget;
        public Transform DiamondSkinPoolTargetSmaill;
        public Transform DiamondPoolTarget;
        public Transform GoldCoinPoolTarget;
        public Transform DiscountPropPoolTarget;
        public Transform DiscountCurrencyPoolTarget;
        public Transform DiamondProductItemPoolTarget;
        /// <summary>
        /// Holds the index given to the last ConfigureCell call, including indices that match no
        /// section.
        /// </summary>
        public int Index;

        /// <summary>
        /// Backing list for _typeTitle, filled on first access so LocalizationMGR is only queried
        /// when a title is needed.
        /// </summary>
        private List<string> _typeTitleCache;

        /// <summary>
        /// Five localized section titles indexed by section index; only SetDiamond reads it, with
        /// idx 4 selecting the fifth key.
        /// </summary>
        private List<string> _typeTitle
        {
            get
            {
                if (_typeTitleCache == null)
                {
                    _typeTitleCache = new List<string>{
                        LocalizationMGR.Inst.GetLocalizedString("7118"),
                        LocalizationMGR.Inst.GetLocalizedString("7119"),
                        LocalizationMGR.Inst.GetLocalizedString("187"),
                        LocalizationMGR.Inst.GetLocalizedString("10001"),
                        LocalizationMGR.Inst.GetLocalizedString("1001"),
                    };
                }
                return _typeTitleCache;
            }
        }

        /// <summary>
        /// Product data for the current ConfigureCell call; every section setter and filter reads
        /// it, so it must be assigned before they run.
        /// </summary>
        private List<ProductsInfo> ProductsInfo;
        /// <summary>
        /// Fills the discount prop section (index 0) with one DiscountPropItem per product, in list
        /// order. Only the resetTime argument is used among the three parameters.
        /// </summary>
        private void SetMoneyBuyItem(int idx, long resetTime, int constraintCount)
        {
            DiscaountRpopItem.gameObject.SetActive(true);
            SetComingSoon(DiscaountRpopItem, ProductsInfo.Count);
            SetTitle(DiscaountRpopItem.transform, LocalizationMGR.Inst.GetLocalizedString("192"), "");

            // When several products have a positive ResetTime, the last one in the list is the
            // value passed on to SetRemainTimeup.
            for (int i = 0; i < ProductsInfo.Count; i++)
            {
                if (ProductsInfo[i].ResetTime > 0)
                {
                    resetTime = ProductsInfo[i].ResetTime;
                }
                // GetDiscountPropProduct already parents the view under DiscountPropContent, so
                // the item only needs initializing and data.
                DiscountPropItem productItem = GetDiscountPropProduct().GetComponent<DiscountPropItem>();
                productItem.Initialize();
                productItem.ConfigureCell(ProductsInfo[i]);
            }
            // The rebuild must happen before sizeDelta is read; otherwise the height would still
            // reflect the previous content.
            LayoutRebuilder.ForceRebuildLayoutImmediate(DiscountPropContent.GetComponent<RectTransform>());
            float contentHeight = DiscountPropContent.GetComponent<RectTransform>().sizeDelta.y;
            if (ProductsInfo.Count == 0) contentHeight = _y;
            // For example, content 700 tall gives a panel height of 700 + 130 + 0 = 830.
            DiscaountRpopItem.sizeDelta = new Vector2(_x, contentHeight + PaddingDiscountProp + DiscountPropTitleSpace);
            // The background is taller than the panel: 830 + 1000 = 1830, plus any extra padding,
            // then rounded up to whole tiles by SetBackgroundWidth.
            SetBackgroundWidth(DiscaountRpopItem, DiscaountRpopItem.sizeDelta.y + DiscountPropBackgroundTopExtend);
            SetRemainTimeup(DiscountPropTimeup, resetTime);
        }
        /// <summary>
        /// Reuses the first pooled view if any, otherwise creates a new one; either way the result
        /// ends up as the last child of DiscountPropContent.
        /// </summary>
        private Transform GetDiscountPropProduct()
        {
            Transform target;
            if (DiscountPropPoolTarget.childCount > 0)
            {
                target = DiscountPropPoolTarget.GetChild(0);
                target.SetParent(DiscountPropContent);
            }
            else
            {
                target = Instantiate(DiscountPropPrefab, DiscountPropContent).transform;
            }
            return target;
        }
        /// <summary>
        /// Always reads child 0, because each SetParent call removes that child from the content
        /// and shifts the next one to index 0.
        /// </summary>
        public void RecycleDiscountPropProduct()
        {
            while (DiscountPropContent.transform.childCount > 0)
            {
                DiscountPropContent.transform.GetChild(0).SetParent(DiscountPropPoolTarget);
            }
        }
        /// <summary>
        /// Fills the discount currency section (index 3) by splitting products on PriceUnit: "真錢"
        /// goes to DiscountCurrencyContents[0] with no title, and "鑽石" goes to
        /// DiscountCurrencyContents[1] under img_DiscountCurrencyTitleAll[0]. Products with any
        /// other unit are not shown.
        /// </summary>
        private void SetMoneyBuyGammaCoinList(int idx, long resetTime, int constraintCount)
        {
            DiscaountCurrencyItem.gameObject.SetActive(true);
            // This section is not emptied by Reset, so it recycles its own children and hides its
            // groups before refilling.
            RecycleDiscountCurrencyContent();
            SetComingSoon(DiscaountCurrencyItem, ProductsInfo.Count);
            SetTitle(DiscaountCurrencyItem.transform, LocalizationMGR.Inst.GetLocalizedString("193"), "");
            var realMoneyInfos = GetDiscountCurrencyContent("真錢");
            var diamondInfos = GetDiscountCurrencyContent("鑽石");
            SetDiscountCurrencyItemData(realMoneyInfos, DiscountCurrencyContents[0], null, constraintCount);
            SetDiamondProductItemData(diamondInfos, DiscountCurrencyContents[1], img_DiscountCurrencyTitleAll[0], constraintCount);

            // Rebuilding the outer container measures both groups together; a group left inactive
            // because it had no products takes no height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(DiscountCurrencyContentAll);
            float contentHeight = DiscountCurrencyContentAll.sizeDelta.y;
            if (ProductsInfo.Count == 0) contentHeight = _y;

            DiscaountCurrencyItem.sizeDelta = new Vector2(_x, contentHeight + PaddingDiscountCurrency);

            SetBackgroundWidth(DiscaountCurrencyItem, DiscaountCurrencyItem.sizeDelta.y);
            SetLineWidth(DiscaountCurrencyItem, DiscaountCurrencyItem.sizeDelta.x);
            SetRemainTimeup(DiscountCurrencyTimeup, resetTime);
        }
        /// <summary>
        /// Places real-money items into content using the DiscountCurrency pool; with an empty list
        /// it returns at once, leaving the group hidden as the recycle step left it.
        /// </summary>
        private void SetDiscountCurrencyItemData(List<ProductsInfo> productsInfos, RectTransform content, GameObject title, int constraintCount)
        {
            if (productsInfos.Count == 0)
            {
                return;
            }
            content.gameObject.SetActive(true);
            // title may be null; the real-money group is called without one.
            title?.SetActive(true);
            // Each call sets the grid column count, so the value from ConfigureCell applies to
            // every group.
            content.GetComponent<GridLayoutGroup>().constraintCount = constraintCount;
            for (int i = 0; i < productsInfos.Count; i++)
            {
                var info = productsInfos[i];
                Transform target;
                if (DiscountCurrencyPoolTarget.childCount > 0)
                {
                    target = DiscountCurrencyPoolTarget.GetChild(0);
                    target.SetParent(content);
                }
                else
                {
                    target = Instantiate(DiscountCurrencyPrefab, content).transform;
                }
                DiscountCurrencyItem productItem = target.GetComponent<DiscountCurrencyItem>();
                productItem.Initialize();
                productItem.ConfigureCell(info);
            }
            // Rebuilds this group alone so its height is current before the caller rebuilds the
            // outer container.
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }
        /// <summary>
        /// Same flow as SetDiscountCurrencyItemData, but uses the DiamondProductItem pool and
        /// prefab with DiamondExchangeForGoldItem views.
        /// </summary>
        private void SetDiamondProductItemData(List<ProductsInfo> productsInfos, RectTransform content, GameObject title, int constraintCount)
        {
            if (productsInfos.Count == 0)
            {
                return;
            }
            content.gameObject.SetActive(true);
            title?.SetActive(true);
            content.GetComponent<GridLayoutGroup>().constraintCount = constraintCount;
            for (int i = 0; i < productsInfos.Count; i++)
            {
                var info = productsInfos[i];
                Transform target;
                // This pool is separate from DiamondPoolTarget; RecycleDiscountCurrencyContent
                // sends DiamondExchangeForGoldItem children back here.
                if (DiamondProductItemPoolTarget.childCount > 0)
                {
                    target = DiamondProductItemPoolTarget.GetChild(0);
                    target.SetParent(content);
                }
                else
                {
                    target = Instantiate(DiamondProductItemPrefab, content).transform;
                }
                DiamondExchangeForGoldItem productItem = target.GetComponent<DiamondExchangeForGoldItem>();
                productItem.Initialize();
                productItem.ConfigureCell(info);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }
        /// <summary>
        /// Returns a new list of products whose PriceUnit equals priceUnit exactly, in original
        /// order; an empty ProductsInfo gives an empty list.
        /// </summary>
        private List<ProductsInfo> GetDiscountCurrencyContent(string priceUnit)
        {
            List<ProductsInfo> rtnData = new List<ProductsInfo>();
            for (int i = 0; i < ProductsInfo.Count; i++)
            {
                if (ProductsInfo[i].PriceUnit == priceUnit)
                {
                    rtnData.Add(ProductsInfo[i]);
                }
            }
            return rtnData;
        }
        /// <summary>
        /// Empties both discount currency groups, then hides every group and every title so only
        /// groups refilled later become visible.
        /// </summary>
        public void RecycleDiscountCurrencyContent()
        {

            foreach (var target in DiscountCurrencyContents)
            {
                if (target.childCount > 0)
                {
                    // Walks backwards because each SetParent removes a child and would shift the
                    // indices of the children after it.
                    for (int i = target.childCount - 1; i >= 0; i--)
                    {
                        var curChild = target.GetChild(i);
                        // Views are sorted by component: DiamondExchangeForGoldItem views go to
                        // their own pool, and every other child goes to the discount currency
                        // pool.
                        if (curChild.TryGetComponent(out DiamondExchangeForGoldItem diamondChild))
                        {
                            // The false argument keeps the child's local position, rotation and
                            // scale rather than its world placement.
                            curChild.SetParent(DiamondProductItemPoolTarget, false);
                        }
                        else
                        {
                            curChild.SetParent(DiscountCurrencyPoolTarget, false);
                        }
                    }
                }
                // Groups are hidden even when they had no children, so a refill starts from a
                // hidden state.
                target.gameObject.SetActive(false);
            }
            foreach (var title in img_DiscountCurrencyTitleAll)
            {
                title.SetActive(false);
            }
        }

        /// <summary>
        /// Fills the diamond section (index 4) with products whose PriceUnit is "鑽石"; other
        /// products are skipped, yet they still count toward ComingSoon and the empty-list height
        /// check.
        /// </summary>
        private void SetDiamond(int idx, long resetTime, int constraintCount)
        {
            DiamondItem.gameObject.SetActive(true);
            SetComingSoon(DiamondItem, ProductsInfo.Count);
            // Only caller of _typeTitle; with idx 4 it takes the fifth localized entry.
            SetTitle(DiamondItem.transform, _typeTitle[idx], "");
            DiamondContent.GetComponent<GridLayoutGroup>().constraintCount = constraintCount;
            for (int i = 0; i < ProductsInfo.Count; i++)
            {
                // Among matching products, the last positive ResetTime wins.
                if (ProductsInfo[i].PriceUnit == "鑽石")
                {
                    if (ProductsInfo[i].ResetTime > 0)
                    {
                        resetTime = ProductsInfo[i].ResetTime;
                    }
                    DiamondExchangeForGoldItem productItem = GetDiamondProduct().GetComponent<DiamondExchangeForGoldItem>();
                    productItem.Initialize();
                    productItem.ConfigureCell(ProductsInfo[i]);
                }
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(DiamondContent.GetComponent<RectTransform>());
            float contentHeight = DiamondContent.GetComponent<RectTransform>().sizeDelta.y;
            if (ProductsInfo.Count == 0) contentHeight = _y;
            // For example, a rebuilt grid 600 tall gives a panel height of 600 + 400 = 1000.
            DiamondItem.sizeDelta = new Vector2(_x, contentHeight + PaddingDiamond);
            SetBackgroundWidth(DiamondItem, DiamondItem.sizeDelta.y);
            SetLineWidth(DiamondItem, DiamondItem.sizeDelta.x);
            SetRemainTimeup(DiamondTimeup, resetTime);
        }
        /// <summary>
        /// Pool getter for the diamond section. DiamondPoolTarget is shared with the resources
        /// section, so views recycled from either section can come back here.
        /// </summary>
        private Transform GetDiamondProduct()
        {
            Transform target;
            if (DiamondPoolTarget.childCount > 0)
            {
                target = DiamondPoolTarget.GetChild(0);
                target.SetParent(DiamondContent);
            }
            else
            {
                target = Instantiate(DiamondPrefab, DiamondContent).transform;
            }
            return target;
        }
        /// <summary>
        /// Each loop moves child 0 into the pool until the content has no children.
        /// </summary>
        public void RecycleGoldCoinProduct()
        {
            while (GoldCoinContent.transform.childCount > 0)
            {
                GoldCoinContent.transform.GetChild(0).SetParent(GoldCoinPoolTarget);
            }
        }
        public void RecycleDiamondProduct()
        {
            while (DiamondContent.transform.childCount > 0)
            {
                DiamondContent.transform.GetChild(0).SetParent(DiamondPoolTarget);
            }
        }
        /// <summary>
        /// Fills the resources section (index 2) by splitting products on ItemTarget into five
        /// groups, each with its own grid and title. Products whose ItemTarget matches none of the
        /// five are not shown.
        /// </summary>
        private void SetResourcesItem(int idx, long resetTime, int constraintCount)
        {
            ResourcesItem.gameObject.SetActive(true);
            // Reset does not touch these groups, so they are emptied and hidden here before
            // refilling.
            RecycleResourcesContent();
            SetComingSoon(ResourcesItem, ProductsInfo.Count);
            SetTitle(ResourcesItem.transform, LocalizationMGR.Inst.GetLocalizedString("187"), "");
            var productInfos1 = GetResourcesContent(StoreItemTarget.Resources_1);
            var productInfos2 = GetResourcesContent(StoreItemTarget.Resources_2);
            var productInfos3 = GetResourcesContent(StoreItemTarget.Resources_3);
            var productInfos4 = GetResourcesContent(StoreItemTarget.Resources_4);
            var productInfos5 = GetResourcesContent(StoreItemTarget.Resources_5);
            // Each group and its title are shown only if it has products; empty groups stay hidden
            // from the recycle step.
            SetResourcesItemData(productInfos1, ResourcesContents[0], img_ResourcesTitleAll[0], constraintCount);
            SetResourcesItemData(productInfos2, ResourcesContents[1], img_ResourcesTitleAll[1], constraintCount);
            SetResourcesItemData(productInfos3, ResourcesContents[2], img_ResourcesTitleAll[2], constraintCount);
            SetResourcesItemData(productInfos4, ResourcesContents[3], img_ResourcesTitleAll[3], constraintCount);
            SetResourcesItemData(productInfos5, ResourcesContents[4], img_ResourcesTitleAll[4], constraintCount);
            // Among titles 1 to 4, only the first active one stays visible; title 0 is never
            // changed here. For example, if titles 1, 3 and 4 are active, title 1 stays and titles
            // 3 and 4 are hidden.
            var showFirstResourceTitle = false;
            for (var i = 1; i < img_ResourcesTitleAll.Count; i++)
            {
                if (!img_ResourcesTitleAll[i].activeSelf)
                {
                    continue;
                }
                if (showFirstResourceTitle)
                {
                    img_ResourcesTitleAll[i].SetActive(false);
                }
                showFirstResourceTitle = true;
            }
            // The rebuild comes after the titles are hidden, so hidden titles take no space in the
            // measured height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(ResourcesContentAll);
            float contentHeight = ResourcesContentAll.sizeDelta.y;
            if (ProductsInfo.Count == 0) contentHeight = _y;
            ResourcesItem.sizeDelta = new Vector2(_x, contentHeight + PaddingResources);
            SetBackgroundWidth(ResourcesItem, ResourcesItem.sizeDelta.y);
            SetLineWidth(ResourcesItem, ResourcesItem.sizeDelta.x);
        }
        /// <summary>
        /// Places each product by PriceUnit: "鑽石" items use the diamond pool and prefab, "金幣" items
        /// use the gold coin pool and prefab, and any other unit adds nothing.
        /// </summary>
        private void SetResourcesItemData(List<ProductsInfo> productsInfos, RectTransform content, GameObject title, int constraintCount)
        {
            if (productsInfos.Count == 0)
            {
                return;
            }
            title?.SetActive(true);
            content.gameObject.SetActive(true);
            content.GetComponent<GridLayoutGroup>().constraintCount = constraintCount;
            for (int i = 0; i < productsInfos.Count; i++)
            {
                ProductsInfo info = productsInfos[i];
                if (info.PriceUnit == "鑽石")
                {
                    Transform target;
                    if (DiamondPoolTarget.childCount > 0)
                    {
                        target = DiamondPoolTarget.GetChild(0);
                        target.SetParent(content);
                    }
                    else
                    {
                        target = Instantiate(DiamondPrefab, content).transform;
                    }
                    DiamondExchangeForGoldItem productItem = target.GetComponent<DiamondExchangeForGoldItem>();
                    productItem.Initialize();
                    // isDay is set before ConfigureCell, so the item can read it while
                    // configuring; the diamond section does not set it.
                    productItem.isDay = true;
                    productItem.ConfigureCell(info);
                }
                // This is a separate if, not else-if, but a PriceUnit can only equal one of the
                // two strings, so each product places at most one view.
                if (info.PriceUnit == "金幣")
                {
                    Transform target;
                    if (GoldCoinPoolTarget.childCount > 0)
                    {
                        target = GoldCoinPoolTarget.GetChild(0);
                        target.SetParent(content);
                    }
                    else
                    {
                        target = Instantiate(GoldCoinPrefab, content).transform;
                    }
                    GoldTodayBookItem productItem = target.GetComponent<GoldTodayBookItem>();
                    productItem.Initialize();
                    productItem.ConfigureCell(info);
                }
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        }
        /// <summary>
        /// Returns resource views to the pool matching their component, then hides every title and
        /// group.
        /// </summary>
        public void RecycleResourcesContent()
        {
            foreach (var target in ResourcesContents)
            {
                if (target.childCount > 0)
                {
                    for (int i = target.childCount - 1; i >= 0; i--)
                    {
                        var child = target.GetChild(i);
                        // A child carrying neither DiamondExchangeForGoldItem nor
                        // GoldTodayBookItem is left where it is.
                        if (child.TryGetComponent(out DiamondExchangeForGoldItem diamondChild))
                        {
                            child.SetParent(DiamondPoolTarget, false);
                        }
                        else if (child.TryGetComponent(out GoldTodayBookItem goldChild))
                        {
                            child.SetParent(GoldCoinPoolTarget, false);
                        }
                    }
                }
            }
            // Titles are hidden even for groups that had no children, so SetResourcesItemData
            // decides visibility again.
            foreach (var title in img_ResourcesTitleAll)
            {
                title.SetActive(false);
            }
            foreach (var target in ResourcesContents)
            {
                target.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Fills the skin section (index 1) with two lists: Skin_Big products in the big grid and
        /// Skin_Small products in the small grid. It takes no column count because neither skin
        /// grid's constraint is changed.
        /// </summary>
        private void SetDiamondSkin(int idx, long resetTime)
        {
            DiamondSkinItem.gameObject.SetActive(true);
            SetTitle(DiamondSkinItem.transform, LocalizationMGR.Inst.GetLocalizedString("184"), "");
            SetComingSoon(DiamondSkinItem, ProductsInfo.Count);
            // Filtering on ItemTarget means products with other targets are not shown, though they
            // still count for ComingSoon.
            var productInfos = GetResourcesContent(StoreItemTarget.Skin_Big);
            var productInfosSmall = GetResourcesContent(StoreItemTarget.Skin_Small);

            SetSkinItemData(productInfos, DiamondSkinPrefab, DiamondSkinContent, DiamondSkinPoolTarget);            
            // Passing isSmall true lets the same DiamondSkinItem component configure itself for
            // the small layout.
            SetSkinItemData(productInfosSmall, DiamondSkinPrefabSmall, DiamondSkinContentSmall, DiamondSkinPoolTargetSmaill, true);

            // The header is optional; if it exists it is shown only when there are small skins.
            var moreSkinHeader = DiamondSkinContentAll.Find(UiNameMoreSkinHeader);
            if (moreSkinHeader != null)
            {
                moreSkinHeader.gameObject.SetActive(productInfosSmall.Count > 0);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(DiamondSkinContentAll);
            float contentHeight = DiamondSkinContentAll.sizeDelta.y;
            // The fallback applies only when the whole product list is empty, not when both skin
            // lists happen to be empty.
            if (ProductsInfo.Count == 0) contentHeight = _y;
            DiamondSkinItem.sizeDelta = new Vector2(_x, contentHeight + PaddingDiamondSkin);
            SetBackgroundWidth(DiamondSkinItem, DiamondSkinItem.sizeDelta.y);
            SetRemainTimeup(DiamondSkinTimeup, resetTime);
        }
        /// <summary>
        /// Shared by both skin grids: takes views from poolTarget or instantiates prefab under
        /// parent, then rebuilds parent. An empty list returns before any rebuild.
        /// </summary>
        private void SetSkinItemData(List<ProductsInfo> productsInfos, GameObject prefab, Transform parent, Transform poolTarget, bool isSmall = false)
        {
            if (productsInfos.Count == 0)
            {
                return;
            }
            for (int i = 0; i < productsInfos.Count; i++)
            {
                var info = productsInfos[i];
                Transform target;
                if (poolTarget.childCount > 0)
                {
                    target = poolTarget.GetChild(0);
                    target.SetParent(parent);
                }
                else
                {
                    target = Instantiate(prefab, parent).transform;
                }
                DiamondSkinItem productItem = target.GetComponent<DiamondSkinItem>();
                productItem.Initialize();
                // isSmall is forwarded so the item can tell which layout it is in.
                productItem.ConfigureCell(info, isSmall);
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(parent.GetComponent<RectTransform>());
        }
        /// <summary>
        /// Drains both skin grids into their own pools; Reset calls it, because the skin setter
        /// does not recycle by itself.
        /// </summary>
        public void RecycleDiamondSkinProduct()
        {
            while (DiamondSkinContent.transform.childCount > 0)
            {
                DiamondSkinContent.transform.GetChild(0).SetParent(DiamondSkinPoolTarget);
            }
            while (DiamondSkinContentSmall.transform.childCount > 0)
            {
                DiamondSkinContentSmall.transform.GetChild(0).SetParent(DiamondSkinPoolTargetSmaill);
            }
        }
        /// <summary>
        /// Disables the LayoutElement so the hosting layout does not apply a stale preferred
        /// height; ConfigureCell enables it again once the height is measured.
        /// </summary>
        public void Initialize()
        {
            Reset();
            // Assumes a LayoutElement on this object; ConfigureCell relies on the same component.
            GetComponent<LayoutElement>().enabled = false;
        }

        /// <summary>
        /// Picks the section from idx. Async so it can wait a frame and then reapply the height
        /// after Unity's own layout pass, which may change the cell's size.
        /// </summary>
        public async void ConfigureCell(List<ProductsInfo> info, int idx)
        {
            // Reset hides every section and recycles the skin, gold coin, diamond and discount
            // prop pools before any section reuses pooled views.
            Reset();
            ApplyLocalizedSubTitles();
            // Must be set before the switch, because every section setter reads this field.
            ProductsInfo = info;
            int constraintCount = DefaultGridColumns;
            long resetTime = 0;
            Index = idx;
            // Index mapping: 0 discount props, 1 skins, 2 resources, 3 discount currency, 4
            // diamonds.
            switch (idx)
            {
                case 0:
                    SetMoneyBuyItem(idx, resetTime, constraintCount);
                    break;
                case 1:
                    SetDiamondSkin(idx, resetTime);
                    break;
                case 2:
                    SetResourcesItem(idx, resetTime, constraintCount);
                    break;
                case 3:
                    SetMoneyBuyGammaCoinList(idx, resetTime, constraintCount);
                    break;
                case 4:
                    SetDiamond(idx, resetTime, constraintCount);
                    break;
                // An unknown index leaves every section hidden and skips the height update, so the
                // LayoutElement keeps whatever state it had.
                default:
                    return;
            }
            // The section setter has already sized its panel; rebuilding this cell makes its own
            // sizeDelta reflect that before it is copied.
            RectTransform selfRect = transform as RectTransform;
            LayoutElement selfLayout = transform.GetComponent<LayoutElement>();
            LayoutRebuilder.ForceRebuildLayoutImmediate(selfRect);
            // The height is applied at once so the hosting list can lay out this frame.
            selfLayout.enabled = true;
            selfLayout.preferredHeight = selfRect.sizeDelta.y;
            // Continuation runs at the end of the frame, after Unity's layout pass.
            await UniTask.WaitForEndOfFrame(this);
            // Unity's overloaded equality reports a destroyed component as null, so this stops the
            // continuation from touching a cell destroyed during the wait.
            if (this == null) return;
            // Reapplies the height measured after the frame's layout, covering changes made after
            // the first rebuild.
            selfLayout.preferredHeight = selfRect.sizeDelta.y;
        }
        /// <summary>
        /// Turns off every section panel and the week, month and all prop objects, while keeping
        /// this cell itself active. Resources and discount currency groups are recycled by their
        /// own setters instead.
        /// </summary>
        void Reset()
        {
            gameObject.SetActive(true);
            DiamondSkinItem.gameObject.SetActive(false);
            GoldCoinItem.gameObject.SetActive(false);
            DiamondItem.gameObject.SetActive(false);
            DiscaountCurrencyItem.gameObject.SetActive(false);
            DiscaountRpopItem.gameObject.SetActive(false);
            PropForWeek.SetActive(false);
            PropForMonth.SetActive(false);
            PropForAll.SetActive(false);
            ResourcesItem.gameObject.SetActive(false);
            // Recycling runs here so pooled views are available before the section setter pulls
            // from the pools.
            RecycleDiamondSkinProduct();
            RecycleGoldCoinProduct();
            RecycleDiamondProduct();
            RecycleDiscountPropProduct();
        }

        /// <summary>
        /// Overwritten on every SetTitle call, and null when the section has no title background.
        /// </summary>
        public RectTransform ImgTitleBG;
        /// <summary>
        /// Looks for the title text directly under obj first, then under the title background's
        /// title box; if neither exists, nothing is written. The type argument is not read.
        /// </summary>
        public void SetTitle(Transform obj, string title, string type)
        {
            var titleBg = obj.Find(UiNameImgTitleBg);
            // Find returns null for a missing child, so the stored reference is cleared rather
            // than left pointing at an earlier section.
            ImgTitleBG = titleBg != null ? titleBg.GetComponent<RectTransform>() : null;
            // Check the direct title path first, then fall back to the
            // title box under the title background.
            var txtTitle = obj.Find(UiNameTxtTitle);
            if (txtTitle == null && titleBg != null) txtTitle = titleBg.Find(UiNameTitleBoxText);
            if (txtTitle != null)
            {
                txtTitle.GetComponent<Text>().text = title;
            }
        }

        /// <summary>
        /// Walks every Text child of this cell and replaces section titles with localized strings.
        /// </summary>
        private void ApplyLocalizedSubTitles()
        {
            // The true argument includes inactive children, so titles inside hidden sections are
            // localized too.
            foreach (var t in GetComponentsInChildren<Text>(true))
            {
                // Matches on the Text object's name; any name not listed is left unchanged.
                switch (t.name)
                {
                    case "txt_SkinTitle":
                        t.text = LocalizationMGR.Inst.GetLocalizedString("184");
                        break;
                    case "txt_DiscountTitle":
                        t.text = LocalizationMGR.Inst.GetLocalizedString("192");
                        break;
                    case "txt_CurrencyTitle":
                        t.text = LocalizationMGR.Inst.GetLocalizedString("193");
                        break;
                    case "txt_ResourcesTitle":
                        t.text = LocalizationMGR.Inst.GetLocalizedString("187");
                        break;
                    // The generic section title name appears under several parents, so its text is
                    // chosen from the parent's name.
                    case UiNameTxtSectionTitle:
                        ApplyLocalizedSectionTitle(t);
                        break;
                }
            }
        }

        /// <summary>
        /// Sets t.text from StoreConst.Localized using a key and a literal string chosen by the
        /// parent object's name; unmatched parents leave the text as is.
        /// </summary>
        private static void ApplyLocalizedSectionTitle(Text t)
        {
            // A root-level Text has no parent to match, so the method returns.
            Transform parent = t.transform.parent;
            if (parent == null)
            {
                return;
            }

            switch (parent.name)
            {
                case UiNameDiscountPropSection:
                    t.text = StoreConst.Localized("7132", "本月特惠");
                    break;
                case UiNameSkinSection:
                    t.text = StoreConst.Localized("7133", "造型特選");
                    break;
                case UiNameMoreSkinHeader:
                    t.text = StoreConst.Localized("7134", "更多造型");
                    break;
                case UiNameResourcesTitle01:
                    t.text = StoreConst.Localized("7135", "每日技能");
                    break;
                // Resource titles 2 to 5 share one key and literal.
                case UiNameResourcesTitle02:
                case UiNameResourcesTitle03:
                case UiNameResourcesTitle04:
                case UiNameResourcesTitle05:
                    t.text = StoreConst.Localized("7136", "資源補給");
                    break;
                case UiNameDiscountCurrencySection:
                    t.text = StoreConst.Localized("7137", "鑽石補給");
                    break;
                case UiNameDiscountCurrencyTitle02:
                    t.text = StoreConst.Localized("7138", "金幣兌換");
                    break;
            }
        }

        public void SetLineWidth(Transform obj, float width)
        {
        }

        // Extra height added to the section background.
        private float _extraBackgroundPadding = 0f;
        /// <summary>
        /// The value is added to every later SetBackgroundWidth result and persists across
        /// ConfigureCell calls, since Reset does not clear it.
        /// </summary>
        public void SetExtraBackgroundPadding(float padding)
        {
            _extraBackgroundPadding = padding;
        }

        /// <summary>
        /// The value passed as width becomes the background's height, while the width is fixed at
        /// BackgroundWidth. Requires an Img_Background child under obj.
        /// </summary>
        public void SetBackgroundWidth(Transform obj, float width)
        {
            var background = obj.Find(UiNameImgBackground);
            // For example, 1830 with an extra padding of 20 gives 1850 before tile rounding.
            float height = width + _extraBackgroundPadding;
            // Image may be null here; RoundUpToTile then returns the height unchanged.
            height = RoundUpToTile(background.GetComponent<Image>(), height);
            background.GetComponent<RectTransform>().sizeDelta = new Vector2(BackgroundWidth, height);
        }

        /// <summary>
        /// For a tiled image, rounds height up to a whole number of tiles, where one tile renders
        /// at BackgroundWidth wide with the sprite's aspect ratio.
        /// </summary>
        private static float RoundUpToTile(Image image, float height)
        {
            // Non-tiled images, missing images or missing sprites keep the exact height.
            if (image == null || image.type != Image.Type.Tiled || image.sprite == null)
                return height;
            var r = image.sprite.rect;
            if (r.width <= 0) return height;
            // Example: a 100 by 50 sprite gives 2146 × 50 / 100 = 1073 per tile.
            float renderedHeight = BackgroundWidth * r.height / r.width;
            if (renderedHeight <= 0) return height;
            // With 1073 per tile, a height of 1500 becomes ceil(1500 / 1073) × 1073 = 2 × 1073 =
            // 2146; an exact multiple is left as is.
            return Mathf.Ceil(height / renderedHeight) * renderedHeight;
        }
        /// <summary>
        /// Shows the ComingSoon child only when dataCounts is zero; requires that child to exist
        /// under obj.
        /// </summary>
        public void SetComingSoon(Transform obj, int dataCounts)
        {
            obj.Find(UiNameComingSoon).gameObject.SetActive(dataCounts == 0);
        }

        /// <summary>
        /// Hides the text's parent when resetTime is zero or negative; for a positive value it
        /// changes nothing.
        /// </summary>
        private void SetRemainTimeup(Text txtTimeup, long resetTime)
        {
            if (resetTime <= 0)
            {
                txtTimeup.transform.parent.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Returns a new list of products whose ItemTarget equals itemTarget exactly, in original
        /// order; the resources and skin sections build their groups from it.
        /// </summary>
        private List<ProductsInfo> GetResourcesContent(string itemTarget)
        {
            List<ProductsInfo> rtnData = new List<ProductsInfo>();
            for (int i = 0; i < ProductsInfo.Count; i++)
            {
                ProductsInfo data = ProductsInfo[i];
                if (data.ItemTarget == itemTarget)
                {
                    rtnData.Add(data);
                }
            }
            return rtnData;
        }
    }
}
