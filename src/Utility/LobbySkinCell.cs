/*
 * Toggles a lobby cell's selection by showing the marker object and swapping the background
 * between the list's first sprite (unselected) and second sprite (selected).
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    public class LobbySkinCell : MonoBehaviour
    {
        [SerializeField] private GameObject _imgSelect = default;
        [SerializeField] private Image _imgBackground = default;
        [SerializeField] private List<Sprite> _spritesBackgroundLobby = new List<Sprite>();

        public void Select(bool select)
        {
            _imgSelect.SetActive(select);
            _imgBackground.sprite = select ? _spritesBackgroundLobby[1] : _spritesBackgroundLobby[0];
        }
    }
}
