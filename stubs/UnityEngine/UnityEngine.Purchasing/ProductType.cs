// Stand-in of Unity IAP's ProductType: the kind of a product.
namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        Consumable,
        NonConsumable,
        Subscription
    }
}
