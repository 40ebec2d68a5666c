/*
 * Scroll-list cell that shows one TestInfo's content in ContentText; Initialize does nothing.
 */
using UnityEngine;
using PolyAndCode.UI;
using UnityEngine.UI;


public class InfoItemActor : MonoBehaviour, ICell
{
    public Text ContentText;
    public void Initialize(LoopScrollRect parentScrollRect)
    {
    }
    
    public void ConfigureCell(TestInfo contactInfo, int cellIndex)
    {
        ContentText.text = contactInfo.content;
    }
}
