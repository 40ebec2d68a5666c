/*
 * Base behaviour for store grid cells: it finds the img_BG rect, gives it a press-and-release
 * scale effect with DOTween, plays a click sound, and opens item-info or buy popups through
 * BaseCreate.Inst. Permitted gates the scaling, ShowInfo and the sound, while PermittedLongInfo
 * gates only ShowLongInfo. Initialize must run before any scale method, because skillButton stays
 * null until then and the scale methods return early on null.
 */
using DG.Tweening;
using System;
using UnityEngine;
using Utility;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
  public class StoreBaseItem : MonoBehaviour, PolyAndCode.UI.ICell
  {
    #region 變數

    protected const string UiNameImgBg = "img_BG";
    private const float PressScale = 0.9f;
    private const float NormalScale = 1f;
    private const float ScaleDuration = 0.1f;
    private const string LocKeyBuyInfoTitle = "8184";
    private const string LocKeyBuyAction = "7154";

    /// <summary>
    /// SoundType only matters when SoundName is empty.
    /// </summary>
    public SoundType SoundType = SoundType.SwithClick;
    public SceneType SceneType = SceneType.Lobby;
    public string SoundName = "select_item";
    public bool Permitted = true;
    public bool PermittedLongInfo = true;

    protected readonly System.Collections.Generic.Dictionary<string, GameObject> RootTransformCache = new();

    /// <summary>
    /// Read by ShowLongInfo and the two-argument ShowBuyInfo.
    /// </summary>
    protected int prizeID;
    /// <summary>
    /// 換包用名字能換
    /// </summary>
    protected string itemName;

    //格子效果(按下去縮小)
    protected RectTransform skillButton;

    #endregion

    #region 介面與抽象 api

    public virtual void Initialize()
    {
      // GetOrAddComponent ensures a RectTransform even if img_BG lacks one.
      skillButton = RootTransformCache.Select(transform, UiNameImgBg).GetOrAddComponent<RectTransform>();
    }

    #endregion

    #region View api

    /// <summary>
    /// 控制外觀大小
    /// </summary>
    public void ShowDoScale()
    {
      if (!Permitted || skillButton == null)
      {
        return;
      }

      // SetLink ties the tween to this GameObject, so DOTween kills it when the object is
      // destroyed; the scale stays at 0.9 until something scales it back.
      skillButton.DOScaleAroundCenter(PressScale, ScaleDuration).SetLink(gameObject);
    }

    /// <summary>
    /// 控制外觀大小
    /// </summary>
    public void ShowDoScale01()
    {
      if (!Permitted || skillButton == null)
      {
        return;
      }

      // Shrinks to 0.9 over 0.1 seconds, grows back to 1 over another 0.1 seconds, then sets scale
      // 1 exactly once the second tween completes.
      skillButton.DOScaleAroundCenter(PressScale, ScaleDuration).SetLink(gameObject).onComplete += () =>
      {
        skillButton.DOScaleAroundCenter(NormalScale, ScaleDuration).SetLink(gameObject).onComplete += () =>
        {
          skillButton.SetScaleAroundCenter(NormalScale);
        };
      };
    }

    /// <summary>
    /// 商店不能點時依然掛著ButtonScaleEffect，縮放會留下來,這裡復原。
    /// </summary>
    public void ResetScale()
    {
      if (skillButton == null)
      {
        return;
      }

      skillButton.DOScaleAroundCenter(NormalScale, ScaleDuration).SetLink(gameObject);
      // Setting scale 1 right away leaves the cell at full size even if the tween is killed before
      // it runs.
      skillButton.SetScaleAroundCenter(NormalScale);
    }

    #endregion

    #region api

    public virtual void ShowInfo()
    {
      // Beyond this guard the base version does nothing.
      if (!Permitted)
      {
        return;
      }
    }

    public virtual void ShowLongInfo()
    {
      if (!PermittedLongInfo)
      {
        return;
      }

      BaseCreate.Inst.ShowItemInfo(prizeID, itemName);
    }

    public virtual void PlaySound()
    {
      if (!Permitted)
      {
        return;
      }

      if (string.IsNullOrEmpty(SoundName))
      {
        // The chosen name is written back into SoundName, so the mapping runs only on the first
        // call after the field was emptied; with the default "select_item" it never runs.
        SoundName = SoundType switch
        {
          SoundType.ButtonClick => "ButtonClick",
          SoundType.Cancel => "Cancel",
          SoundType.PageBack => "PageBack",
          SoundType.SwithClick => "SwithClick",
          _ => "SwithClick"
        };
      }

      SoundEvent.Trigger(SoundEventType.EventSound, SceneType, SoundStateType.TagBoardclick, SoundName);
    }

    /// <summary>
    /// 供子類別呼叫：把購買彈窗需要的商品狀態封裝起來，避免各子類別自己接上 BaseCreate。
    /// infoPrizeID/infoItemName 為空或查無資料時不開彈窗、只依照 canBuy 決定要不要執行 onBuy。
    /// </summary>
    protected void ShowBuyInfo(int infoPrizeID, string infoItemName, bool canBuy, Action onBuy)
    {
      // A non-zero prize ID decides alone and the item name is ignored; only with ID 0 is the name
      // looked up, so ID 0 with a name found in ItemTable counts as having info.
      var hasInfo = infoPrizeID != 0
        ? Singleton<PrizeTable>.Inst.FindDataByID(infoPrizeID) != null
        : !string.IsNullOrEmpty(infoItemName) && Singleton<ItemTable>.Inst.FindDataByName(infoItemName) != null;

      if (!hasInfo)
      {
        if (canBuy)
        {
          onBuy?.Invoke();
        }

        return;
      }

      // With canBuy the popup gets the buy title and action keys and runs onBuy from its action;
      // otherwise it only shows information and onBuy is not called.
      if (canBuy)
      {
        BaseCreate.Inst.ShowItemInfo(
          infoPrizeID,
          infoItemName,
          titleKey: LocKeyBuyInfoTitle,
          actionKey: LocKeyBuyAction,
          onAction: onBuy
        );
      }
      else
      {
        BaseCreate.Inst.ShowItemInfo(infoPrizeID, infoItemName);
      }
    }

    /// <summary>
    /// 供子類別呼叫：把購買彈窗需要的商品狀態封裝起來，避免各子類別自己接上 BaseCreate。
    /// infoPrizeID/infoItemName 為空或查無資料時不開彈窗、只依照 canBuy 決定要不要執行 onBuy。
    /// </summary>
    protected void ShowBuyInfo(bool canBuy, Action onBuy)
    {
      ShowBuyInfo(prizeID, itemName, canBuy, onBuy);
    }

    /// <summary>
    /// 把子項 ButtonScaleEffect 上的 pointer 事件轉給外層 ScrollRect。
    /// idempotent，重複呼叫不會重複掛載。
    /// </summary>
    protected void ForwardScaleEffectPointerToScroll()
    {
      // The true argument includes inactive children, so hidden cells get a forwarder too.
      var effects = GetComponentsInChildren<ButtonScaleEffect>(true);

      for (var i = 0; i < effects.Length; i++)
      {
        if (!effects[i].TryGetComponent<StorePointerForwarder>(out _))
        {
          effects[i].gameObject.AddComponent<StorePointerForwarder>();
        }
      }
    }

    #endregion
  }
}
