/*
 * Drives a character's HP bar and shield bar from player stats. Each bar is a child object whose
 * EnergyBarBaseData holds the numbers and whose EnergyBarBaseUI draws them; every method here
 * writes values into the data first and then asks the UI to redraw or animate. SetData loads the
 * maximum and current values: the first call only sets the bars up and marks _init, and later
 * calls also play damage or heal animations. DamageHP, DamageShield, IncreaseHP and IncreaseShield
 * record the latest change in four flags so that Refresh can replay it later. Initialization has
 * to run first, because most other methods use the modules it caches.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;

namespace GameCharacter
{
    public class EnergyBarBaseManage : Utility.CharacterModule
    {
        /// <summary>
        /// Character taken from the group_BarHP child in Initialization; its modules supply the HP
        /// bar's data and UI.
        /// </summary>
        protected Utility.Character characterHP;

        /// <summary>
        /// Character taken from the group_BarShield child; its modules supply the shield bar's data
        /// and UI.
        /// </summary>
        protected Utility.Character characterShield;

        private Text _txtTotalHP;

        private Text _txtCurrentHP;

        /// <summary>
        /// Text copied into txt_TotalHP only when Refresh runs; SetData and SetDeadDisplay fill it
        /// from the computed maximum.
        /// </summary>
        private string _totalHP = "";

        /// <summary>
        /// Current HP as text, written by SetCurrentHP and copied to txt_CurrentHP by Refresh,
        /// SetNewMaxHP and the authorized HP paths.
        /// </summary>
        private string _currentHP = "";

        /// <summary>
        /// At most one of the four change flags is true at a time, because each method that sets
        /// one first clears all of them through ResetBoolBar.
        /// </summary>
        private bool _isDamageHP;

        private bool _isDamageShield;

        private bool _isIncreaseHP;

        private bool _isIncreaseShield;

        private float _currentHPValue;

        /// <summary>
        /// False until the first SetData completes; it decides whether SetData animates, and
        /// whether GetMaxHP may fall back on the bar's current maximum. Reset and ResetModule clear
        /// it.
        /// </summary>
        private bool _init;

        /// <summary>
        /// The two max-HP overlay images are shown only while SetNewMaxHP reports a maximum below
        /// the bar's current maximum.
        /// </summary>
        private Image _imgMaxHPBarBG;

        private Image _imgMaxHPBar;

        private EnergyBarBaseUI _characterHP_EnergyBarBaseUI;

        private EnergyBarBaseUI _characterShield_EnergyBarBaseUI;

        private EnergyBarBaseData _characterHP_EnergyBarBaseData;

        private EnergyBarBaseData _characterShield_EnergyBarBaseData;

        /// <summary>
        /// Looks up the child nodes by name and caches their components. The four module lookups
        /// need each group's Character to carry an EnergyBarBaseUI and an EnergyBarBaseData.
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            characterHP = NodeCache.Select(base.transform, "group_BarHP").GetOrAddComponent<Utility.Character>();
            characterShield = NodeCache.Select(base.transform, "group_BarShield").GetOrAddComponent<Utility.Character>();
            _txtTotalHP = NodeCache.Select(base.transform, "txt_TotalHP").GetComponent<Text>();
            _txtCurrentHP = NodeCache.Select(base.transform, "txt_CurrentHP").GetComponent<Text>();
            _imgMaxHPBarBG = NodeCache.Select(base.transform, "img_MaxHPBarBG").GetComponent<Image>();
            _imgMaxHPBar = NodeCache.Select(base.transform, "img_MaxHPBar").GetComponent<Image>();
            // The max-HP overlay starts hidden and stays hidden until SetNewMaxHP shows it.
            _imgMaxHPBar.gameObject.SetActive(false);
            _imgMaxHPBarBG.gameObject.SetActive(false);
            _characterHP_EnergyBarBaseUI = characterHP.FindModule<EnergyBarBaseUI>();
            _characterShield_EnergyBarBaseUI = characterShield.FindModule<EnergyBarBaseUI>();
            _characterHP_EnergyBarBaseData = characterHP.FindModule<EnergyBarBaseData>();
            _characterShield_EnergyBarBaseData = characterShield.FindModule<EnergyBarBaseData>();
        }

        /// <summary>
        /// Returns the bars to their pre-SetData state, so the next SetData takes the first-time
        /// path again.
        /// </summary>
        public void Reset()
        {
            _init = false;
            _imgMaxHPBar.gameObject.SetActive(false);
            _imgMaxHPBarBG.gameObject.SetActive(false);

            _characterHP_EnergyBarBaseUI.Reset();
            _characterShield_EnergyBarBaseUI.Reset();
            _isDamageHP = false;
            _isDamageShield = false;
            _isIncreaseHP = false;
            _isIncreaseShield = false;
        }

        /// <summary>
        /// Reads HP, Shield, CharacterID and CharacterLv from player. The first call sets the bars
        /// without animation; later calls animate unless isReconnect asks the UI to skip its
        /// effects.
        /// </summary>
        public void SetData(Utility.Player player = null, bool isReconnect = false)
        {
            Log("SetData");
            // Clears the change flags so that a later Refresh does not replay a damage or heal
            // from before this load.
            ResetBoolBar();
            float maxHP = GetMaxHP(player);
            if (_init)
            {
                // Both bars are set up against the HP maximum, so the shield value is measured on
                // the same scale as HP.
                _characterHP_EnergyBarBaseData.EnergyBarMAX = maxHP;
                _characterHP_EnergyBarBaseUI.EnergyBarInit();
                _characterShield_EnergyBarBaseData.EnergyBarMAX = maxHP;
                _characterShield_EnergyBarBaseUI.EnergyBarInit();
                _totalHP = maxHP.ToString();
                if (characterHP)
                {
                    SetCurrentHP(player.HP);
                    _characterHP_EnergyBarBaseData.CurrentEnergyBar = player.HP;
                    _characterHP_EnergyBarBaseUI.RefreshText();
                    // HP below the maximum plays the damage look and full HP plays the heal look;
                    // isReconnect is forwarded, so on a reconnect the UI skips the scale and fader
                    // effects.
                    if (player.HP < maxHP)
                    {
                        _characterHP_EnergyBarBaseUI.DoDamage(isReconnect);
                    }
                    else
                    {
                        _characterHP_EnergyBarBaseUI.DoHeal(isReconnect);
                    }
                }
                if (characterShield)
                {
                    _characterShield_EnergyBarBaseData.CurrentEnergyBar = player.Shield;
                    // Any shield above zero is shown with the heal look, and an empty shield with
                    // the damage look.
                    if (player.Shield > 0f)
                    {
                        _characterShield_EnergyBarBaseUI.DoHeal(isReconnect);
                    }
                    else
                    {
                        _characterShield_EnergyBarBaseUI.DoDamage(isReconnect);
                    }
                    _characterShield_EnergyBarBaseUI.RefreshText();
                }
            }
            else
            {
                // First-time path: the HP bar moves only when HP is below the maximum, and it
                // snaps there with no animation. At full HP it keeps the state EnergyBarInit gave
                // it.
                if ((characterHP)!= null)
                {
                    _characterHP_EnergyBarBaseData.EnergyBarMAX = maxHP;
                    _characterHP_EnergyBarBaseUI.EnergyBarInit();
                    if (player.HP < maxHP)
                    {
                        _characterHP_EnergyBarBaseData.CurrentEnergyBar = player.HP;
                        _characterHP_EnergyBarBaseUI.SetBarImmediate();
                    }
                    _characterHP_EnergyBarBaseUI.RefreshText();
                    _totalHP = maxHP.ToString();
                    SetCurrentHP(player.HP);
                }
                // On the first call the shield only gets its maximum and a text refresh, and its
                // current value is left as its data already holds it.
                if (characterShield)
                {
                    _characterShield_EnergyBarBaseData.EnergyBarMAX = maxHP;
                    _characterShield_EnergyBarBaseUI.EnergyBarInit();
                    _characterShield_EnergyBarBaseUI.RefreshText();
                }
                // Set last, so that GetMaxHP ignores the bar's maximum for the whole of the first
                // load.
                _init = true;
            }
        }

        /// <summary>
        /// Snaps the HP bar to zero at once and leaves the shield bar untouched. _totalHP and the
        /// current-HP string are updated even when characterHP is missing.
        /// </summary>
        public void SetDeadDisplay(Utility.Player player = null)
        {
            ResetBoolBar();
            float maxHP = GetMaxHP(player);
            if (characterHP)
            {
                _characterHP_EnergyBarBaseData.EnergyBarMAX = maxHP;
                _characterHP_EnergyBarBaseUI.EnergyBarInit();
                _characterHP_EnergyBarBaseData.CurrentEnergyBar = 0f;
                _characterHP_EnergyBarBaseUI.SetBarImmediate();
                _characterHP_EnergyBarBaseUI.RefreshText();
            }
            _totalHP = maxHP.ToString();
            SetCurrentHP(0f);
        }

        /// <summary>
        /// Clears _init and passes the module reset on to both bar UIs.
        /// </summary>
        public override void ResetModule()
        {
            base.ResetModule();
            _init = false;
            _characterHP_EnergyBarBaseUI.ResetModule();
            _characterShield_EnergyBarBaseUI.ResetModule();
        }

        /// <summary>
        /// Reapplies both bar texts and replays the one recorded change, if there is one. It then
        /// copies the stored HP strings into the labels, which also updates the labels after
        /// changes made while not Authorized.
        /// </summary>
        public void Refresh()
        {
            Log("Refresh _currentHP:" + _currentHP + " ");
            _characterHP_EnergyBarBaseUI.RefreshText();
            _characterShield_EnergyBarBaseUI.RefreshText();
            if (_isDamageHP)
            {
                _characterHP_EnergyBarBaseUI.DoDamage();
            }
            if (_isDamageShield)
            {
                _characterShield_EnergyBarBaseUI.DoDamage();
            }
            if (_isIncreaseHP)
            {
                _characterHP_EnergyBarBaseUI.DoHeal();
            }
            if (_isIncreaseShield)
            {
                _characterShield_EnergyBarBaseUI.DoHeal();
            }
            _txtCurrentHP.text = _currentHP;
            _txtTotalHP.text = _totalHP;
        }

        /// <summary>
        /// Updates current HP and, when Authorized, shows the overlay for a lowered maximum.
        /// EnergyBarMAX itself is not changed here, so the fill is afterMax over the old maximum:
        /// afterMax 600 against a bar maximum of 1000 gives 0.6, and a bar maximum of 0 gives 0.
        /// </summary>
        public void SetNewMaxHP(float beforeMax = 0f, float afterMax = 0f, float before = 0f, float after = 0f)
        {
            _characterHP_EnergyBarBaseData.CurrentEnergyBar = before;
            _characterHP_EnergyBarBaseData.CurrentEnergyBar = after;
            SetCurrentHP(after);
            // When not Authorized, only the stored value and string change; the label picks up the
            // new string on the next Refresh.
            if (!Authorized)
            {
                return;
            }
            _characterHP_EnergyBarBaseUI.RefreshText();
            _characterHP_EnergyBarBaseUI.DoDamage();
            if (afterMax < _characterHP_EnergyBarBaseData.EnergyBarMAX)
            {
                _imgMaxHPBarBG.gameObject.SetActive(true);
                _imgMaxHPBar.gameObject.SetActive(true);
                _imgMaxHPBar.fillAmount = ((_characterHP_EnergyBarBaseData.EnergyBarMAX > 0f) ? (afterMax / _characterHP_EnergyBarBaseData.EnergyBarMAX) : 0f);
            }
            else
            {
                _imgMaxHPBarBG.gameObject.SetActive(false);
                _imgMaxHPBar.gameObject.SetActive(false);
                _imgMaxHPBar.fillAmount = 1f;
            }
            _txtCurrentHP.text = _currentHP;
        }

        /// <summary>
        /// A negative after is clamped, so after -30 is stored as 0. The flag is set even when not
        /// Authorized, so a later Refresh can play the damage.
        /// </summary>
        public void DamageHP(float before = 0f, float after = 0f)
        {
            Log($"DamageHP characterHP:{characterHP} before:{before} after:{after}");
            if (after < 0f)
            {
                after = 0f;
            }
            if (!characterHP)
            {
                return;
            }
            ResetBoolBar();
            _isDamageHP = true;
            _characterHP_EnergyBarBaseData.CurrentEnergyBar = before;
            _characterHP_EnergyBarBaseData.CurrentEnergyBar = after;
            SetCurrentHP(after);
            if (Authorized)
            {
                _characterHP_EnergyBarBaseUI.RefreshText();
                _characterHP_EnergyBarBaseUI.DoDamage();
                _txtCurrentHP.text = _currentHP;
            }
        }

        /// <summary>
        /// After the clamp, the after &gt;= 0 test rejects only NaN, since NaN fails both
        /// comparisons. cb is called whether or not Authorized: it gets false if the shield data's
        /// current value ends at 0, and true otherwise.
        /// </summary>
        public void DamageShield(float before = 0f, float after = 0f, Action<bool> cb = null)
        {
            Log($"DamageShield characterHP:{characterHP} before:{before} after:{after}");
            if (after < 0f)
            {
                after = 0f;
            }
            if (!characterShield || !(after >= 0f))
            {
                return;
            }
            ResetBoolBar();
            _isDamageShield = true;
            _characterShield_EnergyBarBaseData.CurrentEnergyBar = before;
            _characterShield_EnergyBarBaseData.CurrentEnergyBar = after;
            if (Authorized)
            {
                _characterShield_EnergyBarBaseUI.RefreshText();
                _characterShield_EnergyBarBaseUI.DoDamage();
            }
            if (_characterShield_EnergyBarBaseData.CurrentEnergyBar == 0f)
            {
                cb?.Invoke(obj: false);
            }
            else
            {
                cb?.Invoke(obj: true);
            }
        }

        /// <summary>
        /// Unlike DamageHP, after is not clamped here. The HP data and string take it as given.
        /// </summary>
        public void IncreaseHP(float before = 0f, float after = 0f)
        {
            Log($"IncreaseHP characterHP:{characterHP} before:{before} after:{after}");
            if (!characterHP)
            {
                return;
            }
            ResetBoolBar();
            _isIncreaseHP = true;
            _characterHP_EnergyBarBaseData.CurrentEnergyBar = before;
            _characterHP_EnergyBarBaseData.CurrentEnergyBar = after;
            SetCurrentHP(after);
            if (Authorized)
            {
                _characterHP_EnergyBarBaseUI.RefreshText();
                _characterHP_EnergyBarBaseUI.DoHeal();
                _txtCurrentHP.text = _currentHP;
            }
        }

        /// <summary>
        /// An after of exactly 0 returns early, with no flag set and no call to cb. Otherwise cb
        /// reports whether the shield data ends above zero.
        /// </summary>
        public void IncreaseShield(float before = 0f, float after = 0f, Action<bool> cb = null)
        {
            Log($"IncreaseShield characterHP:{characterHP} before:{before} after:{after}");
            if (!characterShield || after == 0f)
            {
                return;
            }
            ResetBoolBar();
            _isIncreaseShield = true;
            _characterShield_EnergyBarBaseData.CurrentEnergyBar = before;
            _characterShield_EnergyBarBaseData.CurrentEnergyBar = after;
            if (Authorized)
            {
                _characterShield_EnergyBarBaseUI.RefreshText();
                _characterShield_EnergyBarBaseUI.DoHeal();
            }
            if (_characterShield_EnergyBarBaseData.CurrentEnergyBar == 0f)
            {
                cb?.Invoke(obj: false);
            }
            else
            {
                cb?.Invoke(obj: true);
            }
        }

        /// <summary>
        /// Clears all four change flags; every setter calls it before setting its own flag.
        /// </summary>
        private void ResetBoolBar()
        {
            _isDamageHP = false;
            _isDamageShield = false;
            _isIncreaseHP = false;
            _isIncreaseShield = false;
        }

        /// <summary>
        /// Tries the sources in order: a positive HP from the level table; after init, the bar's
        /// current maximum raised to at least player.HP; a positive monster HP unless the game type
        /// is 7, also raised to at least player.HP; and finally player.HP itself. For example, with
        /// no level entry, a bar maximum of 800 and player.HP 900, the result is 900.
        /// </summary>
        private float GetMaxHP(Utility.Player player)
        {
            Utility.CharacterLevelClass characterLevelClass = Singleton<Utility.CharacterLevelTable>.Inst.FindDataByID(player.CharacterID, player.CharacterLv);
            if (characterLevelClass != null && characterLevelClass.HP > 0)
            {
                return characterLevelClass.HP;
            }
            float energyBarMAX = _characterHP_EnergyBarBaseData.EnergyBarMAX;
            if (_init && energyBarMAX > 0f)
            {
                return Mathf.Max(energyBarMAX, player.HP);
            }
            Utility.MonsterClass monsterClass = ((Singleton<Utility.CacheData>.Inst.GetCardGameType() == 7) ? null : Singleton<Utility.MonsterTable>.Inst?.FindDataByID(player.CharacterID));
            if (monsterClass != null && monsterClass.MONSTER_HP > 0)
            {
                return Mathf.Max(monsterClass.MONSTER_HP, player.HP);
            }
            return player.HP;
        }

        /// <summary>
        /// Keeps the numeric value and its default float text together; 12.5 becomes "12.5".
        /// </summary>
        private void SetCurrentHP(float hp)
        {
            _currentHPValue = hp;
            _currentHP = hp.ToString();
        }

        /// <summary>
        /// Has an empty body, so every message passed to it is discarded.
        /// </summary>
        private void Log(string msg)
        {
        }
    }
}
