/*
 * Holds and displays a battle player's nickname and level. SetData only stores values and Refresh
 * copies them into the text fields, so both must be called for a change to appear. The stored name
 * can be replaced: a club boss battle shows the boss name for the opposing player, and a "Monster"
 * account shows the localized enemy monster name.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace QUAMEDOR
{
    public class GamePlayerInfoModule : CharacterModule
    {
        [SerializeField] private bool isUser = true;
    
        private Text _txtNickName;
        /// <summary>
        /// Always receives the same text as `_txtNickName`, so both name labels stay in sync.
        /// </summary>
        private Text _txtNickNameBlack;
        private Text _txtLevel;

        private string _nickName = "";
        private string _level = "";
        
        #region Setting

        public override void Initialization()
        {
            base.Initialization();

            _txtNickName = Utilities.Select(NodeCache, transform, "txt_NickName").GetComponent<Text>();
            _txtNickNameBlack = Utilities.Select(NodeCache, transform, "txt_NickNameBlack").GetComponent<Text>();
            _txtLevel = Utilities.Select(NodeCache, transform, "txt_Level").GetComponent<Text>();
            
            Reset();
        }

        /// <summary>
        /// Name and level are stored before any substitution. On the club boss path, the early
        /// return skips the Monster check.
        /// </summary>
        public void SetData(int icon = 0, string nickName = "", string level = "", string account = "")
        {
            _nickName = nickName;
            _level = level;

            // In a club boss battle, any account other than the logged-in one counts as the enemy.
            // If the boss name is empty, the given nickname is kept.
            if (MonsterNameTool.IsClubBossBattle() && IsEnemy(account))
            {
                var bossName = MonsterNameTool.GetClubBossName();
                if (!string.IsNullOrEmpty(bossName))
                {
                    _nickName = bossName;
                }

                return;
            }

            if (account == "Monster")
            {
                // The monster record is looked up by GameData's EnemyMonsterID, not by this
                // account. The given nickname is kept when there is no record or it has no name.
                var monsterData = Singleton<MonsterTable>.Inst?.FindDataByID(Singleton<GameData>.Inst.EnemyMonsterID);
                if (monsterData != null && !string.IsNullOrEmpty(monsterData.MONSTER_NAME))
                {
                    _nickName = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(monsterData.MONSTER_NAME);
                }
            }
        }

        public void Refresh()
        {
            // The null checks let Refresh and Reset run harmlessly before Initialization has found
            // the text components.
            if (_txtNickName != null)
            {
                _txtNickName.text = _nickName;
                _txtNickNameBlack.text = _nickName;
            }

            if (_txtLevel != null)
            {
                _txtLevel.text = _level;
            }
        }

        public void Reset()
        {
            _nickName = "";
            _level = "";
            
            if (_txtNickName != null)
            {
                _txtNickName.text = _nickName;
                _txtNickNameBlack.text = _nickName;
            }

            if (_txtLevel != null)
            {
                _txtLevel.text = _level;
            }
        }

        /// <summary>
        /// Returns false when either the given account or the logged-in account is missing, so an
        /// unknown side is never treated as the enemy.
        /// </summary>
        private bool IsEnemy(string account)
        {
            if (string.IsNullOrEmpty(account))
            {
                return false;
            }

            var selfAccount = Singleton<CacheData>.Inst.SelfInfo?.Account ?? "";
            if (string.IsNullOrEmpty(selfAccount))
            {
                return false;
            }

            return !account.Equals(selfAccount);
        }

        #endregion

    }

}
