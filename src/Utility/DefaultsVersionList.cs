using System;

namespace Utility
{
    /// <summary>One default (starter) character of the character|defaultVersion answer.</summary>
    [Serializable]
    public class DefaultsVersionList
    {
        public int CharacterID;
    }
}
