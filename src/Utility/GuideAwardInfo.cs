/*
 * Serializable data holder pairing a prize type and target ID with an amount.
 */
using System;

namespace Utility
{
    [Serializable]
    public class GuideAwardInfo
    {
        public string PrizeType;
        public string TargetID;
        public long Amount;
    }
}
