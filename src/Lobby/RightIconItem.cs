/*
 * Drives one pooled cell of the right-side icon list. ConfigureCell picks the icon sprite from the
 * atlas by the prefix plus the row's name and shows or hides the red dot. A click passes the bound
 * row and the cell's transform to the callback set through RegisterEvent.
 */
using PolyAndCode.UI;
using System;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.UI;

namespace Lobby
{
    public class RightIconItem : MonoBehaviour, ICell
    {
        [SerializeField] private Image _imgButton;
        [SerializeField] private GameObject _imgRedPoint;
        /// <summary>
        /// Sprites are looked up by name at run time, so a new icon only needs a matching sprite in
        /// this atlas.
        /// </summary>
        [SerializeField] private SpriteAtlas _buttonSprites; //不使用script內靜態表格形式，可以方便美術自行增加

        private const string SPRITE_NAME_PREFIX = "home_right_icon_"; //sprite名稱前綴名

        public Action<MenuListInfo, Transform> ShowDetailCallBack;
        public string CurrentName;
        public MenuListInfo ListInfo;

        public void Initialize()
        {
            // Assigning OnClickCall replaces the handler instead of adding one, so calling this on
            // every data refresh does not stack clicks.
            transform.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClick;
        }

        public void ConfigureCell(MenuListInfo data, int cellIndex)
        {
            ListInfo = data;
            CurrentName = data.btnName;
            // For example, btnName "mail" looks up the sprite "home_right_icon_mail".
            _imgButton.sprite = _buttonSprites.GetSprite($"{SPRITE_NAME_PREFIX}{data.btnName}");
            _imgRedPoint.SetActive(data.IsOpenRedPoint);
        }

        public void RegisterEvent(Action<MenuListInfo, Transform> detail)
        {
            // Replaces any earlier callback. Recycled cells get the current one each time the list
            // provides data.
            ShowDetailCallBack = detail;
        }

        private void OnClick()
        {
            ShowDetailCallBack?.Invoke(ListInfo, transform);
        }
    }
}
