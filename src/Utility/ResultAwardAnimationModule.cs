/*
 * Runs the award screen's entrance. Initialization looks up the title and the content container
 * and shrinks the title to zero scale. PlayAnimation then scales the title back to full size and,
 * once that tween completes, waits briefly and tells each ResultAwardItem under the content to pop
 * in. Initialization must run before PlayAnimation, because both the fields and the starting zero
 * scale come from it.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using QUAMEDOR;
using UnityEngine;
using Utility.Other;

namespace Utility
{
    /// <summary>
    /// 獎勵動畫模組
    /// </summary>
    public class ResultAwardAnimationModule : CharacterModule
    {
        #region 常數定義

        /// <summary> 標題縮放動畫持續時間 </summary>
        private const float ANIMATE_DURATION = 0.2f;

        /// <summary> 項目進場動畫延遲 </summary>
        private const int ANIMATE_DELAY_MS = 200;

        #endregion

        #region 私有字段

        private RectTransform _objTitle;
        private RectTransform _content;

        #endregion

        #region 公共方法

        /// <summary>
        /// 播放獎勵動畫
        /// </summary>
        public void PlayAnimation()
        {
            // SetLink ties the tween to this GameObject, so DOTween stops it along with the
            // object; the item pop-in is started only from onComplete.
            _objTitle.DOScale(Vector3.one, ANIMATE_DURATION)
                .SetLink(gameObject)
                .onComplete = () =>
                {
                    PlayItemsPopInAsync().Forget();
                };
        }

        /// <summary>
        /// 初始化模組
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
            // Reset must follow InitializeUI, because it writes to _objTitle, which is only
            // assigned there.
            Reset();
        }

        #endregion

        #region 私有方法

        /// <summary> 初始化 UI 引用 </summary>
        private void InitializeUI()
        {
            _objTitle = Utilities.Select(RootTransformCache, transform, "obj_title").GetComponent<RectTransform>();
            _content = Utilities.Select(RootTransformCache, transform, "Content").GetComponent<RectTransform>();
        }

        private void Reset()
        {
            _objTitle.localScale = Vector3.zero;
        }

        /// <summary> 項目依序彈出動畫 </summary>
        private async UniTaskVoid PlayItemsPopInAsync()
        {
            // Destroying this object cancels the wait, which ends the method before any item is
            // touched.
            await UniTask.Delay(ANIMATE_DELAY_MS, cancellationToken: this.GetCancellationTokenOnDestroy());

            // Passing true includes inactive children; each item gets its position in the found
            // order, e.g. the third item found is given 2.
            var items = _content.GetComponentsInChildren<ResultAwardItem>(true);
            for (int i = 0; i < items.Length; i++)
            {
                items[i].PopIn(i).Forget();
            }
        }

        #endregion
    }
}
