/*
 * Serializable holder of e, ErrString and an initially empty Utility.Player list.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class TableCardInfoPause
{
    public int e;
    public string ErrString = "";
    public List<Utility.Player> Players = new List<Utility.Player>();
}
