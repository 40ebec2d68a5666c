/*
 * Returns hit animation names: GetPowerfulStrike always gives "hit_massive" and GetNormalStrike
 * always gives "hit_small", whatever skill ID is passed.
 */
using UnityEngine;

namespace Utility
{
    public class PowerfulStrikeActor : MonoBehaviour
    {
        private const string AnimHitMassive = "hit_massive";
        private const string AnimHitSmall = "hit_small";

        public string GetPowerfulStrike(int skillID)
        {
            var animationName = AnimHitMassive;

            return animationName;
        }

        public string GetNormalStrike(int skillID)
        {
            var animationName = AnimHitSmall;
            
            return animationName;
        }
    }
}
