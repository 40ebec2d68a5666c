// Stand-in of Unity IAP's IPurchasingModule: a store module given to ConfigurationBuilder.
namespace UnityEngine.Purchasing
{
    public interface IPurchasingModule
    {
    }
}
