/*
 * Drives the opponent pool's card actors, one child per grid slot, and the four serialized row
 * groups used to hide or show whole rows. Index-based methods reach cards through the cached
 * CardActors array, while Initialize, CloseAllCard and SendCardGroup go through transform children
 * by index, so both orders have to agree. Highlight, gray colour, can-use hint, ban and debuff are
 * per-card states set here and cleared in bulk by the Reset methods.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// TargetCardPool人物區塊
    /// </summary>
    public class TargetCardPoolCharacter : CharacterModule
    {
        /// <summary>
        /// Cards per row, assigned in the inspector; HideGroup and ShowGroup use these lists rather
        /// than the child order, so a card missing from its list is not hidden with its row.
        /// </summary>
        [SerializeField] private List<CardActor> group0 = new List<CardActor>();
        [SerializeField] private List<CardActor> group1 = new List<CardActor>();
        [SerializeField] private List<CardActor> group2 = new List<CardActor>();
        [SerializeField] private List<CardActor> group3 = new List<CardActor>();
        /// <summary>
        /// Copied onto each card in SetCard before its attributes are applied; the enemy pool sets
        /// it to false.
        /// </summary>
        public bool isSelf = false;
        private CardActor[] _cardActors;
        /// <summary>
        /// The lookup runs once and is cached. Every index-taking method treats a grid position as
        /// an index into this array. SendCardGroup also assumes that child i and CardActors[i] are
        /// the same card, so the array order must match the child order. Closed (inactive) cards
        /// count: the first use comes after CloseAllCard has closed them all.
        /// </summary>
        private CardActor[] CardActors => _cardActors ?? (_cardActors = GetComponentsInChildren<CardActor>(true));
        /// <summary>
        /// Calls GetComponent on every child, so every child needs a CardActor.
        /// </summary>
        public void Initialize()
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).GetComponent<CardActor>().Initialize();
            }
        }
        /// <summary>
        /// Hide一個group
        /// </summary>
        /// <param name="index">第幾層</param>
        public void HideGroup(int index)
        {
            // Indices 0–3 select group0 to group3; any other index does nothing.
            switch (index)
            {
                case 0:
                    foreach (var item in group0)
                    {
                        item.HideCard();
                    }
                    break;
                case 1:
                    foreach (var item in group1)
                    {
                        item.HideCard();
                    }
                    break;
                case 2:
                    foreach (var item in group2)
                    {
                        item.HideCard();
                    }
                    break;
                case 3:
                    foreach (var item in group3)
                    {
                        item.HideCard();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Show一個group
        /// </summary>
        /// <param name="index">第幾層</param>
        public void ShowGroup(int index)
        {
            switch (index)
            {
                case 0:
                    foreach (var item in group0)
                    {
                        item.ShowCard();
                    }
                    break;
                case 1:
                    foreach (var item in group1)
                    {
                        item.ShowCard();
                    }
                    break;
                case 2:
                    foreach (var item in group2)
                    {
                        item.ShowCard();
                    }
                    break;
                case 3:
                    foreach (var item in group3)
                    {
                        item.ShowCard();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Hide全部group
        /// </summary>
        public void HideAllGroup()
        {
            HideGroup(0);
            HideGroup(1);
            HideGroup(2);
            HideGroup(3);
        }

        /// <summary>
        /// Show全部group
        /// </summary>
        public void ShowAllGroup()
        {
            ShowGroup(0);
            ShowGroup(1);
            ShowGroup(2);
            ShowGroup(3);
        }

        /// <summary>
        /// 關閉全部卡牌,方便拿來用
        /// </summary>
        public void CloseAllCard()
        {
            // Deactivates every child; CardActors still finds them because its lookup includes
            // inactive objects.
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// 暫停晃動
        /// </summary>
        public void DoJitteringPause()
        {
            for (int i = 0; i < CardActors.Length; i++)
            {
                CardActors[i].DoJitteringPause();
            }
        }
        /// <summary>
        /// 開始晃動
        /// </summary>
        public void DoJitteringPlay()
        {
            for (int i = 0; i < CardActors.Length; i++)
            {
                CardActors[i].DoJitteringPlay();
            }
        }
        /// <summary>
        /// 傳送卡的位置到我的牌池(娜塔莉專用)
        /// </summary>
        /// <param name="isSelectCardIndexList"></param>
        public void SendCardGroup(List<int> isSelectCardIndexList)
        {
            // Each removed slot has its card hidden, its countdown stopped and its highlight
            // cleared; each index has to be valid for both the children and CardActors.
            for (int i = 0; i < isSelectCardIndexList.Count; i++)
            {
                transform.GetChild(isSelectCardIndexList[i]).gameObject.SetActive(false);
                CardActors[isSelectCardIndexList[i]].StopCountDown();
                CardActors[isSelectCardIndexList[i]].setIsSelect(false);
            }
        }
        /// <summary>
        /// 設置卡的資訊
        /// </summary>
        /// <param name="index"></param>
        /// <param name="card"></param>
        public void SetCard(int index, CardInfo card, bool isdrop = false)
        {
            // Activation comes before SetCardAttributes, so a card closed by CloseAllCard or
            // SendCardGroup shows again when it gets new data.
            CardActors[index].isSelf = isSelf;
            CardActors[index].gameObject.SetActive(true);
            CardActors[index].setIsSelect(false);
            CardActors[index].SetCardAttributes(card, true, isdrop);
        }
        /// <summary>
        /// 關閉任一個卡的方法
        /// </summary>
        /// <param name="index"></param>
        public void CloseOneCard(int index)
        {
            CardActors[index].gameObject.SetActive(false);
            CardActors[index].setIsSelect(false);
        }
        /// <summary>
        /// 設置指定卡牌是否被選取
        /// </summary>
        /// <param name="index"></param>
        /// <param name="active"></param>
        public void SetCardIsSelect(int index, bool active = false)
        {
            // Selecting a card also removes its gray colour; deselecting leaves the colour as it
            // is.
            CardActors[index].setIsSelect(active);
            if (active)
            {
                CardActors[index].SetGrayColor(false);
            }
        }
        /// <summary>
        /// 清除所有卡牌的可使用提示
        /// </summary>
        public void ClearAllCanUseHint()
        {
            for (int i = 0; i < CardActors.Length; i++)
            {
                CardActors[i].ClearCanUseHint();
            }
        }
        /// <summary>
        /// 設置指定卡牌的Debuff
        /// </summary>
        /// <param name="index"></param>
        /// <param name="mode"></param>
        public void SetCardDebuff(int index, int mode)
        {
            CardActors[index].SetCardDebuff(mode);
        }

        /// <summary>
        /// 設置指定卡牌禁用
        /// </summary>
        /// <param name="index"></param>
        /// <param name="active"></param>
        public void SetCardIsBan(int index, bool active = false)
        {
            CardActors[index].SetIsBan(active);
        }

        /// <summary>
        /// 設置所有卡牌去除禁用
        /// </summary>
        public void ResetCardIsBan()
        {
            for (int i = 0; i < CardActors.Length; i++)
            {
                CardActors[i].SetIsBan(false);
            }
        }

        /// <summary>
        /// 重置卡牌顏色
        /// </summary>
        public void ResetCardColor()
        {
            // Clears the can-use hints along with the colour, as ResetCardSelect also does.
            for (int i = 0; i < CardActors.Length; i++)
            {
                CardActors[i].ResetColor();
                CardActors[i].ClearCanUseHint();
            }
        }

        /// <summary>
        /// 重置卡牌
        /// </summary>
        public void ResetCard()
        {
            for (int i = 0; i < CardActors.Length; i++)
            {
                CardActors[i].Reset();
            }
        }

        /// <summary>
        /// 重置卡牌是否被選取
        /// </summary>
        public void ResetCardSelect()
        {
            for (int i = 0; i < CardActors.Length; i++)
            {
                CardActors[i].setIsSelect(false);
                CardActors[i].ClearCanUseHint();
            }
        }
        /// <summary>
        /// 設置指定卡牌顏色
        /// </summary>
        /// <param name="index"></param>
        /// <param name="active"></param>
        public void SetCardColor(int index, bool active = false)
        {
            CardActors[index].SetGrayColor(active);
        }

        /// <summary>
        /// 設置所有相同的卡牌顏色為指定的種類類型
        /// </summary>
        /// <param name="index"></param>
        /// <param name="active"></param>
        public void SetSameCardColor(int index, bool active = false)
        {
            // Does nothing for a negative index. Otherwise each normal card of the chosen card's
            // AttributesType, the chosen card included if it is normal, is grayed with its hint
            // cleared when active is true, or ungrayed with its hint shown when false. Example:
            // index 3 holds type 2 and active is false, so every normal type-2 card loses its gray
            // and shows the hint; other cards stay as they are.
            if (index > -1)
            {
                int cardType = CardActors[index].CardInfoData.AttributesType;

                for (int i = 0; i < CardActors.Length; i++)
                {
                    int CardType = CardActors[i].CardInfoData.AttributesType;
                    if (CardActors[i].CardInfoData.IsNormal)
                    {
                        if (CardType == cardType)
                        {
                            CardActors[i].SetGrayColor(active);
                            if (!active)
                            {
                                CardActors[i].ShowCanUseHint();
                            }
                            else
                            {
                                CardActors[i].ClearCanUseHint();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Grays one card and removes its can-use hint, whatever its type.
        /// </summary>
        public void SetSlideLockGray(int index)
        {
            CardActors[index].SetGrayColor(true);
            CardActors[index].ClearCanUseHint();
        }

        /// <summary>
        /// 取得指定卡牌的種類類型
        /// </summary>
        /// <param name="index"></param>
        public int GetSameCardAttributesType(int index)
        {
            // Any negative index returns -1; otherwise the card's AttributesType is returned.
            if (index > -1)
            {
                return CardActors[index].CardInfoData.AttributesType;
            }
            return -1;
        }

        /// <summary>
        /// 回傳指定的卡牌
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public CardActor GetCardInfo(int index)
        {
            return CardActors[index];
        }
    }
}
