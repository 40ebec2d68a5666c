// Stand-in of Unity's IMaterialModifier (UI): changes the material a graphic renders with.
namespace UnityEngine.UI
{
    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }
}
