/*
 * Groups an item exchange row with its item data, icon sprite and cached exchange-count record.
 */
using System;
using UnityEngine;

namespace Utility
{
    [Serializable]
    public class EtherExchangeItemClass
    {
        public GachaExchangeClass GachaExchangeClass;
        public ItemClass ItemClass;
        public Sprite Sprite;
        public SkilletherExchangelist SkilletherExchange;
    }
}
