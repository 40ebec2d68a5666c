/*
 * Bundles one gold exchange row with its item data, icon sprite and cached exchange-count record.
 */
using System;
using UnityEngine;

namespace Utility
{
    [Serializable]
    public class EtherExchangeGoldClass
    {
        public GachaExchangeClass GachaExchangeClass;
        public ItemClass ItemClass;
        public Sprite Sprite;
        public SkilletherExchangelist SkilletherExchange;
    }
}
