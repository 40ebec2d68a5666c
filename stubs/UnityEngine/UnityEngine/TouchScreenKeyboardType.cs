// Stand-in of Unity's TouchScreenKeyboardType enum.
namespace UnityEngine
{
    public enum TouchScreenKeyboardType
    {
        Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress,
    }
}
