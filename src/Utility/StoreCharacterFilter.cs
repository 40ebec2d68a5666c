/*
 * Drops character-linked store products the player cannot use: a product goes when its reward
 * holds an item tied to a character the player neither owns nor receives in the same reward.
 * CreateFilteredCopy clones each player entry and passes the copy to FilterPlayers, which rebuilds
 * the owned-character set from CacheData and then prunes the four product lists of each entry. For
 * each product, IsBlocked resolves a prize ID, gathers characters granted by the same reward into
 * a second set, and asks IsItemBlocked about each reward row. Both sets are static and rewritten
 * during every pass, so each decision depends on state set earlier in that pass.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Lobby;

namespace Utility
{
  /// <summary>
  /// 商店後端池會回傳與角色綁定的商品（外觀、技能碎片等）。
  /// 玩家尚未擁有該角色、且同一份獎勵也沒有附送該角色時，在「前端送出請求之前」就把它從清單拿掉。
  ///
  /// 以獎勵底層的物品判定：要展開成這張牌的 PRIZE_SETTING，逐筆查 ItemTable。
  /// 角色本體與和角色無關的物品直接放行。
  /// 查表失敗或 TARGET_ID 格式異常時會 Debug.LogError 並把該商品從清單拿掉。
  /// </summary>
  public static class StoreCharacterFilter
  {
    /// <summary>
    /// Only the text after the last separator is read as the character number.
    /// </summary>
    private const char TargetIdSeparator = '-';

    /// <summary>
    /// TARGET_ID 解析結果。
    /// Invalid 與跳過的 PrizeType 在決策前就分開，絕不用預設值混成「非角色相關」。
    /// </summary>
    private enum TargetParseResult
    {
      /// <summary>TARGET_ID 為空或不含分隔符號，與角色無關。</summary>
      NotCharacterRelated,
      /// <summary>
      /// characterId holds the parsed number.
      /// </summary>
      Success,
      /// <summary>
      /// The text to parse is empty or contains a non-digit.
      /// </summary>
      Invalid,
    }

    // 每日技能碎片。ItemType 是「金幣買每日碎片N」或「真錢買每日碎片」，
    // 底層 TARGET_ID 一樣會指向角色，所以在角色判定前先依 ItemType 放行。
    private static readonly string[] _dailySkillCurrencyItemTypes =
    {
      "金幣買每日碎片1",
      "金幣買每日碎片2",
      "金幣買每日碎片3",
      "金幣買每日碎片4",
      "金幣買每日碎片5",
      "金幣買每日碎片6",
      "真錢買每日碎片",
    };

    /// <summary>
    /// Only products whose ItemTarget equals one of these six values are checked; all others are
    /// kept.
    /// </summary>
    private static readonly string[] _filterItemTargets =
    {
      StoreItemTarget.Special_Offers,
      StoreItemTarget.Resources_1,
      StoreItemTarget.Resources_2,
      StoreItemTarget.Resources_3,
      StoreItemTarget.Resources_4,
      StoreItemTarget.Resources_5,
    };

    /// <summary>
    /// Rebuilt from CacheData at the start of each FilterPlayers call.
    /// </summary>
    private static readonly HashSet<int> _ownedCharacterIds = new();
    /// <summary>
    /// Holds characters granted by the product currently being judged; cleared before each product
    /// that reaches an item lookup.
    /// </summary>
    private static readonly HashSet<int> _bundleCharacterIds = new();

    /// <summary>
    /// 不動原清單，回傳一份連商品清單一起複製的拷貝再過濾。
    /// 過濾關閉或清單為空時直接回傳原清單。
    /// </summary>
    public static List<StoreInformationInfo> CreateFilteredCopy(List<StoreInformationInfo> players)
    {
      if (!StoreConst.EnableCharacterOwnershipFilter)
      {
        // Both early exits return the same list object, not a copy.
        return players;
      }

      if (players == null || players.Count == 0)
      {
        return players;
      }

      var copy = new List<StoreInformationInfo>(players.Count);

      for (var i = 0; i < players.Count; i++)
      {
        // A null entry stays null in the copy and is skipped by FilterPlayers.
        copy.Add(players[i]?.CloneWithProductLists());
      }

      FilterPlayers(copy);

      return copy;
    }

    public static void FilterPlayers(List<StoreInformationInfo> players)
    {
      if (!StoreConst.EnableCharacterOwnershipFilter)
      {
        return;
      }

      if (players == null || players.Count == 0)
      {
        return;
      }

      // Rebuilt once per call, so ownership changes since the last call are picked up; with no
      // character list the set is empty and every character-linked item is hidden unless its
      // reward grants that character.
      RefreshOwnedCharacters();

      for (var i = 0; i < players.Count; i++)
      {
        var player = players[i];

        if (player == null)
        {
          continue;
        }

        FilterProducts(player.GammaCoinProducts);
        FilterProducts(player.GoldCoinProducts);
        FilterProducts(player.MoneyProducts);
        FilterProducts(player.SkinTicketProducts);
      }
    }

    private static void FilterProducts(List<ProductsInfo> products)
    {
      if (products == null || products.Count == 0)
      {
        return;
      }

      // Walking backwards keeps the remaining indices valid after RemoveAt.
      for (var i = products.Count - 1; i >= 0; i--)
      {
        if (IsFilterTarget(products[i]) && IsBlocked(products[i]))
        {
          products.RemoveAt(i);
        }
      }
    }

    private static bool IsFilterTarget(ProductsInfo product)
    {
      if (product == null)
      {
        return false;
      }

      for (var i = 0; i < _filterItemTargets.Length; i++)
      {
        if (product.ItemTarget == _filterItemTargets[i])
        {
          return true;
        }
      }

      return false;
    }

    private static bool IsBlocked(ProductsInfo product)
    {
      if (product == null)
      {
        return false;
      }

      // 每日技能碎片(含「真錢買每日碎片」)不受角色判定影響，一律放行。
      if (IsDailySkillCurrency(product))
      {
        return false;
      }

      // 後端商品缺 PrizeID 時退回 StoreTable.PRIZE_ID
      var storeInfo = Singleton<StoreTable>.Inst.FindDataByID(product.StoreID);
      var storePrizeId = storeInfo != null ? storeInfo.PRIZE_ID : 0;
      // A non-zero PrizeID on the product wins; otherwise the StoreTable entry's PRIZE_ID is used,
      // or 0 if that entry is missing.
      var prizeId = product.PrizeID != 0 ? product.PrizeID : storePrizeId;

      if (prizeId == 0)
      {
        // 展開不出獎勵可供判定，查 ItemName 是唯一線索。
        // 連 ItemName 都沒有時打 Error，不再默默放行。
        if (string.IsNullOrEmpty(product.ItemName))
        {
          Debug.LogError($"[{nameof(StoreCharacterFilter)}] 商品既無 PrizeID 也無 ItemName，隱藏處理 storeId={product.StoreID}");
          return true;
        }

        // Clearing here stops characters gathered for an earlier product from counting as bundled
        // with this one.
        _bundleCharacterIds.Clear();

        return IsItemBlocked(product.ItemName, product.StoreID, prizeId);
      }

      var prizeInfo = Singleton<PrizeTable>.Inst.FindDataByID(prizeId);

      if (prizeInfo == null || prizeInfo.PRIZE_SETTING == null || prizeInfo.PRIZE_SETTING.Count == 0)
      {
        Debug.LogError($"[{nameof(StoreCharacterFilter)}] PrizeTable 查無獎勵內容，隱藏處理 storeId={product.StoreID} prizeId={prizeId}");

        return true;
      }

      // 同張獎勵可能同時含角色與該角色的道具。
      // 先蒐集這次會一起送出的角色，視同已擁有。
      CollectBundleCharacters(prizeInfo.PRIZE_SETTING);

      // One blocked row drops the whole product; the bundle set must be filled first because
      // IsItemBlocked consults it through IsOwnedOrBundled.
      for (var i = 0; i < prizeInfo.PRIZE_SETTING.Count; i++)
      {
        if (IsItemBlocked(prizeInfo.PRIZE_SETTING[i].ITEM_NAME, product.StoreID, prizeId))
        {
          return true;
        }
      }

      return false;
    }

    private static bool IsItemBlocked(string itemName, int storeId, int prizeId)
    {
      var itemInfo = Singleton<ItemTable>.Inst.FindDataByName(itemName);

      if (itemInfo == null)
      {
        // itemName 查無表是表格問題，不是「獎勵型別不同」。
        Debug.LogError($"[{nameof(StoreCharacterFilter)}] ItemTable 查無此物品，隱藏處理 storeId={storeId} prizeId={prizeId} itemName={itemName}");
        return true;
      }

      // Character items themselves are kept whether or not already owned.
      if (itemInfo.PRIZE_TYPE == "CharacterID")
      {
        return false;
      }

      var parseResult = ParseCharacterId(itemInfo, out var targetId);

      if (parseResult == TargetParseResult.NotCharacterRelated)
      {
        return false;
      }

      if (parseResult != TargetParseResult.Success)
      {
        Debug.LogError($"[{nameof(StoreCharacterFilter)}] TARGET_ID 格式異常，隱藏處理 storeId={storeId} itemName={itemName} prizeType={itemInfo.PRIZE_TYPE} targetId={itemInfo.TARGET_ID}");
        return true;
      }

      // Example: TARGET_ID "5-12" parses to 12, and the item is kept only if character 12 is owned
      // or granted by the same reward.
      return !IsOwnedOrBundled(targetId);
    }

    /// <summary>解析角色商品的目標編號。</summary>
    /// <param name="item">目標商品。</param>
    /// <param name="characterId">成功時為角色編號；失敗時固定為 0。</param>
    /// <returns>
    /// 解析結果。<c>NotCharacterRelated</c> = TARGET_ID 為空或不含分隔符號，
    /// <c>Invalid</c> = 無法解析出編號。
    /// </returns>
    private static TargetParseResult ParseCharacterId(ItemClass item, out int characterId)
    {
      characterId = 0;

      var targetId = item.TARGET_ID;

      if (string.IsNullOrEmpty(targetId))
      {
        return TargetParseResult.NotCharacterRelated;
      }

      if (item.PRIZE_TYPE == "CharacterID")
      {
        if (!TryParseDigits(targetId, 0, targetId.Length, out characterId))
        {
          return TargetParseResult.Invalid;
        }

        return TargetParseResult.Success;
      }

      // 複合格式的 TARGET_ID 以末段為角色編號，
      // 所以讀末段而不是用「出現過 '-'」當角色聯動條件。
      var lastSeparator = targetId.LastIndexOf(TargetIdSeparator);

      if (lastSeparator < 0)
      {
        return TargetParseResult.NotCharacterRelated;
      }

      if (!TryParseDigits(targetId, lastSeparator + 1, targetId.Length, out characterId))
      {
        return TargetParseResult.Invalid;
      }

      // Because the result is still Success, a number unknown to CharacterTable is hidden unless
      // it appears in the owned or bundle set.
      if (Singleton<CharacterTable>.Inst.FindDataByID(characterId) == null)
      {
        // 能解析卻查不到角色：表格壞掉，值照樣原樣判定。
        Debug.LogError($"[{nameof(StoreCharacterFilter)}] TARGET_ID 末段不是已知角色，將隱藏該商品 itemName={item.ITEM_NAME} prizeType={item.PRIZE_TYPE} targetId={targetId} parsed={characterId}");
      }

      return TargetParseResult.Success;
    }

    private static bool TryParseDigits(string source, int start, int end, out int value)
    {
      value = 0;

      // An empty range, such as a TARGET_ID ending in the separator, fails.
      if (start >= end)
      {
        return false;
      }

      for (var i = start; i < end; i++)
      {
        var current = source[i];

        if (current < '0' || current > '9')
        {
          return false;
        }

        // Accepts only ASCII digits with no sign or spaces; for "307" the value goes 3, 30, 307.
        value = (value * 10) + (current - '0');
      }

      return true;
    }

    /// <summary>蒐集這次獎勵中會一併送出的角色編號（只含角色本體，複合技能編號不算）。</summary>
    private static void CollectBundleCharacters(List<PrizeSetting> settings)
    {
      _bundleCharacterIds.Clear();

      for (var i = 0; i < settings.Count; i++)
      {
        var itemInfo = Singleton<ItemTable>.Inst.FindDataByName(settings[i].ITEM_NAME);

        if (itemInfo == null || itemInfo.PRIZE_TYPE != "CharacterID")
        {
          continue;
        }

        var targetId = itemInfo.TARGET_ID;

        // Only character items whose whole TARGET_ID is digits are added; rows missing from
        // ItemTable are skipped here and are caught later by IsItemBlocked.
        if (!string.IsNullOrEmpty(targetId) && TryParseDigits(targetId, 0, targetId.Length, out var characterId))
        {
          _bundleCharacterIds.Add(characterId);
        }
      }
    }

    /// <summary>本次一起送出的角色視同已擁有。</summary>
    private static bool IsOwnedOrBundled(int characterId)
    {
      return _ownedCharacterIds.Contains(characterId) || _bundleCharacterIds.Contains(characterId);
    }

    private static bool IsDailySkillCurrency(ProductsInfo product)
    {
      for (var i = 0; i < _dailySkillCurrencyItemTypes.Length; i++)
      {
        // Exact, case-sensitive string comparison.
        if (product.ItemType == _dailySkillCurrencyItemTypes[i])
        {
          return true;
        }
      }

      return false;
    }

    private static void RefreshOwnedCharacters()
    {
      _ownedCharacterIds.Clear();

      var characters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;

      if (characters == null)
      {
        return;
      }

      for (var i = 0; i < characters.Count; i++)
      {
        _ownedCharacterIds.Add(characters[i].CharacterID);
      }
    }
  }
}
