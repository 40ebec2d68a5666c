/*
 * Demo that fills a RecycleView with ListCount cells and labels each cell with its index.
 */
using UnityEngine;
using UnityEngine.UI;


namespace Utility
{
    public class RecycleViewTest : MonoBehaviour
    {
        public int ListCount = 1000;
        public RecycleView RecycleScrollView;

        void Start()
        {
            StartScrollView();
        }

        /// <summary>
        /// 配置需顯示的Cell
        /// </summary>
        public void StartScrollView()
        {
            // The cell callback has to be registered before ShowList asks for cells.
            RecycleScrollView.Init(NormalCallBack);
            RecycleScrollView.ShowList(ListCount);
        }

        /// <summary>
        /// 每個cell的index回調
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="index"></param>
        private void NormalCallBack(GameObject cell, int index)
        {
            // Each cell must have a child named txt_Number with a Text component, or this line
            // throws.
            cell.transform.Find("txt_Number").GetComponent<Text>().text = index.ToString();
        }

    }

}
