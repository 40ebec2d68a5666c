/*
 * Serializable request whose ClubPlanUpLvIDs default to 1, 2, 3, 4, 5.
 */
using System;

namespace Utility
{
    [Serializable]
    public class SpecListRequestData
    {
        public int[] ClubPlanUpLvIDs = new int[5] { 1, 2, 3, 4, 5 };
    }
}
