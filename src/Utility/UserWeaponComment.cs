/*
 * Same conversion for UserWeapon: the JObject becomes JSON text, which Unity's JsonUtility then
 * parses into the object.
 */
using UnityEngine;
using Utility.Singleton;
using Newtonsoft.Json.Linq;

namespace Utility
{
    public class UserWeaponComment : Singleton<UserWeaponComment>
    {
        public global::UserWeapon ProcessData(JObject data)
        {
            global::UserWeapon userWeapon = JsonUtility.FromJson<global::UserWeapon>(data.ToString());
            return userWeapon;
        }
    }
}
