// Stand-in of Unity Localization's LocalizedFont: a LocalizedAsset of a Font.
using System;

namespace UnityEngine.Localization
{
    [Serializable]
    public class LocalizedFont : LocalizedAsset<Font>
    {
    }
}
