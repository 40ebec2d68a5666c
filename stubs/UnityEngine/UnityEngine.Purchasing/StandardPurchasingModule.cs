// Stand-in of Unity IAP's StandardPurchasingModule: the default store module.
namespace UnityEngine.Purchasing
{
    public class StandardPurchasingModule : IPurchasingModule
    {
        private static readonly StandardPurchasingModule s_Instance = new StandardPurchasingModule();

        public static StandardPurchasingModule Instance() => s_Instance;
    }
}
