using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>One character story chapter of a chapter|characterList answer, with its scenes.</summary>
    [Serializable]
    public class ChapterCharacterListData
    {
        public string ChapterCharacterKey;
        public bool IsDone;
        public List<SceneData> ChapterScenes = new List<SceneData>();
    }
}
