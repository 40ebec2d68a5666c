/*
 * Shows which of three rounds is current, as a "Round N" label and one active marker per round.
 * Awake finds the label and the markers under RoundProgressBar and shows round 1, and other code
 * then sets the round or hides the whole object.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Singleton;
using Utility.Extensions;
using Cysharp.Threading.Tasks;
using DG.Tweening;

namespace Utility
{
    public class RoundDisplayController : MonoBehaviour
    {
        [Header("UI References")]
        private Text txt_Round;
        /// <summary>
        /// Entry i holds the Round{i+1} object and its img_RoundActive child.
        /// </summary>
        private GameObject[] roundIndicators = new GameObject[3];
        private GameObject[] roundActiveImages = new GameObject[3];
        /// <summary>
        /// 1-based round number, always 1 to 3.
        /// </summary>
        private int currentRound = 1;
        
        private void Awake()
        {
            // References are resolved here, so calls made before Awake find nothing to update.
            InitializeUI();
        }

        private void InitializeUI()
        {
            // Round表示テキスト
            txt_Round = transform.Find("txt_Round")?.GetComponent<Text>();

            // Round進捗インジケーター
            var roundProgressBar = transform.Find("RoundProgressBar");
            if (roundProgressBar != null)
            {
                for (int i = 0; i < 3; i++)
                {
                    // A missing Round object leaves both entries for that round null, and later
                    // updates skip it.
                    roundIndicators[i] = roundProgressBar.Find($"Round{i + 1}")?.gameObject;
                    if (roundIndicators[i] != null)
                    {
                        roundActiveImages[i] = roundIndicators[i].transform.Find("img_RoundActive")?.gameObject;
                    }
                }
            }

            // 初期表示設定
            UpdateRoundDisplay(1);
        }
        /// <summary>
        /// round表示を更新する（手動）
        /// </summary>
        /// <param name="roundNumber"></param>
        public void UpdateRoundDisplay(int roundNumber)
        {
            // 範囲チェック
            if (roundNumber < 1 || roundNumber > 3)
                return;

            // Rounds outside 1 to 3 are ignored and leave the current round unchanged.
            currentRound = roundNumber;

            // テキスト更新
            if (txt_Round != null)
            {
                txt_Round.text = $"Round {currentRound}";
            }

            // ラウンドマーカーを更新
            for (int i = 0; i < roundActiveImages.Length; i++)
            {
                if (roundActiveImages[i] != null)
                {
                    // Only the marker for the current round is active; round 2 activates index 1
                    // and hides indexes 0 and 2.
                    roundActiveImages[i].SetActive(i == currentRound - 1);
                }
            }
        }

        /// <summary>
        /// 表示・非表示
        /// </summary>
        /// <param name="isVisible"></param>
        public void SetRoundVisibility(bool isVisible)
        {
            // Hides the GameObject itself, including the label and all markers.
            gameObject.SetActive(isVisible);
        }

        /// <summary>
        /// Round表示のリセット（対戦相手変更時用）
        /// </summary>
        public void ResetRound()
        {
            // Same as UpdateRoundDisplay(1), which always passes the range check.
            UpdateRoundDisplay(1);
        }

        /// <summary>
        /// 現在のRound取得
        /// </summary>
        public int GetCurrentRound()
        {
            return currentRound;
        }
    }
}
