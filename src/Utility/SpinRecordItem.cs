/*
 * Fills one row of a spin history list with a name coloured by rarity, a count and a date string.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility {
    public class SpinRecordItem : MonoBehaviour {
        [SerializeField] Text txt_name;
        [SerializeField] Text txt_rarity;
        [SerializeField] Text txt_date;
        static readonly Color32 ColorR=new Color32 (0, 0, 0, 255);
        static readonly Color32 ColorSR=new Color32 (135, 0, 255, 255);
        static readonly Color32 ColorSSR=new Color32 (243, 134, 0, 255);

        public void Reset () {
            txt_name.text="";
            txt_rarity.text="";
            txt_date.text="";
        }

        public void SetData (string name, string rarity, int count, string date) {
            txt_name.text=name;
            // Unrecognised rarity strings fall back to the SSR colour.
            switch (rarity) {
                case "R":
                    txt_name.color=ColorR;
                    break;
                case "SR":
                    txt_name.color=ColorSR;
                    break;
                case "SSR":
                    txt_name.color=ColorSSR;
                    break;
                default:
                    txt_name.color=ColorSSR;
                    break;
            }
            // txt_rarity receives the count; the rarity string only sets the name colour.
            txt_rarity.text=string.Format ("{0}", count);
            txt_date.text=date;
        }
    }
}
