/*
 * Reads the player's ticket and diamond balances from ItemTool, choosing the ticket item by the
 * pool type last passed to SetItemSprite.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility {
    public class GachaWalletActor : MonoBehaviour {
        private const string PoolTypeActivity="活動池";
        private const string PoolTypeGeneral="常駐池";
        long _money;
        string _poolType;

        public void InitializeUI () {
        }

        public long GetTicket () {
            // Before SetItemSprite is called, or for any other pool type, the ticket count is 0.
            if (_poolType==PoolTypeActivity) {
                return ItemTool.Inst.GetItem ("EventTicket", "0");
            }
            if (_poolType==PoolTypeGeneral) {
                return ItemTool.Inst.GetItem ("GeneralTicket", "0");
            }
            return 0;
        }

        public long GetMoney () {
            // The balance is the sum of two GammaCoin entries and is also stored in _money.
            var amount=ItemTool.Inst.GetItem ("GammaCoin", "1");
            var amount1=ItemTool.Inst.GetItem ("GammaCoin", "2");
            _money=amount+amount1;
            return _money;
        }

        /// <summary>
        /// 設定目前卡池類型，並依類型更新所在位置
        /// </summary>
        public void SetItemSprite (string poolType) {
            // Besides storing the type, this records the matching position in CacheData; other
            // types only update _poolType.
            _poolType=poolType;
            if (_poolType==PoolTypeActivity) {
                CacheData.Inst.SetNowPosition (NowPosition.GachaEvent);
            }
            if (_poolType==PoolTypeGeneral) {
                CacheData.Inst.SetNowPosition (NowPosition.GachaDefault);
            }
        }
    }
}
