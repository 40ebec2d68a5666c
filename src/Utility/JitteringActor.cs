/*
 * Shakes a RectTransform around defaultVec2 by tweening, 0.05 seconds per step, to each offset in
 * vec2List in a shuffled order. Each new step starts from the previous tween's completion callback
 * until isPlaying turns false. The shuffle is a permutation of indices 0 to 8, so vec2List needs
 * at least nine entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;

namespace Utility
{
    public class JitteringActor : MonoBehaviour
    {
        public RectTransform targettRect;
        public Vector2 defaultVec2; 
        List<int> data = new List<int>(){ 0, 1, 2, 3, 4, 5, 6, 7,8 };
        List<int> randomData = new List<int>();
        float speed = 0.05f;
        public int index;
        // 震動方向
        public List<Vector2> vec2List = new List<Vector2>();
        // 是否啟動震動
        public bool isPlaying;
        private int size = 3;


        // 重設震動單位（切換場景時記得重置
        public void Reset()
        {
            // Unlike DoPause, this clears isPlaying, so a later DoPlay does nothing until
            // PlayJittering is called.
            isPlaying = false;
            targettRect.DOKill(false);
            targettRect.transform.localPosition = defaultVec2;
        }
        // 暫停震動單位
        public void DoPause()
        {
            if (isPlaying)
            {
                // Killing without completing skips the onComplete callback, which ends the chain;
                // isPlaying stays true so DoPlay can restart it.
                targettRect.DOKill(false);
                targettRect.transform.localPosition = defaultVec2;
            }
        }
        // 播放震動單位
        public void DoPlay()
        {
            if (isPlaying)
                PlayJittering();
        }





        public void PlayJittering()
        {
            // 清除震動殘留值
            targettRect.DOKill(false);
            isPlaying = true; 

            // 產生亂數
            System.Random rng = new System.Random();
            randomData = data.OrderBy(x => rng.Next()).ToList(); 
            // 設定初始震動方向
            System.Random rand = new System.Random();
            index = rand.Next(0, 9);
            Jittering();
        }


        private void Jittering()
        {
            // 若結束震動
            if (!isPlaying)  return;
            float x = defaultVec2.x + vec2List[randomData[index]].x;
            float y = defaultVec2.y + vec2List[randomData[index]].y;
            // 以random 支  為位移方向
            targettRect.DOLocalMove(new Vector2(x, y), speed, snapping: false).onComplete = () =>
            {
                index++;
                // index walks 0 to 8 through randomData and then wraps to 0, so a start of 7
                // visits 7, 8, 0, 1 and so on.
                if (index > data.Count -1)
                    index = 0;
                // 繼續震動
                Jittering();
            };
        }
    }
}
