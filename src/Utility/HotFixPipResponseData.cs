/*
 * Serializable response wrapping a nested VersionUpdateOptional of two bool flags; the static
 * using lets that nested type be named without qualification.
 */
using System;
using static Utility.HotFixPipResponseData;

namespace Utility
{
    /// <summary>
    /// HotFixPipResponseData
    /// </summary>
    [Serializable]
    public class HotFixPipResponseData : ResponseData
    {
        public VersionUpdateOptional data;
        [Serializable]
        public class VersionUpdateOptional
        {
            public bool OptionalApp;
            public bool OptionalGooglePlay;
        }
    }
}
