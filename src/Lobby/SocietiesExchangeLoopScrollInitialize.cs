/*
 * Sets up the recycled scroll list of exchange orders and passes data on to it. Initialize must
 * run before the other methods, because it creates the list controller they all call. On each
 * bind, the controller's callback re-runs the cell's Initialize, injects the current click and
 * coin callbacks, and then configures the cell with its order. Because these fields are read at
 * bind time, callbacks assigned after Initialize still reach cells bound later.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SuperScrollView;
using Utility.Other;

namespace Lobby
{
    public class SocietiesExchangeLoopScrollInitialize : MonoBehaviour
    {
        public GameObject ExchangeItem;
        public Transform ItemSpawnTarget;
        /// <summary>動作按鈕點擊回呼</summary>
        public System.Action<SocietiesExchangeInfo> OnActionClicked;
        public System.Func<SocietiesExchangeCoin> CoinProvider;

        private LoopScrollRect _loopScrollRect;
        private ScrollListController<SocietiesExchangeInfo, SocietiesExchangeItemActor> _list;

        /// <summary>初始化</summary>
        public void Initialize()
        {
            // Spawned cells default to this object's transform.
            if (ItemSpawnTarget == null) ItemSpawnTarget = transform;
            // Expects a LoopScrollRect on the same GameObject.
            _loopScrollRect = GetComponent<LoopScrollRect>();
            _list = new ScrollListController<SocietiesExchangeInfo, SocietiesExchangeItemActor>(
                _loopScrollRect, ExchangeItem,
                (item, data, idx) =>
                {
                    item.Initialize(_loopScrollRect);
                    item.OnActionCall = OnActionClicked;
                    item.CoinProvider = CoinProvider;
                    item.ConfigureCell(data, idx);
                },
                ItemSpawnTarget, 6);
        }

        /// <summary>設置列表資料</summary>
        public void SetListBank(List<SocietiesExchangeInfo> data)
        {
            _list.SetData(data);
        }

        /// <summary>重新填入</summary>
        public void RefillData()
        {
            _list.RefillData();
        }

        /// <summary>刷新</summary>
        public void RefrashData()
        {
            _list.RefreshData();
        }
    }
}
