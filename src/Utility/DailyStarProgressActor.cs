/*
 * Shows one star marker bound to a daily mission. Show sets its win label and gray idle look, Hide
 * unbinds and deactivates it, and CompleteProgress switches to the claimed look only when the
 * bound mission is Geted.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class DailyStarProgressActor : MonoBehaviour {
        private const string IMG_ON_NAME = "img_on";
        private const string TXT_WIN_NAME = "txt_win";
        private const string LOC_KEY_WIN_LABEL = "7229";
        private const string WIN_LABEL_FALLBACK = "{0}勝"; // {0} = AchievedQuantity; shown only if loc key is missing

        private Image _imgIdle;
        private GameObject _imgClaim;
        private Text _txtWin;
        private FightingDailyMissionsInfo _data;

        public void InitializeUI() {
            _imgIdle = GetComponent<Image>();
            // img_on must exist, while txt_win is optional and skipped by Show when absent.
            _imgClaim = transform.Find(IMG_ON_NAME).gameObject;
            _txtWin = transform.Find(TXT_WIN_NAME)?.GetComponent<Text>();
            ResetActor();
        }

        public void ResetActor() {
            _imgIdle.color = Color.gray;
            _imgClaim.SetActive(false);
        }

        public void Show(FightingDailyMissionsInfo data) {
            _data = data;
            if (_txtWin != null) _txtWin.text = string.Format(WinLabelFormat(), data.AchievedQuantity);
            // ResetActor runs on every Show, so a star claimed earlier returns to the gray idle
            // look when rebound.
            ResetActor();
            gameObject.SetActive(true);
        }

        private static string WinLabelFormat() {
            string fmt = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LOC_KEY_WIN_LABEL);
            return string.IsNullOrEmpty(fmt) ? WIN_LABEL_FALLBACK : fmt;
        }

        public void Hide() {
            _data = null;
            gameObject.SetActive(false);
        }

        public void CompleteProgress() {
            // Unbound stars, hidden by SetData, ignore completion.
            if (_data == null) return;

            if (_data.Geted) {
                ShowClaim();
            }
        }

        private void ShowClaim() {
            // The idle image is made fully transparent rather than disabled, leaving the img_on
            // child to show the claimed state.
            _imgIdle.color = new Color(1, 1, 1, 0);
            _imgClaim.SetActive(true);
        }
    }
}
