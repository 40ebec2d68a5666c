/*
 * Fills one cell of a character scroll list. Initialize must run first: it wires the two click
 * handlers and hides the icon until a sprite arrives. ConfigureCell rebuilds the whole cell from
 * one CharacterClass. It checks ownership against the cached character list, then applies the
 * locked or owned visuals, the level frame, the icon, the tags and the favorite sprite in that
 * order. Tapping the star toggles the character in the shared favorites list and saves it. The
 * open animation waits a delay based on the cell's index, then pops the scale through DOTween.
 */
using System.Collections.Generic;
using DG.Tweening;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    public class CharacterItemActor : MonoBehaviour,ICell
    {
        private Utility.CharacterClass _info;
        [SerializeField] private Text TxtName;
        [SerializeField] private Text txt_Level;
        [SerializeField] private Text _txtPoint; 
        [SerializeField] private Image ImgIconPic;
        [SerializeField] private Image img_Frame;
        [SerializeField] private Image img_favorites;
        [SerializeField] private GameObject BtnCharacter;
        [SerializeField] private GameObject BtnFavorites;
        [SerializeField] private GameObject img_Lock;
        [SerializeField] private GameObject WinningStreak;
        [SerializeField] private Text txt_Winning;
        [SerializeField] private GameObject tagLayout;
        [SerializeField] private SpriteAtlas tagAtlas;
        
        [SerializeField] private List<Sprite> bg_sprites = new List<Sprite>();
        [SerializeField] private List<Sprite> favorites_sprites = new List<Sprite>();
            
        private readonly UnityEngine.Color32 HavingTxtColor = new UnityEngine.Color32(86,137,143,255);
        private readonly UnityEngine.Color32 LevelTxtColor = new UnityEngine.Color32(76,119,125,255);
        private readonly UnityEngine.Color32 LevelMaxTxtColor = new UnityEngine.Color32(160,122,34,255);
        private int _characterID;
        private bool _isFavorites;
        private bool _isLock;
        /// <summary>
        /// Upper level bounds of the three frame tiers: 1–4, 5–8 and 9–12.
        /// </summary>
        private const int LevelTier1Max = 4;
        private const int LevelTier2Max = 8;
        private const int LevelTier3Max = 12;
        private const float OpenScaleDelayPerIndex = 0.033f;
        private const float OpenScaleDuration = 0.165f;
        private const float OpenScalePeak = 1.15f;
        /// <summary>
        /// Rich text: a smaller "LV" followed by the level number.
        /// </summary>
        private const string LevelTextFormat = "<size=18>LV</size>{0}";
        
        private RectTransform _rect;
        [SerializeField] private GameObject _lockObj;
        [SerializeField] private GameObject _objScoreIcon;
        [SerializeField] private Image _imgLevelBg;
        [SerializeField] private Sprite _levelBgNormal;
        [SerializeField] private Sprite _levelBgMax;
        
        void Awake()
        {
            _rect = GetComponent<RectTransform>();
        }

        public void Initialize()
        {
            BtnCharacter.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickCharacterItem;
            BtnFavorites.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnClickFavorites;
            WinningStreak.SetActive(false);
            // Alpha is zero here, so the icon stays invisible until ApplyCharacterIcon's callback
            // sets a sprite and an opaque color.
            ImgIconPic.color = new Color(1, 1, 1, 0);
        }

        public void ConfigureCell(Utility.CharacterClass info, bool isOpenScaleAni = false, int spawnIndex = -1)
        {
            _info = info;
            _characterID = info.CHARACTERS_ID;
            _isFavorites = info.IsFavorites;
            
            // A negative score skips this write. For unowned characters, ApplyOwnedState blanks
            // the text in any case.
            if (info.Score >= 0)
            {
                _txtPoint.text = ScoreFormatter.Format(info.Score);
            }
            // The cell may be reused, so a pending delayed pop or a running tween from its
            // previous character is stopped and the cell is collapsed to scale zero first.
            ResetScaleAndKillTween();
            
            TxtName.text = LocalizationMGR.Inst.GetLocalizedString($"{info.CHARACTERS_NAME_ID}");
            
            ApplyIconPosition(_characterID);
            
            // Ownership comes from the cached character list, not from the info object; a match on
            // CharacterID counts as owned.
            var ownedInfo = CacheData.Inst.CharacterListInfo.Characters
                .Find(x => x.CharacterID == _characterID);
            var owned = ownedInfo != null;
            // This also sets _isLock, which ApplyTags reads below, so it must run before
            // ApplyTags.
            ApplyOwnedState(owned);
            
            if (owned)
            {
                // For locked characters the level text and frame are not rewritten; only their
                // visibility changes in ApplyOwnedState.
                ApplyLevelStyle(info.Level);
            }
            
            ApplyCharacterIcon(_characterID, owned);
            
            ApplyTags(_characterID, _isLock);
            
            ApplyFavoritesIcon(_isFavorites);
            
            // An explicit spawnIndex of zero or more wins; otherwise the index written by
            // CharacterSorter.GetCompleteList sets the stagger.
            PlayOpenScaleAnimation(isOpenScaleAni, spawnIndex >= 0 ? spawnIndex : info.Index);
        }
        
        private void OnClickCharacterItem()
        {
            var enableLabel = _info.ENABLED;
            // Only the two listed label values react. The first hides the lobby bottom bar and
            // opens the skill view for this character. The second fades in localized tip "54". Any
            // other value is ignored.
            switch (enableLabel)
            {
                case "啟用":
                    LobbyEvent.Trigger(LobbyEventType.HideLobbyBottom);
                    StudentSkillEvent.Trigger(StudentSkillEventType.Open, _characterID);

                    break;

                case "未啟用":
                    TipEvent.Trigger(TipEventType.Fade,
                        LocalizationMGR.Inst.GetLocalizedString("54"));
                    break;
            }
        }
        
        private void OnClickFavorites()
        {
            var list = UserEditorHandler.Inst.CharacterFavoritesList;
            // The local flag flips first, and the list is then made to match it. Adding checks
            // Contains, so repeated taps cannot add the id twice; removing an absent id has no
            // effect.
            _isFavorites = !_isFavorites;
            if (!_isFavorites)
            {
                list.Remove(_characterID);
            }
            else if (!list.Contains(_characterID))
            {
                list.Add(_characterID);
            }
            
            ApplyFavoritesIcon(_isFavorites);
            // The favorites change is saved after every toggle.
            UserEditorHandler.Inst.SaveEditor("Favorites");
        }
        
        private void ResetScaleAndKillTween()
        {
            // Cancels a WaitTime still queued by Invoke, so an old delay cannot start a pop after
            // reconfiguration.
            CancelInvoke(nameof(WaitTime));
            if (_rect != null)
            {
                _rect.DOKill();
                // The cell stays at scale zero until PlayOpenScaleAnimation either snaps it to one
                // or tweens it up.
                _rect.localScale = Vector3.zero;
            }
        }
        
        private void ApplyIconPosition(int characterId)
        {
        }
        
        private void ApplyOwnedState(bool owned)
        {
            _isLock = !owned;
            _imgLevelBg.gameObject.SetActive(owned);
            _objScoreIcon.SetActive(owned);
            img_favorites.gameObject.SetActive(owned);
            img_Lock.SetActive(!owned);
            _lockObj.SetActive(!owned);
            if (!owned)
            {
                _txtPoint.text = "";
            }
        }
        
        private void ApplyCharacterIcon(int characterId, bool owned)
        {
            var characterInfo = CharacterTable.Inst.FindDataByID(characterId);
            if (characterInfo == null || characterInfo.CHARACTERS_SKINS == null ||
                characterInfo.CHARACTERS_SKINS.Count == 0) return;

            ResourceService.Inst.GetSkinIconSprite(characterInfo.CHARACTERS_SKINS[0], (sprite) =>
            {
                // The sprite loads through a callback. This guard drops the result if the
                // component was destroyed or if the cell has since been configured for another
                // character.
                if (this == null || _characterID != characterId) return;
                ImgIconPic.sprite = sprite;
                // Locked characters get a gray tint. Either color is fully opaque, which undoes
                // the transparent color set in Initialize.
                ImgIconPic.color = owned ? UnityEngine.Color.white : UnityEngine.Color.gray;
            });
        }

        private void ApplyLevelStyle(int level)
        {
            txt_Level.text = string.Format(LevelTextFormat, level);
            // For example, level 6 falls in the second tier and uses bg_sprites[1]. Level 0,
            // negative levels and levels above 12 leave the frame sprite unchanged.
            if (level > 0 && level <= LevelTier1Max)
                img_Frame.sprite = bg_sprites[0];
            else if (level > LevelTier1Max && level <= LevelTier2Max)
                img_Frame.sprite = bg_sprites[1];
            else if (level > LevelTier2Max && level <= LevelTier3Max)
                img_Frame.sprite = bg_sprites[2];

            // Levels from 9 upward use the max level background and the gold text color, for
            // example level 9 or 12.
            var isTierMax = level > LevelTier2Max;
            _imgLevelBg.sprite = isTierMax ? _levelBgMax : _levelBgNormal;
            txt_Level.color = isTierMax ? LevelMaxTxtColor : LevelTxtColor;
        }

        private void ApplyFavoritesIcon(bool favorites)
        {
            // Index 1 is the favorite sprite and index 0 the normal one, so the list needs at
            // least two entries.
            img_favorites.sprite = favorites ? favorites_sprites[1] : favorites_sprites[0];
        }
        
        /// <summary>
        /// Each child of tagLayout is one slot. Slot i is shown only when the character has more
        /// than i tags, and its sprite is looked up in the atlas by the tag id's text. For example,
        /// with 3 slots and 2 tags, slots 0 and 1 are shown and slot 2 is hidden. Tags beyond the
        /// slot count are not shown.
        /// </summary>
        private void ApplyTags(int characterId, bool lockGray)
        {
            var characterInfo = CharacterTable.Inst.FindDataByID(characterId);
            var tagIDList = characterInfo?.TAG;
            var tagCount = tagLayout.transform.childCount;
            for (int i = 0; i < tagCount; i++)
            {
                var tagObj = tagLayout.transform.GetChild(i);
                bool showTag = tagIDList != null && i < tagIDList.Count;
                tagObj.gameObject.SetActive(showTag);

                if (showTag)
                {
                    var img = tagObj.GetComponent<Image>();
                    img.sprite = tagAtlas.GetSprite(tagIDList[i].ToString());
                    img.color = lockGray ? UnityEngine.Color.gray : UnityEngine.Color.white;
                }
            }
        }

        private void PlayOpenScaleAnimation(bool isOpenScaleAni, int index)
        {
            if (!isOpenScaleAni)
            {
                if (_rect != null)
                {
                    _rect.localScale = Vector3.one;
                }
                return;
            }

            // Each index adds 0.033 s: index 0 waits 0.033 s and index 9 waits 0.33 s, so cells
            // pop in one after another.
            var delay = (index + 1f) * OpenScaleDelayPerIndex;
            Invoke(nameof(WaitTime),delay);
        }
        
        private void WaitTime()
        {
            // Scales up to 1.15 over 0.165 s, then back to 1 over another 0.165 s, for about 0.33
            // s in total.
            _rect.DOScale(Vector3.one * OpenScalePeak, OpenScaleDuration)
                .OnComplete(() => { _rect.DOScale(Vector3.one, OpenScaleDuration); });
        }
    }
}
