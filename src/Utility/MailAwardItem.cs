/*
 * Shows one mail reward slot: an icon, an abbreviated count and an optional expired tag. The slot
 * is filled either from a prize ID or from an item type and target ID. Each setter first calls
 * ResetState, which clears the icon and bumps _iconVersion so that a late icon callback from an
 * earlier fill is ignored. Unknown IDs log an error and hide the slot. ClickAward opens item info
 * by prize ID when one is set, otherwise by item name.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
public class MailAwardItem : MonoBehaviour
{
    private const int FORMAT_K_THRESHOLD = 1000;

    [SerializeField] private Image _imgItem;
    [SerializeField] private Text _txtCount;
    [SerializeField] private GameObject _expiredTag;
    [SerializeField] private Text _txtExpired;

    private int _prizeID;
    private string _itemName;
    /// <summary>
    /// Incremented on every reset; the skill icon callback captures it and drops its sprite if the
    /// value has changed since.
    /// </summary>
    private int _iconVersion;
    
    public void SetPrizeAwardInfo(int prizeID, int count)
    {
        ResetState();
        if (Singleton<PrizeTable>.Inst.FindDataByID(prizeID) == null)
        {
            Debug.LogError($"[MailAwardItem] 查無 PrizeID: {prizeID}");
            gameObject.SetActive(false);
            return;
        }

        _prizeID = prizeID;
        Singleton<ResourceService>.Inst.SetPrizeIcon(_imgItem, prizeID, OnSkinIconLoaded);
        // Enabled only if a sprite is already present here; OnSkinIconLoaded repeats the same
        // check when the load callback runs.
        _imgItem.enabled = _imgItem.sprite != null;
        _txtCount.text = "x" + FormatCount(count);
        gameObject.SetActive(true);
    }

    public void SetItemAwardInfo(string prizeType, string targetID, int count, bool checkExpired = true)
    {
        ResetState();
        ItemClass itemInfo = Singleton<ItemTable>.Inst.FindDataByType(prizeType, targetID);
        if (itemInfo == null)
        {
            Debug.LogError($"[MailAwardItem] 查無道具: {prizeType}/{targetID}");
            gameObject.SetActive(false);
            return;
        }

        _itemName = itemInfo.ITEM_NAME;
        if (prizeType == "SkillCurrency")
        {
            int version = _iconVersion;
            Singleton<ResourceService>.Inst.GetSkillIconByType(prizeType, targetID, sprite =>
            {
                // this == null is Unity's destroyed-object check, so a callback arriving after the
                // slot is destroyed or refilled does nothing.
                if (this == null || version != _iconVersion)
                {
                    return;
                }
                SetIcon(sprite);
            });
        }
        else
        {
            Singleton<ResourceService>.Inst.SetItemIcon(_imgItem, prizeType, targetID, OnSkinIconLoaded);
            _imgItem.enabled = _imgItem.sprite != null;
        }

        _txtCount.text = "x" + FormatCount(count);
        SetExpired(checkExpired && Singleton<SeasonTable>.Inst.IsExpiredSeasonCoin(prizeType, targetID, SeasonTime.NowMs()));
        gameObject.SetActive(true);
    }

    public void ClickAward()
    {
        Singleton<BaseCreate>.Inst.ShowItemInfo(
            _prizeID,
            _prizeID != 0 ? null : _itemName);
    }

    /// <summary>
    /// 將數值轉為 k 單位字串。
    /// </summary>
    public static string FormatCount(int count)
    {
        // Counts are reduced to tenths of a thousand by integer division, which truncates. For
        // example, 1250 gives tenth 12 and "1.2k", 2000 gives 20 and "2k", and 999 stays "999".
        // Negative counts also fall through unchanged.
        if (count >= FORMAT_K_THRESHOLD)
        {
            int tenth = count / 100;
            if (tenth % 10 != 0)
            {
                return $"{tenth / 10}.{tenth % 10}k";
            }
            return $"{tenth / 10}k";
        }
        return $"{count}";
    }

    private void ResetState()
    {
        _prizeID = 0;
        _itemName = null;
        _iconVersion++;
        SetIcon(null);
        SetExpired(false);
    }

    private void SetExpired(bool expired)
    {
        if (_expiredTag == null)
        {
            return;
        }
        _expiredTag.SetActive(expired);
        if (expired && _txtExpired != null)
        {
            _txtExpired.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("41461");
        }
    }

    private void SetIcon(Sprite sprite)
    {
        // Any pending icon load for this image is cancelled before the sprite is assigned.
        Singleton<ResourceService>.Inst.CancelItemIcon(_imgItem);
        _imgItem.sprite = sprite;
        _imgItem.enabled = sprite != null;
    }

    private void OnSkinIconLoaded(bool isAvatar)
    {
        _imgItem.enabled = _imgItem.sprite != null;
    }
}
}
