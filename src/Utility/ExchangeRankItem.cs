/*
 * Shows one exchange offer: title, price, icon, rarity backplate and a count, greyed with a
 * sold-out mark when the count reaches the limit. SetData looks everything up in ItemTable and
 * SkillTable from the row's ITEM_NAME. A click raises OnExchangeTarget with the row, which
 * CanvasGachaExchangeCount uses to open its quantity popup. ExchangeRankCell calls Initialize
 * once, then Reset and SetData as cells are reused.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class ExchangeRankItem : MonoBehaviour
    {
        //名稱
        [SerializeField]
        private Text txt_Title;
        //價錢
        [SerializeField]
        private Text txt_Price;
        //剩餘數
        [SerializeField]
        private Text txt_Count;
        //Icon
        [SerializeField]
        private Image img_Icon;
        //商品背板
        [SerializeField]
        private Image img_Background;
        //背板-Icon
        [SerializeField]
        private Image img_shop_commodity;
        //Icon底板
        [SerializeField]
        private Image img_commodity_field;
        //Price提示
        [SerializeField]
        private Image img_item_ticket;
        //按鈕
        [SerializeField]
        private Button btn_Click;
        //R背板
        [SerializeField]
        private Sprite sprite_r;
        //SR背板
        [SerializeField]
        private Sprite sprite_sr;
        //SSR背板
        [SerializeField]
        private Sprite sprite_ssr;
        //rect高度Item
        [SerializeField]
        private RectTransform Layout;
        //賣完
        [SerializeField]
        private GameObject SoldOut;
        //解鎖旗幟
        [SerializeField]
        private GameObject Unlock;
        //灰
        private Color _gray = Color.gray;
        //白
        private Color _white = Color.white;
        //黑
        private Color _black = Color.black;
        //需求資料
        private GachaExchangeClass _gachaExchangeData;
        public void Initialize()
        {
            // Each call adds another listener, so a second call would run OnClick twice per click;
            // ExchangeRankCell guards this with its _isInitialized flag.
            btn_Click.onClick.AddListener(OnClick);
        }
        //設置資料
        public void SetData(GachaExchangeClass data)
        {
            _gachaExchangeData = data;
            var icon = ItemTable.Inst.FindDataByName(data.ITEM_NAME).ICON;
            var title = LocalizationMGR.Inst.GetLocalizedString(ItemTable.Inst.FindDataByName(data.ITEM_NAME).MESSAGE_ID ?? "");
            var price = $"{data.EXCHANGE_PRICE}";
            // The first '-' segment of TARGET_ID is the skill ID, used both for rarity and for the
            // skill icon.
            var targetID = ItemTable.Inst.FindDataByName(data.ITEM_NAME).TARGET_ID.Split('-');
            var id = 0;
            if (targetID.Length != 0)
            {
                id = int.Parse(targetID[0]);
            }
            var skillData = SkillTable.Inst.FindDataByID(id);
            if (skillData != null)
            {
                // Unknown rarities, or a missing skill, keep the previous backplate sprite.
                switch (skillData.RARITY)
                {
                    case "R":
                        img_shop_commodity.sprite = sprite_r;
                        break;
                    case "SR":
                        img_shop_commodity.sprite = sprite_sr;
                        break;
                    case "SSR":
                        img_shop_commodity.sprite = sprite_ssr;
                        break;
                }
            }
            if (ItemTable.Inst.FindDataByName(data.ITEM_NAME).PRIZE_TYPE == "SkillCurrency")
            {
                ResourceService.Inst.GetSkillIconByID(data.CHARACTER_ID, id, (sprite) =>
                {
                    // The sprite may arrive after this item was destroyed or given another row. It
                    // is applied only if the object still exists and still holds the same data.
                    if (this != null && _gachaExchangeData == data)
                    {
                        img_Icon.sprite = sprite;
                    }
                    return;
                });

            }
            else
            {
                img_Icon.sprite = ResourceService.Inst.GetItem(icon);
            }
            txt_Title.text = title;
            txt_Price.text = price;
            // ResetTime 0 with EXCHANGE_COUNT 0 shows ∞ and is never sold out. Otherwise, e.g.
            // GetCount 5 of 5 shows "5/5" with the sold-out mark and grey colors.
            if (_gachaExchangeData.ResetTime == 0 && _gachaExchangeData.EXCHANGE_COUNT == 0)
            {
                txt_Count.text = "∞";
                SoldOut.SetActive(false);
                SetColor(_white);
            }
            else
            {
                txt_Count.text = $"{_gachaExchangeData.GetCount}/{_gachaExchangeData.EXCHANGE_COUNT}";
                if (_gachaExchangeData.GetCount >= _gachaExchangeData.EXCHANGE_COUNT)
                {
                    SoldOut.SetActive(true);
                    SetColor(_gray);
                }
                else
                {
                    SoldOut.SetActive(false);
                    SetColor(_white);
                }
            }
            // Reactivates the item that Reset hid, then re-lays out its own Layout.
            gameObject.SetActive(true);
            LayoutRebuilder.ForceRebuildLayoutImmediate(Layout);

        }
        //點擊時丟出事件交換
        public void OnClick()
        {
            // Clicks on rows marked IsUpperLimit do nothing.
            if (!_gachaExchangeData.IsUpperLimit)
            {
                GachaEvent.Trigger(GachaEventType.OnExchangeTarget, null, null, null, 0, null, null, _gachaExchangeData, null, 0, 0, null);
            }
        }
        //重置
        public void Reset()
        {
            gameObject.SetActive(false);
        }
        private void SetColor(Color color)
        {
            img_Background.color = color;
            // Title and price turn black only for white; grey leaves them in their last color, so
            // only the counter and images dim.
            if (color == _white)
            {
                txt_Title.color = _black;
                txt_Price.color = _black;
            }
            txt_Count.color = color;
            img_shop_commodity.color = color;
            img_commodity_field.color = color;
            img_item_ticket.color = color;
            img_Icon.color = color;
        }
    }
}
