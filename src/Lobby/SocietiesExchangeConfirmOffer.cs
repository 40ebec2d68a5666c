/*
 * One offered skill in an exchange confirmation: its ID, owned amount and pieces.
 */
using UnityEngine.UI;

namespace Lobby
{
    public class SocietiesExchangeConfirmOffer
    {
        public long SkillID;
        public long Owned;
        public int Pieces;
    }
}
