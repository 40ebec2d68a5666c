/*
 * Shows the current round out of three as "Round N" text and turns on the img_RoundActive marker
 * under RoundProgressBar/RoundN while turning the others off. Awake looks up these children once
 * and sets round 1; later calls reuse the cached references and skip any child that was not found.
 */
using UnityEngine;
using UnityEngine.UI;
using Lobby;

namespace Utility
{
    public class ClubRaceGroupRoundDisplayController : MonoBehaviour
    {
        [Header("UI References")]
        private Text txt_Round;

        /// <summary>
        /// Three slots matching Round1 to Round3; a slot stays null when that child is absent.
        /// </summary>
        private GameObject[] roundIndicators = new GameObject[3];
        private GameObject[] roundActiveImages = new GameObject[3];

        /// <summary>
        /// Only valid UpdateRoundDisplay calls change it, so it stays within 1 to 3.
        /// </summary>
        private int currentRound = 1;

        void Awake()
        {
            InitializeUI();
        }

        void InitializeUI()
        {
            // txt_Round を取得
            txt_Round = transform.Find("txt_Round")?.GetComponent<Text>();

            // RoundProgressBar内のRound1-3を取得
            Transform roundProgressBar = transform.Find("RoundProgressBar");
            if (roundProgressBar != null)
            {
                for (int i = 0; i < 3; i++)
                {
                    roundIndicators[i] = roundProgressBar.Find($"Round{i + 1}")?.gameObject;

                    // img_RoundActiveを取得
                    if (roundIndicators[i] != null)
                    {
                        roundActiveImages[i] = roundIndicators[i].transform.Find("img_RoundActive")?.gameObject;

                    }
                }
            }

            // 初期状態を設定
            UpdateRoundDisplay(1);
        }

        /// <summary>
        /// ラウンド表示を更新する
        /// </summary>
        /// <param name="roundNumber">現在のラウンド番号（1, 2, 3）</param>
        public void UpdateRoundDisplay(int roundNumber)
        {
            // 無効なラウンド番号の場合は何もしない
            if (roundNumber < 1 || roundNumber > 3) return;

            // Out-of-range values return before this line, leaving the text, markers and
            // currentRound unchanged.
            currentRound = roundNumber;

            // テキストを更新
            if (txt_Round != null)
            {
                txt_Round.text = $"Round {currentRound}";
            }

            // ラウンドマーカーを更新
            for (int i = 0; i < roundActiveImages.Length; i++)
            {
                if (roundActiveImages[i] != null)
                {
                    // For round 2, index 1 is enabled and indices 0 and 2 are disabled.
                    roundActiveImages[i].SetActive(i == currentRound - 1);
                }
            }
        }

        /// <summary>
        /// ラウンドマーカーの表示/非表示を切り替える
        /// </summary>
        /// <param name="isVisible">表示するかどうか</param>
        public void SetRoundVisibility(bool isVisible)
        {
            // Hides the whole object rather than just the markers; currentRound is kept.
            gameObject.SetActive(isVisible);
        }

        /// <summary>
        /// ラウンド表示をリセット
        /// </summary>
        public void ResetRound()
        {
            UpdateRoundDisplay(1);
        }

        /// <summary>
        /// 現在のラウンド番号を取得
        /// </summary>
        /// <returns>現在のラウンド番号</returns>
        public int GetCurrentRound()
        {
            return currentRound;
        }
    }
}
