/*
 * Routes debuff updates to position-state actors: mode 9 goes to the indexed child of the sibling
 * posStatePoolBreak container resolved in Start, and any other mode to the indexed PosStateActor
 * from Character.FindModules.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.Other;

namespace Utility
{
  public class PosStateCharacter : CharacterModule
  {
    private GameObject _posStatePoolBreak;
    protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

    protected override void Start()
    {
      _posStatePoolBreak = Utilities.Select(RootTransformCache, transform.parent, "posStatePoolBreak");
    }

    public void SetCardDebuff(int index, int mode, int buffID)
    {
      if (mode == 9)
      {
        _posStatePoolBreak.transform.GetChild(index).GetComponent<PosStateActor>().SetCardDebuff(mode, buffID);
      }
      else
      {
        Character.FindModules<PosStateActor>()[index].SetCardDebuff(mode, buffID);
      }
    }
  }
}
