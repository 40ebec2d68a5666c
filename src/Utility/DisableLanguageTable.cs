/*
 * Loads a banned-word list from the JSON row named BAN_WORDS. It keeps the words twice: an ordered
 * list for callers that want them all, and a case-insensitive set for ContainsWord. Only the first
 * row with that name is read. The loop stops there even when that row's Data is null.
 */
using Utility.Singleton;
using System;
using System.Collections.Generic;

namespace Utility
{
    public class DisableLanguageTable : Singleton<DisableLanguageTable>
    {
        private const string BAN_WORDS_KEY = "BAN_WORDS";

        private HashSet<string>   _disableLanguageSet;
        /// <summary>
        /// The list keeps input order and duplicates; the set holds each word once.
        /// </summary>
        private List<string>   _disableLanguageList;

        public void SaveData(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                Singleton<TableCheck>.Inst.CheckTableList.Add("DisableLanguage _ False");
                return;
            }

            // The table is marked True before parsing, so a missing BAN_WORDS row still counts as
            // loaded, with empty collections.
            Singleton<TableCheck>.Inst.CheckTableList.Add("DisableLanguage _ True");

            var items = TableJson.DeserializeList<DisableLanguageParse>(data, "DisableLanguage");

            _disableLanguageList = new List<string>();

            // 比對時不分大小寫
            _disableLanguageSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var item in items)
            {
                if (item.Name == BAN_WORDS_KEY)
                {
                    // A null Data returns with both collections new and empty.
                    if(item.Data == null) return;
                    
                    foreach (var disableLanguage in item.Data)
                    {
                        _disableLanguageList.Add(disableLanguage);
                        _disableLanguageSet.Add(disableLanguage);
                    }
                    
                    return;
                }
            }
        }

        /// <summary>
        /// 禁語陣列: 可取出完整禁語陣列
        /// </summary>
        /// <returns></returns>
        public List<string> GetAllDisableLanguage()
        {
            // Before any load, callers get a fresh empty list; afterwards they get the live
            // internal list.
            return _disableLanguageList ?? new List<string>();
        }

        /// <summary>
        /// 檢查作業: 比對字串是否為禁語
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public bool ContainsWord(string word)
        {
            // Matches the whole string against the words, not substrings. With "abc" banned, "ABC"
            // matches but "xabcx" does not.
            return _disableLanguageSet != null && _disableLanguageSet.Contains(word);
        }
    }
    
    [Serializable]
    public class DisableLanguageParse
    {
        public string Name;
        public List<string> Data;
    }
}
