/*
 * Fills a prize popup with one item cell per distinct reward of a product, waits for the layout to
 * settle, then runs the caller's callback and plays the scale-in of its CharacterScale modules.
 * Initialize must run first: it resolves every child reference by name and hides the box. Each
 * SetData call appends cells to the item content, and HideCanvas scales the box out and destroys
 * those cells, so shows and hides alternate. The shared counter _showToken lets a newer show or a
 * hide cancel a show that is still waiting out its frame delay.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using System.Collections.Generic;
using DG.Tweening;
using System.Linq;
using Lobby;

namespace Utility
{
  public class SpecialMessageBox : MonoBehaviour
  {
    protected readonly Dictionary<string, GameObject> RootTransformCache = new();

    public GameObject prefab;

    [SerializeField] private Sprite spriteView;
    [SerializeField] private Sprite spritePurchase;

    /// <summary>
    /// Incremented by each show and each hide; a pending show finishes only if the value it
    /// captured is still current.
    /// </summary>
    private int _showToken;

    private RectTransform _scrollContent;
    private RectTransform _scrollViewRect;
    private ContentSizeFitter contentSizeFitter;

    private RectTransform _imgBG;

    private Character _character;

    private GameObject _scrollView;
    private ScrollRect _scrollRect;
    private RectTransform _scrollViewport;
    private RectTransform rect_Content;
    private Image img_Title;

    private const string UiNameImgBg = "img_BG";
    private const string UiNameScrollView = "Scroll View";
    private const string UiNameItemContent = "ItemContent";
    private const string UiNameContent = "Content";
    private const string UiNameImgTitle = "img_Title";
    private const int LayoutRebuildDelayFrames = 5;

    protected void InitializeUI()
    {
      _imgBG = RootTransformCache.Select(transform, UiNameImgBg)
        .GetComponent<RectTransform>();

      _scrollView = RootTransformCache.Select(transform, UiNameScrollView);

      _scrollViewRect =
        RootTransformCache.Select(transform, UiNameScrollView)
          .GetComponent<RectTransform>();

      _scrollRect = _scrollView.GetComponent<ScrollRect>();
      // Stays null when the Scroll View has no ScrollRect, and RefreshScrollable then does
      // nothing.
      _scrollViewport = _scrollRect != null ? _scrollRect.viewport : null;

      _character = transform.GetComponent<Character>();

      _scrollContent = RootTransformCache.Select(transform, UiNameItemContent)
        .GetComponent<RectTransform>();

      contentSizeFitter =
        RootTransformCache.Select(transform, UiNameItemContent).GetComponent<ContentSizeFitter>();

      _character.Initialization();

      rect_Content = RootTransformCache.Select(transform, UiNameContent)
        .GetComponent<RectTransform>();

      img_Title = RootTransformCache.Select(transform, UiNameImgTitle)
        .GetComponent<Image>();
    }

    public void SetData(ProductsInfo info, SpecialBoxMode mode = SpecialBoxMode.View, System.Action calback = null)
    {
      SetDataAsync(info, mode, calback).Forget();
    }

    private async UniTaskVoid SetDataAsync(ProductsInfo info, SpecialBoxMode mode, System.Action calback)
    {
      // Capturing the new value lets the check after the frame delay tell whether HideCanvas or
      // another SetData ran in between.
      int token = ++_showToken;

      img_Title.sprite = mode == SpecialBoxMode.Purchase ? spritePurchase : spriteView;

      contentSizeFitter.enabled = true;

      _scrollView.SetActive(true);

      var prizeInfo = Singleton<PrizeTable>.Inst.FindDataByID(info.PrizeID);

      // On a missing prize entry the method stops with the scroll view active: no cells, no
      // callback and no scale-in.
      if (prizeInfo == null)
      {
        Debug.LogError($"[SpecialMessageBox] PrizeTable 查無 PrizeID={info.PrizeID} StoreID={info.StoreID}");

        return;
      }

      // Merges rows that share PRIZE_TYPE and TARGET_ID; for example two rows of one item with
      // QUANTITY 3 and 2 become a single cell showing 5, named after the first row.
      var prizeList = prizeInfo.PRIZE_SETTING.GroupBy(item => new { item.PRIZE_TYPE, item.TARGET_ID })
        .Select(group =>
        {
          var first = group.First();

          return new PrizeSetting
          {
            ITEM_NAME = first.ITEM_NAME,
            PRIZE_TYPE = first.PRIZE_TYPE,
            TARGET_ID = first.TARGET_ID,
            QUANTITY = group.Sum(item => item.QUANTITY)
          };
        })
        .ToList();

      for (var i = 0; i < prizeList.Count; i++)
      {
        var prizeData = prizeList[i];
        var newItem = Instantiate(prefab, _scrollContent).GetComponent<ItemActor>();

        ScrollFadeController.ApplyTo(_scrollViewport, newItem);

        newItem.Initialized();
        newItem.Index = i;
        newItem.SetItemInfo(prizeData.ITEM_NAME, prizeData.PRIZE_TYPE, prizeData.TARGET_ID, prizeData.QUANTITY);
      }

      // The fitter sizes the item content to its new cells in this rebuild and is then switched
      // off, so the height stays fixed afterwards.
      LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollContent);
      contentSizeFitter.enabled = false;

      // Five Update frames pass before the outer content is rebuilt.
      await UniTask.DelayFrame(LayoutRebuildDelayFrames, PlayerLoopTiming.Update);

      // this == null is true once Unity has destroyed the component during the wait; in that case,
      // or when the token has moved on, nothing else runs.
      if (this == null || token != _showToken)
      {
        return;
      }

      LayoutRebuilder.ForceRebuildLayoutImmediate(rect_Content);

      calback?.Invoke();

      ShowCanvas();
      RefreshScrollable();
    }

    private void RefreshScrollable()
    {
      if (_scrollRect == null || _scrollRect.content == null || _scrollViewport == null)
      {
        return;
      }

      _scrollRect.StopMovement();
      // Vertical scrolling is enabled only when the content is taller than the viewport, and the
      // content is moved back to a vertical offset of zero.
      _scrollRect.vertical = _scrollRect.content.rect.height > _scrollViewport.rect.height;
      _scrollContent.anchoredPosition = new Vector2(_scrollContent.anchoredPosition.x, 0f);
    }

    public void Initialize()
    {
      InitializeUI();

      HideCanvas();
    }

    public void ShowCanvas()
    {
      var characterModule = _character.FindModules<CharacterScale>();

      foreach (var t in characterModule) t.DoScale();
    }

    public void HideCanvas()
    {
      //離開整個頁面前，先結束，再關閉
      _showToken++;

      var characterModule = _character.FindModules<CharacterScale>();

      foreach (var t in characterModule)
        t.DoScaleOut();

      // Unity defers Destroy to the end of the frame, so the children still count under the
      // content until then.
      DestroyAllChildren(_scrollContent);
    }

    public void DestroyAllChildren(Transform parent)
    {
      // Going from the last child down keeps each index valid while children are removed.
      for (var i = parent.childCount - 1; i >= 0; i--)
        Destroy(parent.GetChild(i).gameObject);
    }
  }
}
