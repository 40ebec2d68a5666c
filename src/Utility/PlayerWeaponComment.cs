/*
 * Turns a JObject into a PlayerWeapon by writing it out as JSON text and reading that back with
 * Unity's JsonUtility.
 */
using UnityEngine;
using Utility.Singleton;
using Newtonsoft.Json.Linq;

namespace Utility
{
    public class PlayerWeaponComment : Singleton<PlayerWeaponComment>
    {
        public global::PlayerWeapon ProcessData(JObject data)
        {
            global::PlayerWeapon playerWeapon = JsonUtility.FromJson<global::PlayerWeapon>(data.ToString());
            return playerWeapon;
        }
    }
}
