/*
 * Acts as one row cell of the level-up prize scroll. AccountUpLvPrizeLoopScroll.ProvideData calls
 * Initialize and then ConfigureCell, which shows the row's reward sprite and amount text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Other;


namespace Lobby
{
    public class AccountUpLvPrizeItem : MonoBehaviour, PolyAndCode.UI.ICell
    {
        [SerializeField]
        private AwardObject awardObject;

        [SerializeField]
        private Sprite spritePreset;

        private Image _imgPrize;
        private Text _txtAmount;

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private bool _isInitialize;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            if (_isInitialize)
                return;

            _isInitialize = true;

            _imgPrize = GetComponent<Image>();
            _txtAmount = RootTransformCache.Select(transform, "txt_AccountUpLvPrize").GetComponent<Text>();
        }

        /// <summary>
        /// Reset runs first, so a null row keeps the preset sprite and an empty amount. When no
        /// awardObject entry matches Reward, GetSprite returns null and the preset sprite is used.
        /// </summary>
        public void ConfigureCell(AccountLevelInfo accountLevelInfo = null)
        {
            Reset();
            if (accountLevelInfo != null)
            {
                if (GetSprite(accountLevelInfo.Reward))
                    _imgPrize.sprite = GetSprite(accountLevelInfo.Reward);
                else
                    _imgPrize.sprite = spritePreset;

                _txtAmount.text = accountLevelInfo.RewardStr;
            }
        }

        /// <summary>
        /// Uses the fields resolved in Initialize, so it must not run before Initialize.
        /// </summary>
        public void Reset()
        {
            _imgPrize.sprite = spritePreset;
            _txtAmount.text = "";
        }
        
        private Sprite GetSprite(string reward)
        {
            // Compares each PrizeTypeCategory, as a string, with the row's Reward text; the first
            // match wins.
            foreach (var item in awardObject.m_Data)
            {
                if (item.PrizeTypeCategory.ToString() == reward)
                    return item.ICON;
            }

            return null;
        }
    }
}
