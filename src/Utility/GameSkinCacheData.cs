/*
 * Loads and caches Addressables assets (Spine skeleton data, sprites and audio clips) separately
 * for the own side (1P) and the opponent (2P), and assembles them into a GameSkinInfo for battle.
 * LoadAsset builds a fresh GameSkinInfo and schedules one load per asset through a pending
 * counter. It publishes the result to the side's field and runs its callback only after every
 * scheduled load has reported back and the side's generation is unchanged. Every load goes through
 * LoadAddressable, which checks the key's locations, loads the asset and keeps its handle in the
 * side's dictionary. ReleaseAll bumps the generation before releasing those handles, so loads that
 * finish later are dropped instead of being cached or committed.
 */
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using Utility.Singleton;
using Spine;
using Spine.Unity;


namespace Utility
{
    /// <summary>
    /// One shared instance holds the state for both sides, so 1P and 2P data live side by side,
    /// split only by the self flag on each call.
    /// </summary>
    public class GameSkinCacheData : Singleton<GameSkinCacheData>
    {
        /// <summary>
        /// Handle caches keyed by Addressables key, one dictionary per asset type and side. A
        /// handle stays here only while it is valid and owned by this cache, because ReleaseHandles
        /// releases every handle it finds here.
        /// </summary>
        private readonly Dictionary<string, AsyncOperationHandle<SkeletonDataAsset>> _loadedSkeletonAssets1P = new();
        private readonly Dictionary<string, AsyncOperationHandle<Sprite>> _loadedSpriteAssets1P = new();
        private readonly Dictionary<string, AsyncOperationHandle<AudioClip>> _loadedAudioAssets1P = new();
        /// <summary>
        /// 2P counterparts of the caches above. The same key loaded for both sides gets a separate
        /// handle in each, so releasing one side never frees the other side's assets.
        /// </summary>
        private readonly Dictionary<string, AsyncOperationHandle<SkeletonDataAsset>> _loadedSkeletonAssets2P = new();
        private readonly Dictionary<string, AsyncOperationHandle<Sprite>> _loadedSpriteAssets2P = new();
        private readonly Dictionary<string, AsyncOperationHandle<AudioClip>> _loadedAudioAssets2P = new();

        /// <summary>
        /// Published results per side. Each is null until a LoadAsset commits, and ReleaseAll sets
        /// it back to null.
        /// </summary>
        private GameSkinInfo _skinInfo1P;
        private GameSkinInfo _skinInfo2P;

        // 每隻對手/自己的代次號。每次 Release 後遞增，用以識別載入途中被釋放的舊請求
        // 釋放時會 ReleaseAll → Addressables.Release(handle) 會讓進行中的 handle.Result 被清掉，
        // 若此時舊請求 pending==0 仍 allScheduled ，就會把殘破的 _skinInfo 回傳。代次號可阻止此類歷史污染
        private int _generation1P;
        /// <summary>
        /// Both generations start at 0 and change only in ReleaseAll. Loads compare the value
        /// captured when they started against the current one.
        /// </summary>
        private int _generation2P;

        // 怪物對手角色模型向下偏移量（單位：骨架未縮放座標；實際偏移 = 值 × asset.scale）
        // 只調整骨架 root bone 的本地 Y
        private static readonly Dictionary<int, float> MonsterBattleDropY = new()
        {
            { 420102, 180f },
        };
        // 已套用過位移的骨架資料記錄（避免同一 SkeletonDataAsset 被重複累加）；WeakTable 在骨架被釋放時自動移除
        private static readonly ConditionalWeakTable<SkeletonData, object> _droppedSkeletonData = new();
        /// <summary>
        /// Shared value stored for every marked SkeletonData. Only the key's presence in the weak
        /// table matters; the value is never read.
        /// </summary>
        private static readonly object DroppedMark = new();

        /// <summary>
        /// Lowers the root bone's setup Y by the table offset times the asset's scale, at most once
        /// per SkeletonData. For example, an offset of 180 with asset.scale 0.01 moves the root
        /// down by 1.8 units. Every skeleton built from that data afterwards starts from the
        /// lowered position.
        /// </summary>
        private static void ApplyMonsterBattleDrop(int skinKey, SkeletonDataAsset asset)
        {
            // Returns without change for a null asset or any skin key missing from
            // MonsterBattleDropY, so most skins take no offset.
            if (asset == null || !MonsterBattleDropY.TryGetValue(skinKey, out float offsetY))
            {
                return;
            }

            // Gets the asset's SkeletonData, which can come back null if it cannot be read. That
            // case and a skeleton with no bones are skipped below.
            SkeletonData skeletonData = asset.GetSkeletonData(true);
            if (skeletonData == null || skeletonData.Bones.Count == 0)
            {
                return;
            }

            // Addressables hands back the same SkeletonDataAsset, and with it the same
            // SkeletonData, each time the same key is loaded while it is held. Without this check
            // every LoadAsset for that monster would push the root further down.
            if (_droppedSkeletonData.TryGetValue(skeletonData, out _))
            {
                return;
            }

            // Index 0 of Bones is the root bone in Spine skeleton data. Changing the data's Y
            // changes the setup pose shared by all instances built from it.
            skeletonData.Bones.Items[0].Y -= offsetY * asset.scale;
            _droppedSkeletonData.Add(skeletonData, DroppedMark);
        }

        /// <summary>
        /// Returns the last committed info for the side without waiting. While a LoadAsset is in
        /// flight it returns the previous value, or null after ReleaseAll.
        /// </summary>
        public GameSkinInfo GetSkinInfo(bool isSelf = true)
        {
            return isSelf ? _skinInfo1P : _skinInfo2P;
        }

        /// <summary>
        /// Runs the callback at once with the current value. It does not wait for a LoadAsset in
        /// progress, so it can deliver null.
        /// </summary>
        public void GetSkinInfo(bool self, System.Action<GameSkinInfo> callback)
        {
            callback?.Invoke(self ? _skinInfo1P : _skinInfo2P);
        }

        /// <summary>
        /// 依 skinID + skillID 查 SkillPerformanceTable 的 SOUND_SHOOT 並在 Asset 上加 _BG 後綴後載入 AudioClip。
        /// 查表失敗時靜默 no-op，讓呼叫端自行 fallback。
        /// </summary>
        public void LoadSkillBackgroundAudioClip(bool self, int skillID, int skinID, Action<AudioClip> callback)
        {
            // The row is looked up per call. A missing row or a blank SOUND_SHOOT returns before
            // any load, so the callback is never invoked in that case.
            var performanceClass = Singleton<SkillPerformanceTable>.Inst.FindDataBySkinAndSkillID(skinID, skillID);
            if (performanceClass == null ||
                string.IsNullOrWhiteSpace(performanceClass.SOUND_SHOOT))
            {
                return;
            }
            // For example, a SOUND_SHOOT of "abc" loads the key "abc_BG". The clip goes into the
            // side's audio cache, so ReleaseAll frees it with the rest. If the key is not found,
            // the callback receives null.
            LoadAudioClip($"{performanceClass.SOUND_SHOOT}_BG", self, callback);
        }

        /// <summary>
        /// Builds a new GameSkinInfo for one side and commits it once. The callback runs only on
        /// commit: if ReleaseAll for that side happens before every load finishes, the callback is
        /// never invoked. A load that fails still counts as finished and leaves its field null, so
        /// a committed info can have missing assets.
        /// </summary>
        public void LoadAsset(bool self, int characterID, int skinID, List<int> skills, System.Action callback)
        {
            GameSkinInfo skinInfo = new GameSkinInfo
            {
                SkinID = skinID,
                SkillSkeletonInfo = new List<GameSkeletonInfo>()
            };

            // Generation captured at the start. TryCommit compares it with the current one to
            // reject a batch that outlived a release.
            int generation = GetGeneration(self);
            int pending = 0;
            // allScheduled blocks an early commit. Cache hits and empty keys report back
            // synchronously inside Schedule, so pending can fall to 0 several times before the
            // last load has even been scheduled.
            bool allScheduled = false;

            // Called after each load reports and once more after scheduling ends. The first call
            // that finds allScheduled true and pending at 0 performs the commit.
            void TryCommit()
            {
                if (!allScheduled || pending > 0)
                {
                    return;
                }
                if (generation != GetGeneration(self))
                {
                    // 載入途中 Release 過，這批結果屬於舊世代，丟棄
                    Debug.LogWarning($"[GameSkinCacheData] 載入途中快取已釋放，捨棄舊載入 self:{self} skin:{skinID}");
                    return;
                }
                // The fully assembled object is assigned to the side's field in one step. Until
                // then readers keep seeing the previous info, not a half-filled one.
                if (self)
                {
                    _skinInfo1P = skinInfo;
                }
                else
                {
                    _skinInfo2P = skinInfo;
                }

                callback?.Invoke();
            }

            // Wraps one load. The counter rises before the loader starts, and the assign step runs
            // before the decrement, so each field is set before TryCommit checks for completion.
            // assign receives null when the load fails or is discarded.
            void Schedule<T>(System.Action<System.Action<T>> loader, System.Action<T> assign)
            {
                pending++;
                loader(v =>
                {
                    assign?.Invoke(v);
                    pending--;
                    TryCommit();
                });
            }

            // Picks between two paths: assets driven by the card, skin and performance tables, or
            // the fixed default keys in the else branch further down.
            bool enableCharacter = Singleton<ResourceService>.Inst.CharacterEnableStatus(characterID);

            // 預設卡牌圖片
            string atkKey = "monster_img_atk_001";
            // These defaults remain in use when the character is disabled, when no card row is
            // found, or when a card column is empty.
            string defKey = "monster_img_def_001";
            string cardKey = "990201";

            if (enableCharacter)
            {
                // 讀取卡牌表
                CardClass card = null;
                // The card comes from GameData's user or enemy player data, not from the
                // characterID argument. A nonzero CharacterCardID is looked up directly; otherwise
                // the first card for the character is used.
                if (self)
                {
                    if (GameData.Inst.UserPlayerData.CharacterCardID != 0)
                    {
                        card = Singleton<CardTable>.Inst.FindDataByID(GameData.Inst.UserPlayerData.CharacterCardID);
                    }
                    else
                    {
                        card = Singleton<CardTable>.Inst.FindDataByCharacterID(GameData.Inst.UserPlayerData.CharacterID);
                    }
                }
                else
                {
                    if (GameData.Inst.EnemyPlayerData.CharacterCardID != 0)
                    {
                        card = Singleton<CardTable>.Inst.FindDataByID(GameData.Inst.EnemyPlayerData.CharacterCardID);
                    }
                    else
                    {
                        card = Singleton<CardTable>.Inst.FindDataByCharacterID(GameData.Inst.EnemyPlayerData.CharacterID);
                    }
                }
                
                if (card != null)
                {
                    // Each key is overridden on its own. A card with an empty ATK_CARD but a set
                    // DEF_CARD keeps the default attack key and still uses its own defense key.
                    if (!string.IsNullOrEmpty(card.ATK_CARD)) atkKey = card.ATK_CARD;
                    if (!string.IsNullOrEmpty(card.DEF_CARD)) defKey = card.DEF_CARD;
                    if (card.CARD_ID != 0) cardKey = card.CARD_ID.ToString();
                }
            }

            Debug.LogError($"Loading assets character: {characterID}, skin: {skinInfo.SkinID} atkKey: {atkKey}, defKey: {defKey}, cardKey: {cardKey}");
            // 只有自己載入 Spine Atk/Def/AreaDestory
            if (self)
            {
                // The Spine attack, defense and area assets are scheduled only for the own side;
                // for the opponent these fields stay unset. Example: an atkKey of "X" loads
                // "X_SpineAtk".
                Schedule<SkeletonDataAsset>(
                    h => LoadDataAsset($"{atkKey}_SpineAtk", self, h),
                    v => skinInfo.SpineAtk = v);
                Schedule<SkeletonDataAsset>(
                    h => LoadDataAsset($"{defKey}_SpineDef", self, h),
                    v => skinInfo.SpineDef = v);
                Schedule<SkeletonDataAsset>(
                    h => LoadDataAsset($"{cardKey}_SpineAreaDestory", self, h),
                    v => skinInfo.SpineAreaDestory = v);
            }
            // Light and mini sprites are loaded for both sides. The attack sprites use atkKey and
            // the defense sprites use defKey, so a card can mix its own and default keys.
            Schedule<Sprite>(
                h => LoadSprite($"{atkKey}_atk_light", self, h),
                v => skinInfo.atk_light = v);
            Schedule<Sprite>(
                h => LoadSprite($"{defKey}_def_light", self, h),
                v => skinInfo.def_light = v);
            Schedule<Sprite>(
                h => LoadSprite($"{atkKey}_atk_mini_symbol_light", self, h),
                v => skinInfo.atk_mini_symbol_light = v);
            Schedule<Sprite>(
                h => LoadSprite($"{defKey}_def_mini_symbol_light", self, h),
                v => skinInfo.def_mini_symbol_light = v);
            Schedule<Sprite>(
                h => LoadSprite($"{atkKey}_atk_mini_symbol", self, h),
                v => skinInfo.atk_mini_symbol = v);
            Schedule<Sprite>(
                h => LoadSprite($"{defKey}_def_mini_symbol", self, h),
                v => skinInfo.def_mini_symbol = v);
            Schedule<Sprite>(
                h => LoadSprite($"{atkKey}_atk_mini", self, h),
                v => skinInfo.atk_mini = v);
            Schedule<Sprite>(
                h => LoadSprite($"{defKey}_def_mini", self, h),
                v => skinInfo.def_mini = v);

            if (enableCharacter)
            {
                // 怪物對手：角色模型改用 MonsterSkinConfig 轉換後的 skin，並套用向下偏移
                if (GameData.Inst.EnemyPlayerData.Account == "Monster" && !self)
                {
                    // Applies only when the enemy account is "Monster" and this call is for the
                    // opponent. The converted key chooses the character asset and is also the key
                    // looked up in MonsterBattleDropY, so offsets are listed by converted ID, not
                    // by skinID.
                    int key = Singleton<MonsterSkinConfig>.Inst.ChangedMonsterSkinID(skinID);
                    Schedule<SkeletonDataAsset>(
                        h => LoadDataAsset($"{key}_character", self, h),
                        v =>
                        {
                            // The offset is applied before the asset is stored, so
                            // Character_DataAsset is already shifted when the info commits. A null
                            // result from a failed load passes through, since
                            // ApplyMonsterBattleDrop returns on null.
                            ApplyMonsterBattleDrop(key, v);
                            skinInfo.Character_DataAsset = v;
                        });
                }
                else
                {
                    Schedule<SkeletonDataAsset>(
                        h => LoadDataAsset($"{skinID}_character", self, h),
                        v => skinInfo.Character_DataAsset = v);
                }

                // The entry sound uses the unconverted skinID even when the monster branch above
                // picked a converted character key.
                Schedule<AudioClip>(
                    h => LoadAudioClip($"{skinID}_StartIn", self, h),
                    v => skinInfo.SOUND_STARTIN_Clip = v);

                // The skin row is found by the string forms of the character and skin IDs. Without
                // a row, the skin-level hit effects, hit sounds and win/lose sounds are not
                // scheduled.
                SkinClass skinClass = Singleton<SkinTable>.Inst.FindDataByCharacterID($"{characterID}", $"{skinInfo.SkinID}");

                if (skinClass != null)
                {
                    // 透過技能決定使用的貼圖
                    var skillID = skills[0];
                    SkillPerformanceClass performanceClass = Singleton<SkillPerformanceTable>.Inst.FindDataBySkinAndSkillID(skinInfo.SkinID, skillID);
                    if (performanceClass != null)
                    {
                        // These same columns are loaded again per skill in the loop below.
                        // Repeated keys are answered from the cache, or resolved by the duplicate
                        // handling in LoadAddressable if the first load is still running.
                        if (!string.IsNullOrWhiteSpace(performanceClass.HIT_FX))
                        {
                            Schedule<SkeletonDataAsset>(
                                h => LoadDataAsset(performanceClass.HIT_FX, self, h),
                                v => skinInfo.HIT_FX_DataAsset = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_HIT_NORMAL))
                        {
                            Schedule<AudioClip>(
                                h => LoadAudioClip(performanceClass.SOUND_HIT_NORMAL, self, h),
                                v => skinInfo.SOUND_HIT_NORMAL_Clip = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_HIT_STRIKE))
                        {
                            Schedule<AudioClip>(
                                h => LoadAudioClip(performanceClass.SOUND_HIT_STRIKE, self, h),
                                v => skinInfo.SOUND_HIT_STRIKE_Clip = v);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(skinClass.SOUND_WIN))
                    {
                        Schedule<AudioClip>(
                            h => LoadAudioClip(skinClass.SOUND_WIN, self, h),
                            v => skinInfo.SOUND_WIN_Clip = v);
                    }

                    if (!string.IsNullOrWhiteSpace(skinClass.SOUND_LOSE))
                    {
                        Schedule<AudioClip>(
                            h => LoadAudioClip(skinClass.SOUND_LOSE, self, h),
                            v => skinInfo.SOUND_LOSE_Clip = v);
                    }
                }

                // A GameSkeletonInfo is added only for a skill with a performance row. Skills
                // without one are left out, so positions in SkillSkeletonInfo need not match
                // positions in skills.
                foreach (int skillID in skills)
                {
                    GameSkeletonInfo skeletonInfo = new GameSkeletonInfo
                    {
                        ID = skillID
                    };
                    var performanceClass = Singleton<SkillPerformanceTable>.Inst.FindDataBySkinAndSkillID(skinInfo.SkinID, skillID);
                    if (performanceClass != null)
                    {
                        if (!string.IsNullOrWhiteSpace(performanceClass.SKILL_ICON))
                        {
                            // The icon key is copied into a local for the lambdas. An icon of "x"
                            // loads "x_UI", "x_Player", "x_User", "x_Frame" and "x_Sorting".
                            var icon = performanceClass.SKILL_ICON;
                            Schedule<Sprite>(
                                h => LoadSprite($"{icon}_UI", self, h),
                                v => skeletonInfo.Icon_UI = v);
                            Schedule<Sprite>(
                                h => LoadSprite($"{icon}_Player", self, h),
                                v => skeletonInfo.Icon_Player = v);
                            Schedule<Sprite>(
                                h => LoadSprite($"{icon}_User", self, h),
                                v => skeletonInfo.Icon_User = v);
                            Schedule<Sprite>(
                                h => LoadSprite($"{icon}_Frame", self, h),
                                v => skeletonInfo.Icon_Frame = v);
                            Schedule<Sprite>(
                                h => LoadSprite($"{icon}_Sorting", self, h),
                                v => skeletonInfo.Icon_Sorting = v);
                        }

                        // SHOOT_ACT and SHOOT_FX are copied as plain strings at once. SHOOT_FX is
                        // also used below as the key for the shoot effect asset.
                        skeletonInfo.SHOOT_ACT = performanceClass.SHOOT_ACT;
                        skeletonInfo.SHOOT_FX = performanceClass.SHOOT_FX;

                        if (!string.IsNullOrWhiteSpace(performanceClass.CASTTIME_FX))
                        {
                            Schedule<SkeletonDataAsset>(
                                h => LoadDataAsset(performanceClass.CASTTIME_FX, self, h),
                                v => skeletonInfo.CASTTIME_FX_DataAsset = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.CHANNELING_FX))
                        {
                            Schedule<SkeletonDataAsset>(
                                h => LoadDataAsset(performanceClass.CHANNELING_FX, self, h),
                                v => skeletonInfo.CHANNELING_FX_DataAsset = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SHOOT_FX))
                        {
                            Schedule<SkeletonDataAsset>(
                                h => LoadDataAsset(performanceClass.SHOOT_FX, self, h),
                                v => skeletonInfo.SHOOT_FX_DataAsset = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.HIT_FX))
                        {
                            Schedule<SkeletonDataAsset>(
                                h => LoadDataAsset(performanceClass.HIT_FX, self, h),
                                v => skeletonInfo.HIT_FX_DataAsset = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.HIT_SHIELD_FX))
                        {
                            Schedule<SkeletonDataAsset>(
                                h => LoadDataAsset(performanceClass.HIT_SHIELD_FX, self, h),
                                v => skeletonInfo.HIT_SHIELD_FX_DataAsset = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_HIT_SHIELD))
                        {
                            Schedule<AudioClip>(
                                h => LoadAudioClip(performanceClass.SOUND_HIT_SHIELD, self, h),
                                v => skeletonInfo.SOUND_HIT_SHIELD_Clip = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_BREAK_SHIELD))
                        {
                            Schedule<AudioClip>(
                                h => LoadAudioClip(performanceClass.SOUND_BREAK_SHIELD, self, h),
                                v => skeletonInfo.SOUND_BREAK_SHIELD_Clip = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_CASTTIME_ACT))
                        {
                            Schedule<AudioClip>(
                                h => LoadAudioClip(performanceClass.SOUND_CASTTIME_ACT, self, h),
                                v => skeletonInfo.SOUND_CASTTIME_ACT_Clip = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_CASTTIME_ACT))
                        {
                            // The loop clip's key is the cast-time key with "_loop" appended, for
                            // example "x" becomes "x_loop". It is tried only when the base key is
                            // set.
                            Schedule<AudioClip>(
                                h => LoadAudioClip($"{performanceClass.SOUND_CASTTIME_ACT}_loop", self, h),
                                v => skeletonInfo.SOUND_CASTTIME_ACT_LOOP_Clip = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_SHOOT))
                        {
                            Schedule<AudioClip>(
                                h => LoadAudioClip(performanceClass.SOUND_SHOOT, self, h),
                                v => skeletonInfo.SOUND_SHOOT_Clip = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_SHIELD))
                        {
                            var shieldKey = performanceClass.SOUND_SHIELD;
                            // Three null slots are created first so the callbacks can fill them by
                            // index in any completion order: 0 start, 1 loop, 2 finish. A slot
                            // whose load fails stays null.
                            skeletonInfo.SOUND_SHIELD_Clips = new List<AudioClip> { null, null, null };
                            Schedule<AudioClip>(
                                h => LoadAudioClip($"{shieldKey}_start", self, h),
                                v => skeletonInfo.SOUND_SHIELD_Clips[0] = v);
                            Schedule<AudioClip>(
                                h => LoadAudioClip($"{shieldKey}_loop", self, h),
                                v => skeletonInfo.SOUND_SHIELD_Clips[1] = v);
                            Schedule<AudioClip>(
                                h => LoadAudioClip($"{shieldKey}_finish", self, h),
                                v => skeletonInfo.SOUND_SHIELD_Clips[2] = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_HIT_NORMAL))
                        {
                            Schedule<AudioClip>(
                                h => LoadAudioClip(performanceClass.SOUND_HIT_NORMAL, self, h),
                                v => skeletonInfo.SOUND_HIT_NORMAL_Clip = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_HIT_STRIKE))
                        {
                            Schedule<AudioClip>(
                                h => LoadAudioClip(performanceClass.SOUND_HIT_STRIKE, self, h),
                                v => skeletonInfo.SOUND_HIT_STRIKE_Clip = v);
                        }

                        if (!string.IsNullOrWhiteSpace(performanceClass.SOUND_VOICE))
                        {
                            var voiceKey = performanceClass.SOUND_VOICE;
                            // Only clips that load are added, so a missing language shows up as an
                            // absent key rather than a null value. Keys include the leading
                            // underscore, for example "_CN".
                            skeletonInfo.SOUND_VOICE_Clips = new Dictionary<string, AudioClip>();
                            Schedule<AudioClip>(
                                h => LoadAudioClip($"{voiceKey}_CN", self, h),
                                v => { if (v != null) skeletonInfo.SOUND_VOICE_Clips["_CN"] = v; });
                            Schedule<AudioClip>(
                                h => LoadAudioClip($"{voiceKey}_JP", self, h),
                                v => { if (v != null) skeletonInfo.SOUND_VOICE_Clips["_JP"] = v; });
                            Schedule<AudioClip>(
                                h => LoadAudioClip($"{voiceKey}_EN", self, h),
                                v => { if (v != null) skeletonInfo.SOUND_VOICE_Clips["_EN"] = v; });
                        }

                        // The info is added right away and filled in later as its loads report
                        // back, well before the commit.
                        skinInfo.SkillSkeletonInfo.Add(skeletonInfo);
                    }
                }
            }
            else
            {
                // Default path: fixed keys are used instead of table lookups, and the character
                // asset does not depend on skinID.
                Schedule<SkeletonDataAsset>(
                    h => LoadDataAsset("default_hit", self, h),
                    v => skinInfo.HIT_FX_DataAsset = v);

                Schedule<AudioClip>(
                    h => LoadAudioClip("sound_hit", self, h),
                    v => skinInfo.SOUND_HIT_NORMAL_Clip = v);

                // 破擊音效與普通受擊共用 sound_hit
                Schedule<AudioClip>(
                    h => LoadAudioClip("sound_hit", self, h),
                    v => skinInfo.SOUND_HIT_STRIKE_Clip = v);

                Schedule<SkeletonDataAsset>(
                    h => LoadDataAsset("190201_character", self, h),
                    v => skinInfo.Character_DataAsset = v);

                Schedule<AudioClip>(
                    h => LoadAudioClip("000_sound_win_01", self, h),
                    v => skinInfo.SOUND_WIN_Clip = v);

                Schedule<AudioClip>(
                    h => LoadAudioClip("000_sound_lose_01", self, h),
                    v => skinInfo.SOUND_LOSE_Clip = v);

                Schedule<AudioClip>(
                    h => LoadAudioClip("190201_StartIn", self, h),
                    v => skinInfo.SOUND_STARTIN_Clip = v);

                foreach (int skillID in skills)
                {
                    GameSkeletonInfo skeletonInfo = new GameSkeletonInfo
                    {
                        ID = skillID
                    };

                    // In this path the skill row is needed only for SKILL_TYPE, which decides the
                    // defense-type and shield defaults below.
                    SkillClass skillClass = Singleton<SkillTable>.Inst.FindDataByID(skillID);

                    // 沒有技能盤位卡牌
                    string icon = "default_icon";
                    // The defaults describe an attack-type skill. Shield types change the act,
                    // shoot effect, type and shield keys; the remaining defense types change only
                    // the type.
                    string type = "atk";
                    string act = "act01";
                    string shootfx_data = "shoot_atk";
                    string fx = "";
                    // Empty keys are still scheduled. LoadAddressable answers an empty key
                    // synchronously with null, so non-shield skills count down at once and leave
                    // the shield fields null.
                    string shieldfx = "";
                    string soundHitShield = "";
                    string soundBreakShield = "";
                    // Skill types not named in the switch keep the attack defaults.
                    switch (skillClass.SKILL_TYPE)
                    {
                        case (int)SkillTypeEnum.ShieldBash:
                            act = "act_loop01";
                            shootfx_data = "shoot_def";
                            type = "def";
                            shieldfx = "default_shield";
                            soundHitShield = "000_sound_hit_shield_00";
                            soundBreakShield = "000_sound_break_shield_00";
                            break;
                        case (int)SkillTypeEnum.MagicShield:
                            act = "act_loop01";
                            shootfx_data = "shoot_def";
                            type = "def";
                            shieldfx = "default_barrier";
                            soundHitShield = "000_sound_hit_barrier_00";
                            soundBreakShield = "000_sound_break_barrier_00";
                            break;
                        // 沒有卡牌的臨時處理
                        case (int)SkillTypeEnum.Defend:
                            type = "def";
                            break;
                        case (int)SkillTypeEnum.Heal:
                            type = "def";
                            break;
                        case (int)SkillTypeEnum.FormBased:
                            type = "def";
                            break;
                    }

                    // Example: a MagicShield skill has type "def", so the first icon key is
                    // "default_icon_def_UI".
                    Schedule<Sprite>(
                        h => LoadSprite($"{icon}_{type}_UI", self, h),
                        v => skeletonInfo.Icon_UI = v);

                    Schedule<Sprite>(
                        h => LoadSprite($"{icon}_{type}_Player", self, h),
                        v => skeletonInfo.Icon_Player = v);

                    Schedule<Sprite>(
                        h => LoadSprite($"{icon}_{type}_User", self, h),
                        v => skeletonInfo.Icon_User = v);

                    Schedule<Sprite>(
                        h => LoadSprite($"{icon}_{type}_Frame", self, h),
                        v => skeletonInfo.Icon_Frame = v);

                    Schedule<Sprite>(
                        h => LoadSprite($"{icon}_{type}_Sorting", self, h),
                        v => skeletonInfo.Icon_Sorting = v);

                    skeletonInfo.SHOOT_ACT = act;
                    // SHOOT_FX is set to the empty fx value, while the shoot effect asset is
                    // loaded from shootfx_data.
                    skeletonInfo.SHOOT_FX = fx;
                    Schedule<SkeletonDataAsset>(
                        h => LoadDataAsset("defualt_casttime_fx", self, h),
                        v => skeletonInfo.CASTTIME_FX_DataAsset = v);

                    // Cast-time and channeling effects share one key. The second request is served
                    // from the cache, or resolved by LoadAddressable's duplicate handling if the
                    // first is still loading.
                    Schedule<SkeletonDataAsset>(
                        h => LoadDataAsset("defualt_casttime_fx", self, h),
                        v => skeletonInfo.CHANNELING_FX_DataAsset = v);

                    Schedule<SkeletonDataAsset>(
                        h => LoadDataAsset(shootfx_data, self, h),
                        v => skeletonInfo.SHOOT_FX_DataAsset = v);

                    Schedule<SkeletonDataAsset>(
                        h => LoadDataAsset("default_hit", self, h),
                        v => skeletonInfo.HIT_FX_DataAsset = v);

                    Schedule<SkeletonDataAsset>(
                        h => LoadDataAsset(shieldfx, self, h),
                        v => skeletonInfo.HIT_SHIELD_FX_DataAsset = v);

                    Schedule<AudioClip>(
                        h => LoadAudioClip(soundHitShield, self, h),
                        v => skeletonInfo.SOUND_HIT_SHIELD_Clip = v);

                    Schedule<AudioClip>(
                        h => LoadAudioClip(soundBreakShield, self, h),
                        v => skeletonInfo.SOUND_BREAK_SHIELD_Clip = v);

                    Schedule<AudioClip>(
                        h => LoadAudioClip("sound_casttime_act", self, h),
                        v => skeletonInfo.SOUND_CASTTIME_ACT_Clip = v);

                    Schedule<AudioClip>(
                        h => LoadAudioClip("sound_casttime_act_loop", self, h),
                        v => skeletonInfo.SOUND_CASTTIME_ACT_LOOP_Clip = v);

                    Schedule<AudioClip>(
                        h => LoadAudioClip("sound_shoot", self, h),
                        v => skeletonInfo.SOUND_SHOOT_Clip = v);

                    // Same three-slot scheme as the table path (0 start, 1 loop, 2 finish), filled
                    // here from fixed keys.
                    skeletonInfo.SOUND_SHIELD_Clips = new List<AudioClip> { null, null, null };
                    Schedule<AudioClip>(
                        h => LoadAudioClip("sound_shoot_start", self, h),
                        v => skeletonInfo.SOUND_SHIELD_Clips[0] = v);
                    Schedule<AudioClip>(
                        h => LoadAudioClip("sound_shoot_loop", self, h),
                        v => skeletonInfo.SOUND_SHIELD_Clips[1] = v);
                    Schedule<AudioClip>(
                        h => LoadAudioClip("sound_shoot_finish", self, h),
                        v => skeletonInfo.SOUND_SHIELD_Clips[2] = v);

                    Schedule<AudioClip>(
                        h => LoadAudioClip("sound_hit", self, h),
                        v => skeletonInfo.SOUND_HIT_NORMAL_Clip = v);

                    Schedule<AudioClip>(
                        h => LoadAudioClip("sound_hit", self, h),
                        v => skeletonInfo.SOUND_HIT_STRIKE_Clip = v);

                    skinInfo.SkillSkeletonInfo.Add(skeletonInfo);
                }
            }

            // Ends scheduling. If every load has already reported back through cache hits or empty
            // keys, this TryCommit call is the one that commits.
            allScheduled = true;
            TryCommit();
        }

        /// <summary>
        /// The default false releases the opponent side. The generation is raised before handles
        /// are released, so in-flight loads see the mismatch when they complete. GameSkinInfo
        /// objects handed out earlier still point at the released assets.
        /// </summary>
        public void ReleaseAll(bool self = false)
        {
            if (self)
            {
                _generation1P++;
                // Each dictionary is released and cleared, so later loads for the same keys start
                // fresh.
                ReleaseHandles(_loadedSkeletonAssets1P);
                ReleaseHandles(_loadedSpriteAssets1P);
                ReleaseHandles(_loadedAudioAssets1P);
                _skinInfo1P = null;
                return;
            }

            _generation2P++;
            ReleaseHandles(_loadedSkeletonAssets2P);
            ReleaseHandles(_loadedSpriteAssets2P);
            ReleaseHandles(_loadedAudioAssets2P);
            _skinInfo2P = null;
        }

        /// <summary>
        /// Loads into the side's skeleton cache. Like the two wrappers below, it is public, so
        /// other callers' loads are held in the same caches and freed by ReleaseAll.
        /// </summary>
        public void LoadDataAsset(string key, bool self, Action<SkeletonDataAsset> onLoaded)
        {
            LoadAddressable(key, self, _loadedSkeletonAssets1P, _loadedSkeletonAssets2P, onLoaded);
        }

        public void LoadAudioClip(string key, bool self, Action<AudioClip> onLoaded)
        {
            LoadAddressable(key, self, _loadedAudioAssets1P, _loadedAudioAssets2P, onLoaded);
        }

        public void LoadSprite(string key, bool self, Action<Sprite> onLoaded)
        {
            LoadAddressable(key, self, _loadedSpriteAssets1P, _loadedSpriteAssets2P, onLoaded);
        }

        // ==============================
        // AsyncOperationHandle

        private void LoadAddressable<T>(string key, bool self, Dictionary<string, AsyncOperationHandle<T>> cache1P, Dictionary<string, AsyncOperationHandle<T>> cache2P, Action<T> onLoaded)
        {
            // A null or blank key skips the cache and reports null synchronously. Callers use this
            // to treat an unset column as an empty result that still counts down.
            if (string.IsNullOrWhiteSpace(key))
            {
                onLoaded?.Invoke(default);
                return;
            }

            var cache = self ? cache1P : cache2P;
            // Generation at request time, checked again when the asset load completes.
            int generation = GetGeneration(self);

            // Only successful loads stay in the cache, because failed ones are removed when they
            // complete. A valid cached handle therefore returns its Result synchronously.
            if (cache.TryGetValue(key, out var handle))
            {
                if (handle.IsValid())
                {
                    onLoaded?.Invoke(handle.Result);
                    return;
                }
                // A cached handle that is no longer valid is dropped, and a new load starts below.
                cache.Remove(key);
            }

            // Resolving locations first lets a missing key log and report null instead of starting
            // an asset load that cannot succeed.
            var check = Addressables.LoadResourceLocationsAsync(key);

            check.Completed += (opHandle) =>
            {
                if (opHandle.Status == AsyncOperationStatus.Succeeded && opHandle.Result.Count > 0)
                {
                    // The handle is cached only when it completes. Until then, a second request
                    // for the same key starts its own load.
                    AsyncOperationHandle<T> loadHandle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key);

                    // ✅ 註冊到監控系統
                    AddressablesMonitorHelper.Register(loadHandle);

                    // The location handle is released once its result has been checked; it plays
                    // no further part in loading the asset.
                    Addressables.Release(opHandle);

                    loadHandle.Completed += (load) =>
                    {
                        // After a ReleaseAll this handle is released instead of cached and reports
                        // null, so Schedule still counts down. The matching generation check in
                        // TryCommit then rejects the batch.
                        if (generation != GetGeneration(self))
                        {
                            // 載入期間已 Release，捨棄此結果
                            AddressablesMonitorHelper.Unregister(loadHandle);
                            Addressables.Release(load);
                            onLoaded?.Invoke(default);
                            return;
                        }

                        // 併發去重：同 key 的 LoadAssetAsync 可能有多個 AsyncOperationHandle，
                        // 最後完成者不可直接覆蓋快取，否則較早的 handle 會永久漏釋放
                        if (load.Status == AsyncOperationStatus.Succeeded &&
                            cache.TryGetValue(key, out var existing) &&
                            existing.IsValid())
                        {
                            AddressablesMonitorHelper.Unregister(loadHandle);
                            Addressables.Release(load);
                            onLoaded?.Invoke(existing.Result);
                            return;
                        }

                        // The handle is stored before the status is checked. On failure, the
                        // branch below removes it again so no failed handle stays cached.
                        cache[key] = loadHandle;
                        if (load.Status == AsyncOperationStatus.Succeeded)
                        {
                            onLoaded?.Invoke(load.Result);
                        }
                        else
                        {
                            // 失敗路徑也要移除 stale 快取
                            Debug.LogError($"[Addressables] 載入失敗: {key}\n{load.OperationException}");
                            cache.Remove(key);
                            Addressables.Release(load);
                            onLoaded?.Invoke(default);
                        }
                    };
                }
                else
                {
                    // ✅ 查詢 Key 就失敗的情況
                    Debug.LogError($"[Addressables] Key 不存在或查詢失敗: {key}");
                    // Runs for a failed lookup or one with no locations. Remove is harmless when
                    // the key was never cached.
                    cache.Remove(key);
                    Addressables.Release(opHandle);
                    onLoaded?.Invoke(default);
                }
            };
        }

        // 取得 1P / 2P 當前快取世代
        private int GetGeneration(bool self)
        {
            return self ? _generation1P : _generation2P;
        }

        /// <summary>
        /// Each handle is unregistered from the monitor, and released only if still valid. The
        /// dictionary is cleared after the loop, since changing it while enumerating Values would
        /// throw.
        /// </summary>
        private void ReleaseHandles<T>(Dictionary<string, AsyncOperationHandle<T>> cache)
        {
            foreach (var handle in cache.Values)
            {
                AddressablesMonitorHelper.Unregister(handle);
                if (handle.IsValid())
                {
                    Addressables.Release(handle);
                }
            }
            cache.Clear();
        }

    }
}
