/*
 * One character slot, flagged for the decomposition or the exchange list.
 */
namespace Utility
{
    [System.Serializable]
    public class EtherCharacterClass
    {
        public int CharacterID;
        
        public bool IsDecomposition;
    }
}
