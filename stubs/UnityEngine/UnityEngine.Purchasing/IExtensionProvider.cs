// Stand-in of Unity IAP's IExtensionProvider: store extensions (the stand-in store has none).
namespace UnityEngine.Purchasing
{
    public interface IExtensionProvider
    {
        T GetExtension<T>() where T : IStoreExtension;
    }
}
