/*
 * Contract for listing and equipping academy titles, tracking the equipped title id and resetting
 * it.
 */
namespace Lobby
{
    public interface IAcademyTitleService
    {
        void QueryList(System.Action<AcademyTitleListReply> onReply);
        void Equip(int titleId, System.Action<AcademyTitleEquipReply> onReply);
        int EquippedTitleId { get; }
        void OnSelfEquipped(int titleId);
        void Reset();
    }
}
