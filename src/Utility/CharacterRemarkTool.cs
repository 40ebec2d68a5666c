/*
 * Keeps a per-character cache of remark data (fight skill shortcut groups, trial skill groups,
 * shared stickers and character-specific stickers) and sends edits of it to the server. Each save
 * method builds a full JSON payload from the cached entry plus the change, most also update the
 * cache, and then call Send. Send queues the character ID as pending before handing the payload to
 * ClientSend, and OnSetResponse removes one queued ID per reply, oldest first. When the server's
 * list arrives in SetCharacterRemarkData, characters that still have a pending set keep their
 * cached copy, so the incoming list does not overwrite an edit that has not been acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// Singleton; the cache in _listData and the pending queue are shared by every caller, and
    /// Reset empties both.
    /// </summary>
    public class CharacterRemarkTool : Singleton<CharacterRemarkTool>
    {
        /// <summary>
        /// Sentinel meaning no name code: only when a group's NameCode equals this is its free-text
        /// Name kept; any other code blanks the Name in both the payload and the cache.
        /// </summary>
        private const int UnsetNameCode = -1;
        /// <summary>
        /// Key passed to Send only by GameSaveIndex; every other save sends the caller's key or an
        /// empty one.
        /// </summary>
        private const string SaveContextGameSave = "GameSave";

        /// <summary>
        /// Replaces the list rather than clearing it, so a list returned earlier by
        /// GetCharacterRemarkData keeps its old contents; also forgets every unacknowledged send.
        /// </summary>
        public void Reset()
        {
            _listData = new List<RemarkCharacterGetClass>();
            _pendingSetCharacterIds.Clear();
        }

        /// <summary>
        /// True while at least one Send for this character has not yet been matched by
        /// OnSetResponse; the queue can hold the same ID more than once, one entry per send.
        /// </summary>
        public bool HasPendingSet(int characterID)
        {
            return _pendingSetCharacterIds.Contains(characterID);
        }

        public void ClearPendingSets()
        {
            _pendingSetCharacterIds.Clear();
        }

        /// <summary>
        /// Drops the oldest queued ID without checking which character the reply was for, so
        /// replies are matched to sends by order; with an empty queue it does nothing.
        /// </summary>
        public void OnSetResponse()
        {
            if (_pendingSetCharacterIds.Count <= 0)
            {
                return;
            }

            _pendingSetCharacterIds.Dequeue();
        }

        /// <summary>
        /// Returns the live cache list, not a copy; edits made through it change the cache until
        /// SetCharacterRemarkData or Reset swaps in a new list.
        /// </summary>
        public List<RemarkCharacterGetClass> GetCharacterRemarkData()
        {
            return _listData;
        }

        /// <summary>
        /// Null when the character has no cached entry; if an ID were cached twice, the first match
        /// wins.
        /// </summary>
        public RemarkCharacterGetClass GetCharacterRemarkData(int characterID)
        {
            return _listData.FirstOrDefault(x => x.CharacterID == characterID);
        }

        /// <summary>
        /// Rebuilds the cache from a server list. Example: the cache holds 5 and 9, both with
        /// pending sends, and the server sends 5 and 7. Entry 5 keeps its cached object, 7 is
        /// decoded from its remark, and 9 is appended afterwards because it is pending and absent
        /// from the server list. Entries without a pending send are replaced or dropped.
        /// </summary>
        public void SetCharacterRemarkData(RemarkCharacterGetInfo data)
        {
            // The old list is kept aside so pending entries can be carried over into the new one.
            var oldListData = _listData;
            _listData = new List<RemarkCharacterGetClass>();
            foreach (var item in data.List)
            {
                // A pending character with no cached entry falls through and is decoded from the
                // server data like any other.
                if (HasPendingSet(item.CharacterID))
                {
                    var oldRemarkData = oldListData.FirstOrDefault(x => x.CharacterID == item.CharacterID);
                    if (oldRemarkData != null)
                    {
                        _listData.Add(oldRemarkData);
                        continue;
                    }
                }

                // Each remark is a gzip-compressed JSON string decoded into the Serializable
                // class. The payloads built in this class carry no CharacterID, so it is taken
                // from the list item.
                var remarkData = JsonUtility.FromJson<RemarkCharacterGetClass>(Singleton<Gzip>.Inst.DecompressString(item.Remark));
                remarkData.CharacterID = item.CharacterID;
                _listData.Add(remarkData);
            }

            // Second pass keeps pending entries that the server list left out, placing them after
            // all server entries.
            foreach (var oldRemarkData in oldListData)
            {
                if (oldRemarkData == null ||
                    !HasPendingSet(oldRemarkData.CharacterID) ||
                    _listData.Any(x => x.CharacterID == oldRemarkData.CharacterID))
                {
                    continue;
                }

                _listData.Add(oldRemarkData);
            }
        }

        /// <summary>
        /// Marks one fight shortcut group as in use. With isUsing true, only the group whose Index
        /// matches is set; with isUsing false, every group is cleared. Example: groups 0, 1 and 2
        /// with index 1 and true give false, true, false.
        /// </summary>
        public void SaveSkillFight(int characterID, int index, bool isUsing, string key = "")
        {
            var remarkData = GetCharacterRemarkSafe(characterID);

            foreach (var data in remarkData.SkillDatas)
            {
                data.isUsing = (data.Index == index) && isUsing;
            }

            Send(characterID, BuildCharacterRemarkJson(remarkData).ToString(), key);
        }
        
        /// <summary>
        /// Trial-group counterpart of SaveSkillFight. A null SkillDatas is replaced with an empty
        /// list on the object before the payload is built.
        /// </summary>
        public void TrySaveSkillFight(int characterID, int index, bool isUsing, string key = "")
        {
            var remarkData = GetCharacterRemarkSafe(characterID);

            foreach (var data in remarkData.TrySkillDatas)
            {
                data.isUsing = (data.Index == index) && isUsing;
            }

            if (remarkData.SkillDatas is null)
            {
                remarkData.SkillDatas = new List<RemarkShortCutData>();
            }

            Send(characterID, BuildCharacterRemarkJson(remarkData).ToString(), key);
        }

        //處理第一次記錄資料
        public void NewRemark(int characterID, List<RemarkShortCutData> skillDatas, List<RemarkShortCutData> trySkillDatas, List<EmojiData> defaultEmojis = null, List<EmojiData> defaultCharacterEmojis = null, string context = "")
        {
            // Null skill lists become empty lists, and ToJArray turns null or empty sticker lists
            // into empty arrays, so every payload key is present.
            var safeSkillDatas = skillDatas ?? new List<RemarkShortCutData>();
            var safeTrySkillDatas = trySkillDatas ?? new List<RemarkShortCutData>();

            var json = new JObject
            {
                ["SkillDatas"]          = JArray.FromObject(safeSkillDatas),
                ["TrySkillDatas"]       = JArray.FromObject(safeTrySkillDatas),
                ["EmojiDatas"]          = ToJArray(defaultEmojis),
                ["CharacterEmojiDatas"] = ToJArray(defaultCharacterEmojis),
                ["DateTime"]            = DateTime.UtcNow
            };
            // The cache is updated before sending, so reads made right after this call see the new
            // lists; the sticker lists are stored as given, not copied.
            UpsertLocalRemark(characterID, safeSkillDatas, safeTrySkillDatas, defaultEmojis, defaultCharacterEmojis);
            Send(characterID, json.ToString(), context);
        }

        /// <summary>
        /// Overwrites all four lists of an existing entry, or appends a new entry. Nulls become
        /// empty lists, so an entry written here never holds null lists.
        /// </summary>
        private void UpsertLocalRemark(int characterID, List<RemarkShortCutData> skillDatas, List<RemarkShortCutData> trySkillDatas, List<EmojiData> emojiDatas, List<EmojiData> characterEmojiDatas)
        {
            var safeSkillDatas = skillDatas ?? new List<RemarkShortCutData>();
            var safeTrySkillDatas = trySkillDatas ?? new List<RemarkShortCutData>();
            var safeEmojiDatas = emojiDatas ?? new List<EmojiData>();
            var safeCharacterEmojiDatas = characterEmojiDatas ?? new List<EmojiData>();
            var remarkData = _listData.FirstOrDefault(x => x.CharacterID == characterID);
            if (remarkData != null)
            {
                remarkData.SkillDatas = safeSkillDatas;
                remarkData.TrySkillDatas = safeTrySkillDatas;
                remarkData.EmojiDatas = safeEmojiDatas;
                remarkData.CharacterEmojiDatas = safeCharacterEmojiDatas;
                return;
            }

            _listData.Add(new RemarkCharacterGetClass
            {
                CharacterID = characterID,
                SkillDatas = safeSkillDatas,
                TrySkillDatas = safeTrySkillDatas,
                EmojiDatas = safeEmojiDatas,
                CharacterEmojiDatas = safeCharacterEmojiDatas
            });
        }

        /// <summary>
        /// Raw cached list without filtering, or null when there is no entry; GetMergedEmojiDatas
        /// is the variant that applies the validity checks.
        /// </summary>
        public List<EmojiData> GetEmojiDatas(int characterID)
        {
            return _listData.FirstOrDefault(x => x.CharacterID == characterID)?.EmojiDatas;
        }

        public List<EmojiData> GetCharacterEmojiDatas(int characterID)
        {
            return _listData.FirstOrDefault(x => x.CharacterID == characterID)?.CharacterEmojiDatas;
        }

        /// <summary>
        /// 背包 UI 顯示用：把共用貼圖（EmojiDatas）與該角色專屬貼圖（CharacterEmojiDatas）合併排列。
        /// 共用貼圖排在前面、角色專屬貼圖排在後面。
        /// </summary>
        public List<EmojiData> GetMergedEmojiDatas(int characterID)
        {
            var list = new List<EmojiData>();
            var remark = _listData.FirstOrDefault(x => x.CharacterID == characterID);
            if (remark == null)
            {
                return list;
            }

            // Shared stickers are kept only if they pass IsValidSharedEmojiData; invalid ones are
            // skipped rather than left as null, so later stickers shift forward.
            if (remark.EmojiDatas != null)
            {
                foreach (var data in remark.EmojiDatas)
                {
                    if (IsValidSharedEmojiData(data))
                    {
                        list.Add(data);
                    }
                }
            }

            // Character stickers must resolve to this same characterID to be listed, and they
            // always come after the shared ones.
            if (remark.CharacterEmojiDatas != null)
            {
                foreach (var data in remark.CharacterEmojiDatas)
                {
                    if (IsValidCharacterEmojiData(data, characterID))
                    {
                        list.Add(data);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// 帳號層級貼紙位。有帳號格資料就以帳號格為準；否則合併舊角色格內容。
        /// </summary>
        public List<EmojiData> GetAccountEmojiSlots(int legacyCharacterID, int slotCount)
        {
            // Starts with slotCount nulls so every position exists; a negative slotCount makes the
            // List constructor throw.
            var result = new List<EmojiData>(slotCount);
            for (int i = 0; i < slotCount; i++)
                result.Add(null);

            var accountSlots = Singleton<UserEditorHandler>.Inst.EmojiSlots;
            // Any account slot data, even a list of only empty names, wins over the legacy lists;
            // empty names and names missing from ItemTable stay null.
            if (accountSlots.Count > 0)
            {
                // Example: slotCount 4 and three account names give stickers at positions 0 to 2
                // and null at 3; account names beyond slotCount are ignored.
                for (int i = 0; i < slotCount && i < accountSlots.Count; i++)
                {
                    if (string.IsNullOrEmpty(accountSlots[i])) continue;
                    var itemData = Singleton<ItemTable>.Inst.FindDataByName(accountSlots[i]);
                    if (itemData == null) continue;
                    result[i] = new EmojiData
                    {
                        ItemName = itemData.ITEM_NAME,
                        PrizeType = itemData.PRIZE_TYPE,
                        TargetID = itemData.TARGET_ID
                    };
                }
                return result;
            }

            // The fallback copies the merged shared-then-character list in order. Six merged
            // stickers fill 4 slots with the first four; two stickers leave slots 2 and 3 null.
            var merged = GetMergedEmojiDatas(legacyCharacterID);
            for (int i = 0; i < slotCount && i < merged.Count; i++)
                result[i] = merged[i];
            return result;
        }

        /// <summary>
        /// Rejects null or unnamed data and any sticker whose TargetID maps to a positive character
        /// ID; an empty PrizeType is accepted alongside Emoji.
        /// </summary>
        private static bool IsValidSharedEmojiData(EmojiData data)
        {
            if (data == null || string.IsNullOrEmpty(data.ItemName)) return false;
            if (ItemTable.GetEmojiCharacterID(data.TargetID) > 0) return false; // 角色專屬貼圖 TargetID=角色ID,不算共用
            return string.IsNullOrEmpty(data.PrizeType) || data.PrizeType == "Emoji";
        }

        /// <summary>
        /// Accepts only stickers whose TargetID maps to exactly this characterID and whose
        /// PrizeType is empty or CharacterEmoji.
        /// </summary>
        private static bool IsValidCharacterEmojiData(EmojiData data, int characterID)
        {
            if (data == null || string.IsNullOrEmpty(data.ItemName)) return false;
            var targetID = ItemTable.GetEmojiCharacterID(data.TargetID);
            if (targetID != characterID) return false; // 角色專屬貼圖 TargetID 存角色ID
            return string.IsNullOrEmpty(data.PrizeType) || data.PrizeType == "CharacterEmoji";
        }

        /// <summary>
        /// 貼紙位最終存檔格式：
        /// - EmojiDatas：共用貼紙位（PrizeType=Emoji，跨角色共用）
        /// - CharacterEmojiDatas：本角色貼紙位（PrizeType=CharacterEmoji，依角色解鎖專用貼）
        /// GameSave 也會帶上這兩個陣列，避免回傳舊貼紙欄位。
        /// </summary>
        public void SaveSticker(int characterID, List<EmojiData> emojiDatas, List<EmojiData> characterEmojiDatas, string context = "")
        {
            // Skill lists come from the cached entry, or empty lists when there is none, so the
            // payload repeats the current skill state unchanged.
            var remarkData = GetCharacterRemarkSafe(characterID);
            var json = new JObject
            {
                ["SkillDatas"] = JArray.FromObject(remarkData.SkillDatas),
                ["TrySkillDatas"] = JArray.FromObject(remarkData.TrySkillDatas),
                ["EmojiDatas"] = ToJArray(emojiDatas),
                ["CharacterEmojiDatas"] = ToJArray(characterEmojiDatas),
                ["DateTime"] = DateTime.UtcNow,
            };
            // Copies of the sticker lists go into the cache, so later edits to the caller's lists
            // do not alter it; when there is no prior entry, a new one is appended here.
            UpsertLocalRemark(characterID, remarkData.SkillDatas, remarkData.TrySkillDatas,
                emojiDatas == null ? null : new List<EmojiData>(emojiDatas),
                characterEmojiDatas == null ? null : new List<EmojiData>(characterEmojiDatas));
            Send(characterID, json.ToString(), context);
        }

        /// <summary>
        /// Null and empty both give an empty array, so the payload key is always present.
        /// </summary>
        private static JArray ToJArray(List<EmojiData> list)
        {
            if (list == null || list.Count <= 0)
            {
                return new JArray();
            }
            return JArray.FromObject(list);
        }

        /// <summary>
        /// Marks exactly the group whose Index equals selectShortCutIndex as in use and sends with
        /// the GameSave key; if no group matches, all groups end up unused.
        /// </summary>
        public void GameSaveIndex(int characterID, int selectShortCutIndex)
        {
            var remarkData = GetCharacterRemarkSafe(characterID);
            // The payload serializes the sticker lists directly, so they must be non-null first.
            EnsureEmojiDataInitialized(remarkData);

            foreach (var data in remarkData.SkillDatas)
            {
                data.isUsing = data.Index == selectShortCutIndex;
            }

            var json = new JObject
            {
                ["SkillDatas"]          = JArray.FromObject(remarkData.SkillDatas),
                ["TrySkillDatas"]       = JArray.FromObject(remarkData.TrySkillDatas),
                ["EmojiDatas"]          = JArray.FromObject(remarkData.EmojiDatas),
                ["CharacterEmojiDatas"] = JArray.FromObject(remarkData.CharacterEmojiDatas),
                ["DateTime"]            = DateTime.UtcNow
            };
            Send(characterID, json.ToString(), SaveContextGameSave);
        }

        /// <summary>
        /// Saves a fight shortcut group. FindOrCreateCharacterRemark makes sure a cached entry
        /// exists so the local update is kept. defaultIsUsing is true here, so a group created by
        /// this call is marked in use even when markUsing is false.
        /// </summary>
        public void SaveSkill(int characterID, List<int> usingRank, int selectShortCutIndex, string inputGroupName, int inputGroupNameCode = UnsetNameCode, bool markUsing = false)
        {
            var remarkData = FindOrCreateCharacterRemark(characterID);
            EnsureEmojiDataInitialized(remarkData);
            EnsureSkillDataInitialized(remarkData);

            // The payload is built from the list before UpsertLocalSkillGroup changes it;
            // CreateSkillDataJson writes new JSON objects and leaves the list untouched.
            var json = new JObject
            {
                ["SkillDatas"] = CreateSkillDataJson(remarkData.SkillDatas, selectShortCutIndex, inputGroupName, inputGroupNameCode, usingRank, true, markUsing),
                ["TrySkillDatas"] = JArray.FromObject(remarkData.TrySkillDatas),
                ["EmojiDatas"] = JArray.FromObject(remarkData.EmojiDatas),
                ["CharacterEmojiDatas"] = JArray.FromObject(remarkData.CharacterEmojiDatas),
                ["DateTime"] = DateTime.UtcNow,
            };
            UpsertLocalSkillGroup(remarkData.SkillDatas, selectShortCutIndex, inputGroupName, inputGroupNameCode, usingRank, markUsing, true);
            Send(characterID, json.ToString(), "");
        }

        /// <summary>
        /// Renames one group while keeping its skills. The matching group's current SkillList, or
        /// an empty list, is fed back in, and only the chosen list (trial or normal) is rewritten;
        /// the other is sent as cached.
        /// </summary>
        public void SaveSkillName(int characterID, int selectShortCutIndex, string inputGroupName, int inputGroupNameCode, bool isTrial = false, bool markUsing = false)
        {
            var remarkData = FindOrCreateCharacterRemark(characterID);
            EnsureEmojiDataInitialized(remarkData);
            EnsureSkillDataInitialized(remarkData);

            var list = isTrial ? remarkData.TrySkillDatas : remarkData.SkillDatas;
            var skillList = list.FirstOrDefault(x => x != null && x.Index == selectShortCutIndex)?.SkillList
                ?? new List<int>();

            // 就地修改對應的 shortcut，不影響其他分頁
            var changedJson = CreateSkillDataJson(list, selectShortCutIndex, inputGroupName, inputGroupNameCode, skillList, false, markUsing);

            var json = new JObject
            {
                ["SkillDatas"] = isTrial ? JArray.FromObject(remarkData.SkillDatas) : changedJson,
                ["TrySkillDatas"] = isTrial ? changedJson : JArray.FromObject(remarkData.TrySkillDatas),
                ["EmojiDatas"] = JArray.FromObject(remarkData.EmojiDatas),
                ["CharacterEmojiDatas"] = JArray.FromObject(remarkData.CharacterEmojiDatas),
                ["DateTime"] = DateTime.UtcNow,
            };
            // defaultIsUsing is false for both lists here, so a group created by a rename starts
            // unused unless markUsing is set.
            UpsertLocalSkillGroup(list, selectShortCutIndex, inputGroupName, inputGroupNameCode, skillList, markUsing, false);
            Send(characterID, json.ToString(), "");
        }

        /// <summary>
        /// Replaces the cached group list with the caller's list by reference; a null list is sent
        /// as an empty array but stays null in the cache.
        /// </summary>
        public void SaveSkillNew(int characterID, List<RemarkShortCutData> rank)
        {
            var remarkData = FindOrCreateCharacterRemark(characterID);
            remarkData.SkillDatas = rank;

            var json = BuildCharacterRemarkJson(remarkData);
            Send(characterID, json.ToString(), "");
        }

        /// <summary>
        /// Trial counterpart of SaveSkill; defaultIsUsing is false, so a new trial group is in use
        /// only when markUsing is set.
        /// </summary>
        public void SaveTrySkill(int characterID, List<int> tryUsingRank, int tryShortCutIndex, string tryGroupName, int tryGroupNameCode = UnsetNameCode, bool markUsing = false)
        {
            var remarkData = FindOrCreateCharacterRemark(characterID);
            EnsureEmojiDataInitialized(remarkData);
            EnsureSkillDataInitialized(remarkData);

            var json = new JObject
            {
                ["SkillDatas"] = JArray.FromObject(remarkData.SkillDatas),
                ["TrySkillDatas"] = CreateSkillDataJson(remarkData.TrySkillDatas, tryShortCutIndex, tryGroupName, tryGroupNameCode, tryUsingRank, false, markUsing),
                ["EmojiDatas"] = JArray.FromObject(remarkData.EmojiDatas),
                ["CharacterEmojiDatas"] = JArray.FromObject(remarkData.CharacterEmojiDatas),
                ["DateTime"] = DateTime.UtcNow,
            };
            UpsertLocalSkillGroup(remarkData.TrySkillDatas, tryShortCutIndex, tryGroupName, tryGroupNameCode, tryUsingRank, markUsing, false);
            Send(characterID, json.ToString(), "");
        }

        /// <summary>
        /// Trial counterpart of SaveSkillNew, with the same by-reference and null behaviour.
        /// </summary>
        public void SaveTrySkillNew(int characterID, List<RemarkShortCutData> tryRank)
        {
            var remarkData = FindOrCreateCharacterRemark(characterID);
            remarkData.TrySkillDatas = tryRank;

            var json = BuildCharacterRemarkJson(remarkData);
            Send(characterID, json.ToString(), "");
        }

        /// <summary>
        /// Sends the skin ID with only the non-empty skill arrays and no sticker keys; nothing is
        /// written to the cache, which has no skin field.
        /// </summary>
        public void SaveSkin(int characterID, int skinID)
        {
            var remarkData = GetCharacterRemarkSafe(characterID);

            var json = new JObject
            {
                ["DateTime"] = DateTime.UtcNow,
            };
            if (remarkData.SkillDatas?.Count > 0)
            {
                json["SkillDatas"] = JArray.FromObject(remarkData.SkillDatas);
            }

            if (remarkData.TrySkillDatas?.Count > 0)
            {
                json["TrySkillDatas"] = JArray.FromObject(remarkData.TrySkillDatas);
            }

            json["SkinData"] = skinID;

            Send(characterID, json.ToString(), "");
        }

        /// <summary>
        /// Returns the SkillList of the first in-use fight group for the current fight character.
        /// It returns a new empty list when there is no user remark, no cache, no entry or no group
        /// in use. A list that is found is the cached one, not a copy.
        /// </summary>
        public List<int> GetRemarkSkillList()
        {
            var characterID = 0;
            var skillList = new List<int>();
            if (Singleton<UserEditorHandler>.Inst.GetUserRemark() is not null)
            {
                characterID = Singleton<UserEditorHandler>.Inst.FightCharacterID;
                if (GetCharacterRemarkData().Count > 0)
                {
                    RemarkCharacterGetClass data = GetCharacterRemarkData(characterID);
                    if (data != null)
                    {
                        foreach (var item in data.SkillDatas)
                        {
                            if (item.isUsing)
                            {
                                skillList = item.SkillList;
                                break;
                            }
                        }
                    }
                }
            }

            return skillList;
        }

        public void SaveSkillReset(int characterID)
        {
            var remarkData = GetCharacterRemarkSafe(characterID);

            // The payload and the cached SkillDatas are both emptied. No sticker keys
            // are sent.
            var json = new JObject
            {
                ["SkillDatas"] = new JArray(),
                ["TrySkillDatas"] = JArray.FromObject(remarkData.TrySkillDatas),
                ["DateTime"] = DateTime.UtcNow,
            };
            // Cleared only after the payload has read TrySkillDatas. Without a cached entry, this
            // empties a detached object and only the payload changes.
            remarkData.SkillDatas = new List<RemarkShortCutData>();

            Send(characterID, json.ToString(), "");
        }

        public void SaveTrySkillReset(int characterID)
        {
            var remarkData = GetCharacterRemarkSafe(characterID);

            // The payload and the cached TrySkillDatas are both emptied. No sticker
            // keys are sent.
            var json = new JObject
            {
                ["SkillDatas"] = JArray.FromObject(remarkData.SkillDatas),
                ["TrySkillDatas"] = new JArray(),
                ["DateTime"] = DateTime.UtcNow,
            };
            // Cleared after the payload has read SkillDatas; as with SaveSkillReset, a missing
            // entry means only the payload changes.
            remarkData.TrySkillDatas = new List<RemarkShortCutData>();

            Send(characterID, json.ToString(), "");
        }

        /// <summary>
        /// Looks up the cached entry. When there is none, it returns a new object with empty lists
        /// and CharacterID 0 that is not added to _listData, so changes made to it reach the cache
        /// only if UpsertLocalRemark is called afterwards.
        /// </summary>
        private RemarkCharacterGetClass GetCharacterRemarkSafe(int characterID)
        {
            var remarkData = _listData.FirstOrDefault(x => x.CharacterID == characterID);
            if (remarkData == null)
            {
                remarkData = new RemarkCharacterGetClass();
                remarkData.SkillDatas = new List<RemarkShortCutData>();
                remarkData.TrySkillDatas = new List<RemarkShortCutData>();
                remarkData.EmojiDatas = new List<EmojiData>();
                remarkData.CharacterEmojiDatas = new List<EmojiData>();
            }
            return remarkData;
        }

        /// <summary>
        /// Unlike GetCharacterRemarkSafe, this adds the new entry to _listData, so later changes to
        /// it are cached.
        /// </summary>
        private RemarkCharacterGetClass FindOrCreateCharacterRemark(int characterID)
        {
            var remarkData = _listData.FirstOrDefault(x => x.CharacterID == characterID);
            if (remarkData != null)
            {
                return remarkData;
            }

            remarkData = new RemarkCharacterGetClass
            {
                CharacterID = characterID,
                SkillDatas = new List<RemarkShortCutData>(),
                TrySkillDatas = new List<RemarkShortCutData>(),
                EmojiDatas = new List<EmojiData>(),
                CharacterEmojiDatas = new List<EmojiData>()
            };
            _listData.Add(remarkData);
            return remarkData;
        }

        /// <summary>
        /// Replaces only null lists; existing lists, including empty ones, are kept.
        /// </summary>
        private void EnsureSkillDataInitialized(RemarkCharacterGetClass remarkData)
        {
            if (remarkData.SkillDatas == null)
            {
                remarkData.SkillDatas = new List<RemarkShortCutData>();
            }

            if (remarkData.TrySkillDatas == null)
            {
                remarkData.TrySkillDatas = new List<RemarkShortCutData>();
            }
        }

        /// <summary>
        /// Replaces only null sticker lists, leaving existing ones, including empty ones, in place.
        /// </summary>
        private void EnsureEmojiDataInitialized(RemarkCharacterGetClass remarkData)
        {
            if (remarkData.EmojiDatas == null)
            {
                remarkData.EmojiDatas = new List<EmojiData>();
            }

            if (remarkData.CharacterEmojiDatas == null)
            {
                remarkData.CharacterEmojiDatas = new List<EmojiData>();
            }
        }

        /// <summary>
        /// Null skill lists are serialized as empty arrays without being written back, whereas null
        /// sticker lists are first set to empty lists on the object.
        /// </summary>
        private JObject BuildCharacterRemarkJson(RemarkCharacterGetClass remarkData)
        {
            EnsureEmojiDataInitialized(remarkData);
            return new JObject
            {
                ["SkillDatas"] = JArray.FromObject(remarkData.SkillDatas ?? new List<RemarkShortCutData>()),
                ["TrySkillDatas"] = JArray.FromObject(remarkData.TrySkillDatas ?? new List<RemarkShortCutData>()),
                ["EmojiDatas"] = JArray.FromObject(remarkData.EmojiDatas),
                ["CharacterEmojiDatas"] = JArray.FromObject(remarkData.CharacterEmojiDatas),
                ["DateTime"] = DateTime.UtcNow,
            };
        }

        /// <summary>
        /// Applies to the cached list the same change that CreateSkillDataJson puts in the payload,
        /// so cache and payload agree. Nulls in the list are skipped, and with markUsing every
        /// other group is cleared. A missing target is appended with isUsing set from markUsing or
        /// defaultIsUsing; an existing target keeps its flag unless markUsing.
        /// </summary>
        private void UpsertLocalSkillGroup(List<RemarkShortCutData> list, int targetIndex, string groupName, int groupNameCode, List<int> skillList, bool markUsing, bool defaultIsUsing)
        {
            if (list == null)
            {
                return;
            }

            // A real name code blanks the free-text name, matching what the payload carries.
            if (groupNameCode != UnsetNameCode)
            {
                groupName = string.Empty;
            }

            RemarkShortCutData targetData = null;
            foreach (var data in list)
            {
                if (data == null)
                {
                    continue;
                }

                if (data.Index == targetIndex)
                {
                    targetData = data;
                    continue;
                }

                if (markUsing)
                {
                    data.isUsing = false;
                }
            }

            if (targetData == null)
            {
                targetData = new RemarkShortCutData
                {
                    Index = targetIndex,
                    isUsing = markUsing || defaultIsUsing
                };
                list.Add(targetData);
            }
            else if (markUsing)
            {
                targetData.isUsing = true;
            }

            targetData.Name = groupName;
            targetData.NameCode = groupNameCode;
            // The skill list is copied, so the caller can change its list later without touching
            // the cache.
            targetData.SkillList = skillList == null ? new List<int>() : new List<int>(skillList);
        }

        /// <summary>
        /// The ID is queued before the request goes out, so the character counts as pending until
        /// OnSetResponse removes an entry; each call adds one entry.
        /// </summary>
        private void Send(int characterID, string data, string key = "")
        {
            _pendingSetCharacterIds.Enqueue(characterID);
            Singleton<ClientSend>.Inst.RemarkCharacterSet(characterID, data, key);
        }

        /// <summary>
        /// Builds new JSON for every group without modifying the list. Example: groups 0 (in use)
        /// and 1, target 1, markUsing true: group 0 gets isUsing false and group 1 gets the new
        /// name, skills and isUsing true. An absent target 3 is appended with isUsing from
        /// markUsing or defaultIsUsing, and the others keep their flags unless markUsing.
        /// </summary>
        private JArray CreateSkillDataJson(List<RemarkShortCutData> shortcutList, int targetIndex, string groupName, int groupNameCode, List<int> rankList, bool defaultIsUsing = false, bool markUsing = false)
        {
            List<JObject> ls = new List<JObject>();
            bool isExist = false;
            if (groupNameCode != UnsetNameCode)
                groupName = string.Empty;

            if (shortcutList == null)
                shortcutList = new List<RemarkShortCutData>();

            foreach (var item in shortcutList)
            {
                JObject shortcutJson = new JObject();
                // With markUsing, exactly the target is in use; otherwise each group keeps its
                // current flag, the target included.
                var isUsing = markUsing ? item.Index == targetIndex : item.isUsing;
                if (item.Index == targetIndex)
                {
                    isExist = true;
                    shortcutJson["Index"] = targetIndex;
                    shortcutJson["Name"] = groupName;
                    shortcutJson["NameCode"] = groupNameCode;
                    shortcutJson["SkillList"] = JArray.FromObject(rankList);
                    shortcutJson["isUsing"] = isUsing;
                }
                else
                {
                    shortcutJson["Index"] = item.Index;
                    shortcutJson["Name"] = item.Name;
                    shortcutJson["NameCode"] = item.NameCode;
                    shortcutJson["SkillList"] = JArray.FromObject(item.SkillList);
                    shortcutJson["isUsing"] = isUsing;
                }

                ls.Add(shortcutJson);
            }

            if (!isExist)
            {
                var shortcutJson = new JObject
                {
                    ["Index"] = targetIndex,
                    ["Name"] = groupName,
                    ["NameCode"] = groupNameCode,
                    ["SkillList"] = JArray.FromObject(rankList),
                    ["isUsing"] = markUsing || defaultIsUsing
                };
                ls.Add(shortcutJson);
            }

            return JArray.FromObject(ls);
        }

        /// <summary>
        /// Reassigned, not cleared, by Reset and SetCharacterRemarkData.
        /// </summary>
        List<RemarkCharacterGetClass> _listData = new();
        /// <summary>
        /// One entry per Send, oldest first; the same ID appears several times when a character is
        /// saved repeatedly before replies arrive.
        /// </summary>
        readonly Queue<int> _pendingSetCharacterIds = new();
    }

    /// <summary>
    /// Shape that JsonUtility decodes from a server remark; CharacterID is filled in from the
    /// server list item rather than from the remark JSON.
    /// </summary>
    [Serializable]
    public class RemarkCharacterGetClass
    {
        public int CharacterID;
        public List<RemarkShortCutData> SkillDatas;
        public List<RemarkShortCutData> TrySkillDatas;
        public List<EmojiData> EmojiDatas;
        /// <summary>
        /// 本角色專屬貼紙位（PrizeType = CharacterEmoji）。與共用 EmojiDatas 分開保存，
        /// 只有該角色使用時才會顯示/解鎖成功，其他角色會視為空格。
        /// </summary>
        public List<EmojiData> CharacterEmojiDatas;
        public long DateTime;
    }

    /// <summary>
    /// One shortcut group. Index identifies it within its list, a NameCode equal to UnsetNameCode
    /// means Name is used, and isUsing marks the active group that GetRemarkSkillList reads.
    /// </summary>
    [Serializable]
    public class RemarkShortCutData
    {
        public int Index;
        public string Name;
        public int NameCode;
        public List<int> SkillList;
        public bool isUsing;
    }
}
