/*
 * Serializable row holding one content string, shown by InfoItemActor and stored by InfoListBank.
 */
using System;

[Serializable]
public class TestInfo
{
    public string content;
}
