// Stand-in of Unity's SystemLanguage (the values the code uses).
namespace UnityEngine
{
    public enum SystemLanguage
    {
        Chinese = 6, English = 10, Japanese = 22, Korean = 23, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42
    }
}
