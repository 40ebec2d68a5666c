/*
 * Shows a product's ItemPriceShow as text on this object, hiding the object when the value is 0 or
 * less.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class StoreOriginalPriceActor : MonoBehaviour
    {
        private Text txt_OriginalPrice;

        public void Initialize()
        {
            txt_OriginalPrice = gameObject.GetComponent<Text>();
            Reset();
        }

        public void Reset()
        {
            txt_OriginalPrice.text = "";
            txt_OriginalPrice.gameObject.SetActive(false);
        }

        public void SetOriginalPrice(ProductsInfo info)
        {
            // Reset first so a reused object showing a product without a price does not keep the
            // previous number.
            Reset();
            
            if (info.ItemPriceShow > 0)
            {
                txt_OriginalPrice.gameObject.SetActive(true);
                txt_OriginalPrice.text = $"{info.ItemPriceShow}";
            }
        }
    }
}
