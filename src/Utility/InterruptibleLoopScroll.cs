using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// 진행 중인 관성 스크롤을 외부에서 멈출 수 있는 세로 루프 스크롤 영역。
    /// </summary>
    public class InterruptibleLoopScroll : LoopVerticalScrollRect
    {
        /// <summary>
        /// 실행 중인 코루틴과 관성 이동을 멈추고, 이전 위치 데이터를 현재 상태로 맞춘다。
        /// </summary>
        public void CancelScroll()
        {
            // Coroutines stop first so none can restart motion after StopMovement.
            StopAllCoroutines();
            StopMovement();
            UpdatePrevData();
        }
    }
}
