/*
 * Replaces opponent bots' nicknames with names built from localized word lists (an optional A
 * word, a required B word and an optional C word), so each bot keeps one name within a match and
 * the same name in replays. A match anchor key, set by the Begin methods or bound to a round at
 * table init, is hashed with the bot's account to seed the generator. The generator stores the
 * chosen words as an "A.B.C" index string, and RenderOr turns that string back into text. Combos
 * are cached per account for the current match, per round and player for replays, and in a short
 * recent list used to avoid repeats. The match, recent and round caches live in PlayerPrefs under
 * keys suffixed with the local account, and EnsureLoaded reloads them whenever that account
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 对局系统组合机器人昵称。
    /// A随机、B必出、C随机：A+B 40% / A+B+C 30% / B+C 20% / B 10%。
    /// 对局口径：单机即时匹配 = 准备倒数开始 → 进度条结束；好友房 = 房门打开 → 进度条结束；离开即失效。
    /// 同一时机器人昵称一致；换桌后本局内机器人互重（优先避开其他桌正用的和最近20局出现过的）。
    /// </summary>
    public static class BotNickNameTool
    {
        /// <summary>
        /// Localization key prefixes. Word appends a two-digit index, so the first A word is looked
        /// up as "BOTNAME_A_01".
        /// </summary>
        private const string KeyPrefixA = "BOTNAME_A_";
        private const string KeyPrefixB = "BOTNAME_B_";
        private const string KeyPrefixC = "BOTNAME_C_";
        /// <summary>
        /// LoadWords stops at the first missing key or after this many entries, so each word list
        /// must be numbered contiguously from 1.
        /// </summary>
        private const int MaxWordCount = 999;

        /// <summary>
        /// Cumulative thresholds over a roll of 0..99: below 40 gives A+B, 40-69 gives A+B+C, 70-89
        /// gives B+C and 90-99 gives B alone. A or C is dropped whenever its list is empty.
        /// </summary>
        private const int RateAB = 40;// A / A+C / C / B 四档，累计阈值
        private const int RateABC = 70;
        private const int RateBC = 90;

        /// <summary>
        /// After this many rolls, Generate returns the first valid but already-used combo it saw,
        /// or null.
        /// </summary>
        private const int MaxRollCount = 60;// 抽词失败重抽上限
        private const int RecentMax = 20; // 跨局去重的历史条数
        private const int RoundGroupMax = 150; //  round 组合缓存的分组数上限，超出后清掉最早的
        private const int BotAccountMax = 500;//机器人账号去重缓存上限
        /// <summary>
        /// RegisterRecordMatch clears the whole map once its entry count passes this limit; it does
        /// not trim the map. The count is of round IDs, not tables.
        /// </summary>
        private const int RecordMatchMax = 500;//复盘局次缓存上限

        private const string PrefsBotAccounts = "BotNick_Accounts";// 记过昵称的对手账号
        private const string PrefsRecent = "BotNick_Recent_";// 最近出现过的昵称组合（按人）
        private const string PrefsRounds = "BotNick_Rounds_";// 记忆每个AI的组合（按轮，用于复盘）
        /// <summary>
        /// SaveMatch stores a header line "key\t1" (ended) or "key\t0", then one "account\tcombo"
        /// line per bot.
        /// </summary>
        private const string PrefsMatch = "BotNick_Match_";// 当前对局锚；末尾标记=对局已结束

        private const string MatchKeySingle = "M"; //  单机对局，key 格式 "M" + 匹配阶段时间戳
        private const string MatchKeyRound = "R"; // 按桌定锚：R + roundID
        /// <summary>
        /// Group anchors are "G" plus a ready timestamp, or "G" plus "R" plus a round ID when
        /// BindMatchToRound starts them.
        /// </summary>
        private const string MatchKeyGroup = "G";// 团队赛
        private const string MatchKeyTable = "T";// 按桌号定锚：T + tableID

        private static bool _matchEnded;//  对局是否已结束：结束后锚 key 变了就重新开局

        private static string _matchKey = string.Empty;// 当前锚 key
        /// <summary>
        /// Account to combo map for the current anchor. Generate also checks its values so that two
        /// bots in one match do not share a combo.
        /// </summary>
        private static readonly Dictionary<string, string> _matchCombos = new Dictionary<string, string>();

        /// <summary>
        /// The set gives fast membership checks. _botAccountOrder keeps insertion order so the
        /// oldest account is evicted first and the saved string keeps that order. Both are stored
        /// under one key that is not per local account.
        /// </summary>
        private static HashSet<string> _botAccounts;
        private static List<string> _botAccountOrder;
        /// <summary>
        /// Account whose PlayerPrefs state is in memory. EnsureLoaded compares the current self
        /// account against it.
        /// </summary>
        private static string _loadedSelf;
        /// <summary>
        /// Recently shown combos, oldest first.
        /// </summary>
        private static List<string> _recent;
        private static Dictionary<string, string> _rounds;// round 组合缓存（按 round ID + PlayerID）
        private static Dictionary<string, string> _roundGroups;// round key → 分组
        private static List<string> _groupOrder;// 分组的进入顺序
        private static readonly Dictionary<string, string> _replayCombos = new Dictionary<string, string>();// 复盘上下文的组合
        /// <summary>
        /// In-memory map from round ID to its table's RecordMatch. Every round of one registered
        /// table points at the same instance.
        /// </summary>
        private static readonly Dictionary<long, RecordMatch> _recordMatches = new Dictionary<long, RecordMatch>();

        private class RecordMatch
        {
            public string Key;
            public long[] RoundIDs;
        }

        // —— 锚点：单机即时匹配开始（准备倒数=匹配阶段时间戳）/ 好友房·单人房门打开 ——
        public static void BeginSingleMatch(long readyTimeup)
        {
            // For example, readyTimeup 123 gives the anchor "M123".
            StartMatch(MatchKeySingle + readyTimeup);
        }

        public static void BeginGroupMatch(long readyTimeup)
        {
            StartMatch(MatchKeyGroup + readyTimeup);
        }

        public static void RestoreMatch()
        {
            // Only loads the saved state for the current account, which restores the stored
            // anchor, ended flag and combos through LoadMatch; it does not start a new match.
            EnsureLoaded();
        }

        private static void StartMatch(string matchKey)
        {
            // EnsureLoaded must run first; otherwise the lazy load inside SaveMatch would call
            // LoadMatch and overwrite the new anchor with the stored one.
            EnsureLoaded();
            _matchKey = matchKey;
            _matchEnded = false;
            // A new anchor drops the previous match's names, so bots get fresh seeds from the new
            // key.
            _matchCombos.Clear();
            SaveMatch();
        }

        // 匹配模式
        public static bool IsPvpMatch(int matchType)
        {
            // ApplyTableInit only renames bots for these match types.
            switch (matchType)
            {
                case (int)MatchType.eMatchType_Horizontal:
                case (int)MatchType.eMatchType_Group:
                case (int)MatchType.eMatchType_MultiGroup:
                case (int)MatchType.eMatchType_MultiHorizontal:
                case (int)MatchType.eMatchType_Private:
                case (int)MatchType.eMatchType_RightNowNew:
                    return true;
                default:
                    return false;
            }
        }

        // 对局消息昵称
        public static string ResolveMatchName(string account, string nickName, long dispatchID)
        {
            // The local player and blank accounts keep the nickname they came with.
            if (string.IsNullOrEmpty(account) || IsSelf(account))
                return nickName;
            EnsureLoaded();
            // A positive dispatch ID marks a bot. Remembering it lets later messages without a
            // dispatch ID still be renamed.
            if (dispatchID > 0)
                RememberBot(account);

            if (!_matchCombos.TryGetValue(account, out string combo))
            {
                // Without a dispatch ID, only accounts remembered earlier as bots are renamed.
                if (dispatchID <= 0 && !IsKnownBot(account))
                    return nickName;

                // The seed depends only on the anchor and the account. Because avoidRecent is on,
                // the first roll that is free in the recent list and this match's combos is taken.
                combo = Generate(Seed(_matchKey, account), avoidRecent: true);
                if (combo == null)
                {
                    return nickName; // 配表没词：保留原昵称
                }

                _matchCombos[account] = combo;
                SaveMatch();
                // Only a newly generated combo enters the recent list; reused combos do not.
                PushRecent(combo);
            }

            // If a word of the combo has since been removed from localization, the original
            // nickname is shown.
            return RenderOr(combo, nickName);
        }

        // 入口：局中桌子初始化（GameData.InitTableData），roundID=当前 round
        public static void ApplyTableInit(long roundID, List<Player> players, int matchType) // 调用时机：局中桌子初始化（GameData.InitTableData）
        {
            if (players == null)
                return;

            // In replay mode, names come from the stored round combos or the table seed, and live
            // match state is left untouched.
            if (CacheData.Inst.EnterRecord)
            {
                // 录像模式：按复盘上下文代入名字
                ApplyReplayTableInit(roundID, players);
                return;
            }

            if (!IsPvpMatch(matchType))
                return;

            EnsureLoaded();
            // The anchor is bound before the loop so that every bot on this table is seeded with
            // the same key.
            BindMatchToRound(roundID, matchType);

            foreach (var player in players)
            {
                if (player == null || string.IsNullOrEmpty(player.Account) || IsSelf(player.Account))
                    continue;

                string combo;

                // 非机器人
                if (player.DispatchID <= 0)
                {
                    // A player without a dispatch ID is treated as human. Any combo or bot mark
                    // left from an earlier match is dropped so this account is not renamed later.
                    ForgetBot(player.Account);
                    continue;
                }

                combo = ResolveLiveCombo(roundID, player); // 生成/取组合
                if (combo != null)
                {
                    player.NickName = RenderOr(combo, player.NickName); // 代入昵称
                }
            }
        }

        /// <summary>
        /// For the two group types, the current group anchor is kept across rounds. A fresh
        /// "G"+"R"+roundID anchor starts only when the match has ended or the anchor is not a group
        /// one.
        /// </summary>
        private static void BindMatchToRound(long roundID, int matchType)
        {
            string roundMatchKey = MatchKeyRound + roundID;

            if (matchType == (int)MatchType.eMatchType_Group || matchType == (int)MatchType.eMatchType_MultiGroup)
            {
                // 组队，按组定锚
                if (_matchEnded || !_matchKey.StartsWith(MatchKeyGroup, StringComparison.Ordinal))
                {
                    StartMatch(MatchKeyGroup + roundMatchKey);
                }
                return;
            }

            if (_matchKey == roundMatchKey)
                return;

            // An ongoing single match is rekeyed to its round without clearing combos, so names
            // from the matching phase carry to the table. For example, "M500" with round 42
            // becomes "R42" and keeps its names.
            if (!_matchEnded && _matchKey.StartsWith(MatchKeySingle, StringComparison.Ordinal))
            {
                // 按桌定锚
                _matchKey = roundMatchKey;
                SaveMatch();
                return;
            }

            // Any other change starts a new match and clears combos. For example, moving from
            // "R42" to round 43 starts "R43" with an empty map.
            StartMatch(roundMatchKey);
        }

        private static string ResolveLiveCombo(long roundID, Player player)
        {
            // The lookup order is: the stored combo for this round and player, so a table re-init
            // reproduces it; then this match's combo for the account; and only then a new roll.
            string combo = FindRoundCombo(roundID, player.PlayerID);
            if (combo == null)
                _matchCombos.TryGetValue(player.Account, out combo);

            bool storeCombo = false;
            if (combo == null)
            {
                combo = Generate(Seed(_matchKey, player.Account), avoidRecent: true);
                storeCombo = combo != null;
            }

            if (combo == null)
                return null;

            RememberBot(player.Account);
            // Keeps the account map in line with the round cache so ApplyByAccount and ApplyFinish
            // show the same name as the table.
            if (!_matchCombos.TryGetValue(player.Account, out var current) || current != combo)
            {
                _matchCombos[player.Account] = combo;
                SaveMatch();
            }

            // The anchor key is the round entry's group, so all rounds of one match are evicted
            // together.
            SaveRoundCombo(roundID, player.PlayerID, _matchKey, combo);
            if(storeCombo)
                PushRecent(combo); // 只有生成新组合时才 PushRecent
            return combo;
        }

        // ---- 其它入口：仅按账号代入，不生成、不记忆 ----
        public static void ApplyByAccount(List<Player> players)
        {
            if (players == null)
                return;

            // Only combos already assigned are used, either the replay map or the live map
            // depending on mode.
            var combos = CurrentCombos();
            if (combos.Count == 0)
                return;

            foreach (var player in players)
            {
                if (player != null && !string.IsNullOrEmpty(player.Account) &&
                    combos.TryGetValue(player.Account, out string combo))
                {
                    player.NickName = RenderOr(combo, player.NickName);
                }
            }
        }

        // ---- 总结算入口：本地战斗 & 对局的最终展示，把机器人也换成本局名字 ----
        public static void ApplyFinish(long tableID, List<Player> players)
        {
            if (players == null)
                return;

            var combos = CurrentCombos();
            // Fallback seed for bots missing from the current map, for example "T77" for table 77.
            string finishMatchKey = MatchKeyTable + tableID;
            string combo;
            foreach (var player in players)
            {
                if (player == null || string.IsNullOrEmpty(player.Account) || IsSelf(player.Account))
                    continue;

                // These fallback names are neither stored nor checked against the recent list. The
                // same table and account therefore always give the same name, however often this
                // runs.
                if (!combos.TryGetValue(player.Account, out combo))
                {
                    if (!IsKnownBot(player.Account))
                        continue;
                    // 总结算还没收到过开局消息（常见于晚加入对局）：用桌号作锚现算
                    combo = Generate(Seed(finishMatchKey, player.Account), avoidRecent: false);
                }

                player.NickName = RenderOr(combo, player.NickName);
            }
        }

        // ---- 对局结束：进度条结束，后续经过战斗/总结算的展示仍用本局名字 ----
        public static void EndMatch()
        {
            // Replay viewing does not end the live match.
            if (CacheData.Inst.EnterRecord)
                return;

            EnsureLoaded();
            // Only flags the match as ended; combos stay, so later screens still show them. The
            // next BeginSingleMatch or BeginGroupMatch call, or a BindMatchToRound call that no
            // longer matches the anchor, then starts a new match.
            _matchEnded = true;
            SaveMatch();
        }

        // 详情入口：登记桌号与其各局次，复盘同一桌共用同一套昵称
        public static void RegisterRecordMatch(long tableID, List<long> roundIDs)
        {
            if (tableID <= 0 || roundIDs == null || roundIDs.Count == 0)
                return;

            // Whole-map reset once over the limit; tables registered earlier must be registered
            // again to share names.
            if (_recordMatches.Count > RecordMatchMax)
                _recordMatches.Clear();

            // One shared instance per table, so a lookup through any of its rounds can also search
            // the sibling rounds.
            var match = new RecordMatch { Key = MatchKeyTable + tableID, RoundIDs = roundIDs.ToArray() };
            foreach (long roundID in roundIDs)
            {
                // Non-positive IDs are not indexed, but they stay in the RoundIDs array.
                if (roundID > 0)
                    _recordMatches[roundID] = match;
            }
        }

        public static string ResolveRecordName(long roundID, long playerID, string account, string nickName)
        {
            if (string.IsNullOrEmpty(account) || IsSelf(account))
                return nickName;

            // Passing false means accounts without a stored combo get a generated name only if
            // they are remembered bots.
            return RenderOr(ResolveRecordCombo(roundID, playerID, account, false, out _), nickName);
        }

        private static void ApplyReplayTableInit(long roundID, List<Player> players)
        {
            // Rebuilt on every replay table init, so ApplyByAccount in replay only sees this
            // table's bots.
            _replayCombos.Clear();
            foreach (var player in players)
            {
                if (player == null || string.IsNullOrEmpty(player.Account) || IsSelf(player.Account) ||
                    player.DispatchID <= 0)
                {
                    continue;
                }

                var combo = ResolveRecordCombo(roundID, player.PlayerID, player.Account, true, out string matchKey);
                if (combo == null)
                    continue;

                // The first replay of a round stores its combo, with the table or round key as its
                // group, so later replays of that round reuse it.
                if (FindRoundCombo(roundID, player.PlayerID) == null)
                    SaveRoundCombo(roundID, player.PlayerID, matchKey, combo);

                _replayCombos[player.Account] = combo;
                player.NickName = RenderOr(combo, player.NickName);
            }
        }

        private static string ResolveRecordCombo(long roundID, long playerID, string account, bool isBot,
            out string matchKey)
        {
            // The table registration, if any, decides both the seed key and which sibling rounds
            // are searched.
            RecordMatch match = roundID > 0 && _recordMatches.TryGetValue(roundID, out var found) ? found : null;
            // Registered rounds seed with "T"+tableID, so a bot gets the same name in every round
            // of the table. Unregistered rounds fall back to "R"+roundID.
            matchKey = match != null ? match.Key : MatchKeyRound + roundID;
            string combo = FindRoundCombo(roundID, playerID);
            if (combo != null)
                return combo;

            if (match != null)
            {
                // Matches by PlayerID, so a bot with the same PlayerID keeps the name it had in an
                // earlier or later round of the same table.
                foreach (long id in match.RoundIDs)
                {
                    combo = FindRoundCombo(id, playerID);
                    if (combo != null)
                        return combo;
                }
            }

            // Non-bots stop here once no stored combo is found.
            if (!isBot && !IsKnownBot(account))
                return null;
            // avoidRecent is off so the result depends only on the seed and the word lists, and
            // repeat replays give the same name.
            return Generate(Seed(matchKey, account), avoidRecent: false);
        }

        private static Dictionary<string, string> CurrentCombos()
        {
            // The replay map is returned as is; the live state is not loaded.
            if (CacheData.Inst.EnterRecord)
                return _replayCombos;

            EnsureLoaded();
            return _matchCombos;
        }

        // ---- 生成：每词独立概率找词，再拼接 ----
        // matchKey + account 组成种子 → 可复现；avoidRecent=true 时跨局去重，false 时必能选词
        private static string Generate(long seed, bool avoidRecent)
        {
            var wordsA = LoadWords(KeyPrefixA); // 前置词
            var wordsB = LoadWords(KeyPrefixB); // 主词
            var wordsC = LoadWords(KeyPrefixC); // 后置词
            if (wordsB.Count == 0)
                return null; // 配表没词

            if (avoidRecent)
                EnsureLoaded();

            // Seed holds the anchor hash in the high 32 bits and the account hash in the low ones.
            // The XOR folds them together, and the int cast keeps the low 32 bits, which equal the
            // account hash XOR the anchor hash.
            var rng = new System.Random((int)(seed ^ (seed >> 32)));
            string firstValidButRecent = null;

            for (int roll = 0; roll < MaxRollCount; roll++)
            {
                int pick = rng.Next(100);
                bool hasA = pick < RateABC && wordsA.Count > 0;
                bool hasC = pick >= RateAB && pick < RateBC && wordsC.Count > 0;

                // Indices are 1-based so that 0 can mark a missing part in the combo string.
                int indexA = hasA ? rng.Next(wordsA.Count) + 1 : 0;
                int indexB = rng.Next(wordsB.Count) + 1;
                int indexC = hasC ? rng.Next(wordsC.Count) + 1 : 0;

                // 拼接昵称
                string nickName = Concat(wordsA, indexA) + wordsB[indexB - 1] + Concat(wordsC, indexC);

                // Rejected names are rerolled and are never used, not even as the fallback.
                if (Utility.Singleton.Singleton<NameValidator>.Inst.ValidateName(nickName) != NameValidationResult.Valid)
                    continue;

                // For example, A word 3, B word 12 and no C word give "3.12.0".
                var combo = $"{indexA}.{indexB}.{indexC}";
                // A combo already used recently or given to another bot in this match is skipped.
                // The first such valid combo is kept as the result for when every later roll also
                // collides.
                if (avoidRecent && (_recent.Contains(combo) || _matchCombos.ContainsValue(combo)))
                {
                    if (firstValidButRecent == null)
                        firstValidButRecent = combo; // 仍合法，只是撞车：保留一个兜底，避免最终无处可回退
                    continue;
                }

                return combo;
            }

            return firstValidButRecent;
        }

        private static List<string> LoadWords(string prefix)
        {
            var words = new List<string>();
            // Reads A01, A02 and so on until the first empty entry.
            for (int i = 1; i <= MaxWordCount; i++)
            {
                string word = Word(prefix, i);
                if (string.IsNullOrEmpty(word))
                    break;
                words.Add(word);
            }

            return words;
        }

        private static string Concat(List<string> words, int index)
        {
            // Index 0 or an index beyond the list gives an empty part.
            return index > 0 && index <= words.Count ? words[index - 1] : string.Empty;
        }

        // ---- 展示：按 前置.主词.后置 拼接 ----
        private static string RenderOr(string combo, string nickName)
        {
            if (string.IsNullOrEmpty(combo))
                return nickName;

            // Anything other than three integer fields, such as a corrupt stored value, falls back
            // to the original nickname.
            var parts = combo.Split('.');
            if (parts.Length != 3 ||
                !int.TryParse(parts[0], out int indexA) ||
                !int.TryParse(parts[1], out int indexB) ||
                !int.TryParse(parts[2], out int indexC))
            {
                return nickName;
            }

            // 主词必须是合法的（必出的那一词）
            string word = indexB > 0 ? Word(KeyPrefixB, indexB) : string.Empty;
            if (string.IsNullOrEmpty(word))
                return nickName;

            // Words are looked up again by index, so a changed localization table changes the
            // shown name. Unlike Generate, this path does not run the name validator.
            string prefix = indexA > 0 ? Word(KeyPrefixA, indexA) : string.Empty;
            string suffix = indexC > 0 ? Word(KeyPrefixC, indexC) : string.Empty;
            if ((indexA > 0 && string.IsNullOrEmpty(prefix)) || (indexC > 0 && string.IsNullOrEmpty(suffix)))
                return nickName; // 前置/后置词被删掉了

            return prefix + word + suffix;
        }

        private static string Word(string prefix, int index)
        {
            // The "00" format pads to two digits, so 7 becomes "07" and 123 stays "123".
            string key = prefix + index.ToString("00");
            string word = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
            // Surrounding whitespace in table entries is trimmed here and in LoadWords alike.
            return string.IsNullOrEmpty(word) ? string.Empty : word.Trim();
        }

        // ---- 判定：自己的昵称不用管 ----
        private static bool IsSelf(string account)
        {
            string self = CacheData.Inst.SelfInfo?.Account;
            // With no self info or an empty account, no account counts as self.
            return !string.IsNullOrEmpty(self) && self == account;
        }

        private static long Seed(string matchKey, string account)
        {
            // Seeds depend only on string contents, so the same anchor and account rebuild the
            // same name after a restart.
            return (StableHash(matchKey ?? string.Empty) << 32) ^ StableHash(account ?? string.Empty);
        }

        private static long StableHash(string text)
        {
            unchecked
            {
                // Each character is XORed into the hash and then multiplied, wrapping modulo 2^32.
                // The result is returned as a non-negative long.
                uint hash = 2166136261;
                foreach (var ch in text)
                {
                    hash ^= ch;
                    hash *= 16777619;
                }

                return hash;
            }
        }

        // ---- 记住这个账号走过对局入口（存于 PlayerPrefs）----
        private static void LoadBotAccounts()
        {
            if (_botAccounts != null)
                return;
            // Loaded once per process from a comma-joined string, not per local account.
            _botAccountOrder = SplitList(PlayerPrefs.GetString(PrefsBotAccounts, string.Empty), ',');
            _botAccounts = new HashSet<string>(_botAccountOrder);
        }

        private static bool IsKnownBot(string account)
        {
            LoadBotAccounts();
            return _botAccounts.Contains(account);
        }

        private static void RememberBot(string account)
        {
            LoadBotAccounts();
            if (!_botAccounts.Add(account))
                return;
            _botAccountOrder.Add(account);
            // Capped at BotAccountMax. Adding the 501st account evicts the oldest one.
            if (_botAccountOrder.Count > BotAccountMax)
            {
                _botAccounts.Remove(_botAccountOrder[0]);
                _botAccountOrder.RemoveAt(0);
            }

            PlayerPrefs.SetString(PrefsBotAccounts, string.Join(",", _botAccountOrder));
            PlayerPrefs.Save();
        }

        private static void ForgetBot(string account)
        {
            // Removes the account's name from the current match before unmarking it as a bot.
            if (_matchCombos.Remove(account))
                SaveMatch();

            LoadBotAccounts();
            if (!_botAccounts.Remove(account))
                return;
            _botAccountOrder.Remove(account);
            PlayerPrefs.SetString(PrefsBotAccounts, string.Join(",", _botAccountOrder));
            PlayerPrefs.Save();
        }

        // ---- 跨局的本地状态：随账号切换重载 ----
        private static void EnsureLoaded()
        {
            // A missing self account uses the empty suffix. Switching accounts reloads the recent,
            // round and match caches from that account's keys, replacing the anchor in memory.
            string self = CacheData.Inst.SelfInfo?.Account ?? string.Empty;
            if (_recent != null && _loadedSelf == self)
                return;

            _loadedSelf = self;
            _recent = SplitList(PlayerPrefs.GetString(PrefsRecent + self, string.Empty), ',');
            LoadRounds(PlayerPrefs.GetString(PrefsRounds + self, string.Empty));
            LoadMatch(PlayerPrefs.GetString(PrefsMatch + self, string.Empty));
        }

        // round 缓存：分组|round key=combo
        private static void LoadRounds(string raw)
        {
            // Each entry has the form "group|round:player=combo", for example "GR42|42:7=3.12.0".
            // Entries without a group or with an empty round key are skipped.
            _rounds = new Dictionary<string, string>();
            _roundGroups = new Dictionary<string, string>();
            _groupOrder = new List<string>();
            foreach (var item in SplitList(raw, ','))
            {
                int roundStart = item.IndexOf('|');
                int split = item.LastIndexOf('=');
                if (roundStart > 0 && split > roundStart + 1)
                {
                    var group = item.Substring(0, roundStart);
                    var roundKey = item.Substring(roundStart + 1, split - roundStart - 1);
                    _rounds[roundKey] = item.Substring(split + 1);
                    _roundGroups[roundKey] = group;
                    // Group order follows first appearance, which matches the order in which
                    // SaveRoundCombo writes entries.
                    if (!_groupOrder.Contains(group))
                        _groupOrder.Add(group);
                }
            }
        }

        // 当前对局锚 = 锚 key 与结束标记（首行）+ 昵称映射（account → combo）
        private static void LoadMatch(string raw)
        {
            _matchKey = string.Empty;
            _matchEnded = false;
            _matchCombos.Clear();
            if (string.IsNullOrEmpty(raw))
                return;

            // The first line holds the anchor and the ended flag; every later line is one account
            // and its combo. Malformed lines are ignored.
            var lines = raw.Split('\n');
            var header = lines[0].Split('\t');
            _matchKey = header[0];
            _matchEnded = header.Length > 1 && header[1] == "1";
            for (int i = 1; i < lines.Length; i++)
            {
                var pair = lines[i].Split('\t');
                if (pair.Length == 2 && pair[0].Length > 0 && pair[1].Length > 0)
                    _matchCombos[pair[0]] = pair[1];
            }
        }

        private static void SaveMatch()
        {
            EnsureLoaded();
            // Rewrites the whole stored match on each change; PlayerPrefs is saved immediately.
            var lines = new List<string>(_matchCombos.Count + 1);
            lines.Add(_matchKey + "\t" + (_matchEnded ? "1" : "0"));
            foreach (var row in _matchCombos)
                lines.Add(row.Key + "\t" + row.Value);
            PlayerPrefs.SetString(PrefsMatch + _loadedSelf, string.Join("\n", lines));
            PlayerPrefs.Save();
        }

        private static void PushRecent(string combo)
        {
            EnsureLoaded();
            // Moves an existing combo to the newest end instead of duplicating it, then trims the
            // oldest entries beyond RecentMax.
            _recent.Remove(combo);
            _recent.Add(combo);
            if (_recent.Count > RecentMax)
                _recent.RemoveRange(0, _recent.Count - RecentMax);
            PlayerPrefs.SetString(PrefsRecent + _loadedSelf, string.Join(",", _recent));
            PlayerPrefs.Save();
        }

        // ---- 按 round + 玩家写入/复用昵称组合（局中记忆，用于复盘）----
        // key 为 輪次+玩家PlayerID
        private static string RoundKey(long roundID, long playerID)
        {
            // For example, round 42 and player 7 give "42:7".
            return roundID + ":" + playerID;
        }

        private static string FindRoundCombo(long roundID, long playerID)
        {
            // Non-positive round IDs are never cached, so callers fall back to the account map or
            // the seed.
            if (roundID <= 0)
                return null;
            EnsureLoaded();
            return _rounds.TryGetValue(RoundKey(roundID, playerID), out var combo) ? combo : null;
        }

        private static void SaveRoundCombo(long roundID, long playerID, string group, string combo)
        {
            if (roundID <= 0)
                return;
            EnsureLoaded();
            // An empty group falls back to the round's own "R" key.
            if (string.IsNullOrEmpty(group))
                group = MatchKeyRound + roundID;

            var key = RoundKey(roundID, playerID);
            // An unchanged combo skips the rewrite of the whole cache.
            if (_rounds.TryGetValue(key, out var current) && current == combo)
                return;

            // 已入缓存的轮次沿用原组
            if (_roundGroups.TryGetValue(key, out var currentGroup))
                group = currentGroup;

            // A key that already exists keeps its original group, so a match that later changes
            // anchor is still evicted with its first group.
            _rounds[key] = combo;
            _roundGroups[key] = group;
            if (!_groupOrder.Contains(group))
                _groupOrder.Add(group);

            // 超上限时按最早创建的分组整组清理
            while (_groupOrder.Count > RoundGroupMax)
            {
                // Evicts whole groups, oldest first. For example, adding the 151st group drops
                // every round entry of the first group.
                var oldestGroup = _groupOrder[0];
                _groupOrder.RemoveAt(0);
                var staleKeys = new List<string>();
                foreach (var entry in _roundGroups)
                {
                    if (entry.Value == oldestGroup)
                        staleKeys.Add(entry.Key);
                }

                foreach (var staleKey in staleKeys)
                {
                    _rounds.Remove(staleKey);
                    _roundGroups.Remove(staleKey);
                }
            }

            // 按分组顺序保存，读取时按同样顺序恢复
            var lines = new List<string>(_rounds.Count);
            // Entries are written in group order so LoadRounds restores the same eviction order.
            foreach (var groupKey in _groupOrder)
            {
                foreach (var entry in _roundGroups)
                {
                    if (entry.Value == groupKey)
                        lines.Add(groupKey + "|" + entry.Key + "=" + _rounds[entry.Key]);
                }
            }

            PlayerPrefs.SetString(PrefsRounds + _loadedSelf, string.Join(",", lines));
            PlayerPrefs.Save();
        }


        private static List<string> SplitList(string raw, char separator)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(raw))
                return list;
            foreach (var item in raw.Split(separator))
            {
                // Empty pieces are dropped, so "a,,b" yields only "a" and "b".
                if (!string.IsNullOrEmpty(item))
                    list.Add(item);
            }

            return list;
        }
    }
}
