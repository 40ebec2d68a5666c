/*
 * Serializable data holder with e, Type, TimeDuration and an empty ErrString.
 */
using System;

[Serializable]
public class PlayerWeapon
{
    public int e;
    public int Type;
    public float TimeDuration;
    public string ErrString = "";
}
