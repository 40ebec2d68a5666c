using Lobby;

namespace Utility
{
    // 皮肤「去获取」(GoAcquire) 行为；CharacterSkin/CharacterFightSkin/CharacterCollection/SkinGetEffect 共用。
    public enum SkinAcquireType
    {
        Owned,                     // 普通
        Shop,                      // 商店（购买设置页）
        ClubShop,                  // 社团商店（切 Club 商店页签）
        Navigation,                // 跳转指定界面
        None,                      // 隐藏,
        // Members its callers also use.
        Unknown
    }

    public enum SkinActionKind
    {
        Wear,
        Equipped,
        GoAcquire,
        NotOwned,
    }

    /// <summary>
    /// default(SkinAcquireInfo) has Type Owned (0), Navigation null and SourceTipId 0. None, not
    /// the default, is the hidden state.
    /// </summary>
    public struct SkinAcquireInfo
    {
        public SkinAcquireType     Type;
        public SocietiesShopTab    ClubShopTab;   // 社团商店分类
        public string              Navigation;    // 跳转模式（约定文本）
        public int                 SourceTipId;
    }
}
