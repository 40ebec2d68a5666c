/*
 * Serializable record of one awarded prize: its type, target and amount.
 */
using System;
using Newtonsoft.Json;
using Utility.Singleton;

namespace Lobby
{
    [Serializable]
    public class InviteAward
    {
        public string PrizeType;

        public string TargetID;

        public long Amount;
    }
}
