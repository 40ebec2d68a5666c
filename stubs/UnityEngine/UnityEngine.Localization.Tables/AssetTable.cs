// Stand-in of Unity Localization's AssetTable: a table's assets in one locale, loaded through Addressables by entry key
// (so a blank placeholder where no asset is held).
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Tables
{
    public class AssetTable : ScriptableObject
    {
        public string TableCollectionName { get; set; }
        public LocaleIdentifier LocaleIdentifier { get; set; }

        public AsyncOperationHandle<TObject> GetAssetAsync<TObject>(string key) where TObject : Object
        {
            if (string.IsNullOrEmpty(key)) throw new InvalidKeyException(key, typeof(TObject));
            return Addressables.LoadAssetAsync<TObject>(key);
        }
    }
}
