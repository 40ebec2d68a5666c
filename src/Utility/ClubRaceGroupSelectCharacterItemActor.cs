/*
 * One list cell for the club race group character picker. ConfigureCell fills it from a
 * CharacterClass, and SetItemData fills it or clears it by ID. Configuration first decides
 * ownership from the cached character list, then sets the lock colours, level frame, icon, tags,
 * score text and selected mark, and finally plays or skips a delayed pop-in scale. Icons load
 * asynchronously, and each callback checks that the pooled cell still shows the same character. A
 * click sends a LobbyCharacterEvent or a tip, depending on the selected mark and the table's
 * ENABLED value. A selected cell shows a looping green colour flash that stops on deselect or
 * disable.
 */
using DG.Tweening;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using System.Collections.Generic;
using Utility.Extensions;
using Utility.Localization;

namespace Utility
{
    public class ClubRaceGroupSelectCharacterItemActor : MonoBehaviour, ICell
    {
        public static bool IsEmbeddedMode { get; set; } = false;

        private CharacterClass info;

        [Header("UI")]
        public Text TxtName;
        public Text txt_Level;
        public Image ImgIconPic;
        public Image img_Frame;
        public GameObject BtnCharacter;
        public GameObject WinningStreak;
        public Text txt_Winning;
        public GameObject tagLayout;
        public GameObject IsSelect;
        public Text txt_Score;

        private int characterID;
        private bool isFavorites;
        private bool isLock;
        private bool isAlreadySelected;
        private int currentSelectingSlot;
        private RectTransform _rect;
        private Text _txtSelectTitle;
        private Image _imgSelectIcon;
        /// <summary>
        /// Looping colour tween of the selected mark. At most one runs at a time, because
        /// StartSelectFlash kills any previous tween and StopSelectFlash clears the field.
        /// </summary>
        private Tween _selectFlashTween;
        private const string SelectTitleKey = "8204";
        private const float SelectFlashDuration = 0.5f;

        [Header("Assets")]
        public SpriteAtlas tagAtlas;
        public List<Sprite> bg_sprites = new List<Sprite>();

        /// <summary>
        /// HavingTxtColor colours the names of owned characters, and unowned names use gray
        /// instead. The three level colours pair with the three frame bands chosen in
        /// ApplyLevelStyle.
        /// </summary>
        private readonly Color32 HavingTxtColor = new Color32(86, 137, 143, 255);
        private readonly Color32 Level1TxtColor = new Color32(205, 255, 247, 255);
        private readonly Color32 Level2TxtColor = new Color32(236, 214, 255, 255);
        private readonly Color32 Level3TxtColor = new Color32(255, 234, 154, 255);
        private const string KeyClubMaxLv = "31848";
        private const string FallbackClubMaxLv = "社團戰滿等";
        /// <summary>
        /// Parsed once for the type. A hex string that fails to parse yields white.
        /// </summary>
        private static readonly Color SelectColorA = ParseColor("#84FD6E");
        private static readonly Color SelectColorB = ParseColor("#B5FFA8");
        /// <summary>
        /// Set only when ScrollFadeController.ApplyTo reports success, so the fade is attached at
        /// most once per instance.
        /// </summary>
        private bool _scrollFadeApplied;

        public int CharacterID => characterID;
        public bool IsAlreadySelected => isAlreadySelected;

        /// <summary>
        /// Lets the list UI mark or clear this cell without a full reconfigure.
        /// </summary>
        public void SetAlreadySelected(bool selected)
        {
            isAlreadySelected = selected;
            ApplySelectState(selected);
        }

        private void Awake()
        {
            _rect = GetComponent<RectTransform>();
        }

        /// <summary>
        /// Pooled cells are deactivated rather than destroyed, so the endless flash loop has to be
        /// killed here.
        /// </summary>
        private void OnDisable()
        {
            StopSelectFlash();
        }

        /// <summary>
        /// Called once when the pool creates the instance. The click handler is assigned again in
        /// every ConfigureCell.
        /// </summary>
        public void Initialize()
        {
            BtnCharacter.GetOrAddComponent<UI.ClickEvent>().OnClickCall = OnClickCharacterItem;
            WinningStreak.SetActive(false);
            ApplySelectState(false);
        }

        /// <summary>
        /// A zero ID clears the cell and leaves it unselected. A non-zero ID found in
        /// CharacterTable is configured with no animation and no selection, using the slot stored
        /// from the last ConfigureCell. An ID not in the table leaves the cell unchanged.
        /// </summary>
        public void SetItemData(int characterId)
        {
            ApplyScrollFade();

            if (characterId != 0)
            {
                var characterData = Singleton.Singleton<CharacterTable>.Inst.FindDataByID(characterId);
                if (characterData != null)
                {
                    ConfigureCell(characterData, false, null, currentSelectingSlot);
                }
            }
            else
            {
                TxtName.text = string.Empty;
                txt_Level.text = string.Empty;
                ImgIconPic.gameObject.SetActive(false);
                img_Frame.sprite = bg_sprites[0];
                txt_Score.text = string.Empty;
                foreach (Transform tagChild in tagLayout.transform) tagChild.gameObject.SetActive(false);
                // A null info makes OnClickCharacterItem return at once.
                info = null;
                characterID = 0;
                isAlreadySelected = false;
                ApplySelectState(false);
            }
        }

        /// <summary>
        /// Runs after Awake, because the scale reset and the animation use the cached
        /// RectTransform. The steps depend on their order: ApplyOwnedState sets isLock before
        /// ApplyTags reads it to grey the tags, and the scale drops to zero before
        /// PlayOpenScaleAnimation restores or animates it.
        /// </summary>
        public void ConfigureCell(CharacterClass info, bool isOpenScaleAni = false
            , int[] selectedCharacterIDs = null, int currentSelectingSlot = 0)
        {
            ApplyScrollFade();

            this.info = info;
            this.characterID = info.CHARACTERS_ID;
            this.isFavorites = info.IsFavorites;
            this.currentSelectingSlot = currentSelectingSlot;
            ImgIconPic.gameObject.SetActive(true);

            // 檢查此角色是否已被選中
            isAlreadySelected = false;
            if (selectedCharacterIDs != null)
            {
                foreach (var id in selectedCharacterIDs)
                {
                    if (id == characterID)
                    {
                        isAlreadySelected = true;
                        break;
                    }
                }
            }

            BtnCharacter.GetOrAddComponent<UI.ClickEvent>().OnClickCall = OnClickCharacterItem;
            ResetScaleAndKillTween();
            TxtName.text = Singleton.MonoSingleton<LocalizationMGR>.Inst
                .GetLocalizedString($"{info.CHARACTERS_NAME_ID}");
            ApplyIconPosition(characterID);
            // Ownership comes from the cached list, not from info.Have, and this lookup assumes
            // that list is not null.
            var isOwned = Singleton.Singleton<CacheData>.Inst.CharacterListInfo.Characters
                .Find(x => x.CharacterID == characterID) != null;
            ApplyOwnedState(isOwned);
            ApplyScore();

            if (isOwned)
            {
                // The displayed level prefers the level table's FindMaxLevel result. Only a result
                // of zero or below falls back to the level copied onto info. Example: FindMaxLevel
                // returns 10, so the cell shows Lv.10 with the third frame even when info.Level is
                // 3.
                var ownedLevel = Singleton.Singleton<CharacterLevelTable>.Inst.FindMaxLevel(characterID);
                ApplyLevelStyle(ownedLevel > 0 ? ownedLevel : info.Level);
                ApplyOwnedIcon(ResolveDefaultSkinID(info));
            }
            else
            {
                ApplyLockedIcon(characterID);
            }

            ApplyTags(characterID, isLock);
            ApplySelectState(isAlreadySelected);

            PlayOpenScaleAnimation(isOpenScaleAni, index: info.Index);
        }

        /// <summary>
        /// Clicking a selected cell sends SelectCharacterForMatch with its own ID, the same event
        /// used to pick it. Only the sound name differs between the two cases. An unselected cell
        /// acts on the table's ENABLED value: "啟用" sends the event, "未啟用" fades a localized tip,
        /// and any other value does nothing.
        /// </summary>
        public void OnClickCharacterItem()
        {
            // An empty cell has no character to select.
            if (info == null) return;

            SoundEvent.Trigger(SoundEventType.Play
            , SceneType.Global
            , SoundStateType.UICharacterSelectStage
            , isAlreadySelected ? "unselect_button" : "select_button");

            // --- 已選中 → 取消選取 ---
            if (isAlreadySelected)
            {
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SelectCharacterForMatch, characterID: CharacterID);
                return;
            }

            switch (info.ENABLED)
            {
                case "啟用":
                    // 選擇要進隊伍的角色
                    LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SelectCharacterForMatch, characterID: CharacterID);
                    return;
                case "未啟用":
                    TipEvent.Trigger(TipEventType.Fade
                        , Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("54"));
                    return;
                case "隱藏":
                default:
                    return;
            }
        }

        /// <summary>
        /// Looks for the nearest ScrollRect ancestor, including inactive ones. While the cell has
        /// no such ancestor it does nothing, and it tries again on each later configure.
        /// </summary>
        private void ApplyScrollFade()
        {
            if (_scrollFadeApplied)
                return;

            var scrollRect = GetComponentInParent<ScrollRect>(true);
            if (scrollRect == null)
                return;

            _scrollFadeApplied = Lobby.ScrollFadeController.ApplyTo(scrollRect.viewport, this);
        }

        /// <summary>
        /// Kills any DOTween running on the RectTransform and collapses the cell to zero scale, so
        /// a half-played pop-in from an earlier use cannot continue.
        /// </summary>
        private void ResetScaleAndKillTween()
        {
            if (_rect != null)
            {
                _rect.DOKill();
                _rect.localScale = Vector3.zero;
            }
        }

        private void ApplyIconPosition(int characterId)
        {
        }

        /// <summary>
        /// An unowned character counts as locked. ApplyTags reads isLock later to grey the tags.
        /// </summary>
        private void ApplyOwnedState(bool owned)
        {
            isLock = !owned;
            txt_Level.gameObject.SetActive(owned);
            img_Frame.color = owned ? Color.white : Color.gray;
            TxtName.color = owned ? HavingTxtColor : Color.gray;
        }

        private static int ResolveDefaultSkinID(CharacterClass data)
        {
            if (data == null || data.CHARACTERS_SKINS == null || data.CHARACTERS_SKINS.Count == 0)
                return 0;
            return data.CHARACTERS_SKINS[0];
        }

        /// <summary>
        /// The character ID is captured when the request is made. If the cell is reconfigured
        /// before the sprite arrives, the late callback is ignored. The icon stays disabled until
        /// the callback runs, and stays hidden if the loaded sprite is null.
        /// </summary>
        private void ApplyOwnedIcon(int skinID)
        {
            int requestCharacterID = characterID;
            ImgIconPic.sprite = null;
            ImgIconPic.enabled = false;
            Singleton.Singleton<ResourceService>.Inst.GetSkinIconSprite(skinID, sprite =>
            {
                if (ImgIconPic == null || characterID != requestCharacterID) return;
                ImgIconPic.sprite = sprite;
                ImgIconPic.color = Color.white;
                ImgIconPic.enabled = sprite != null;
            });
        }

        /// <summary>
        /// Uses the same stale-callback guard as the owned icon, but tints the icon gray. With a
        /// default skin ID of 0 nothing is requested, and only the gray tint is applied to whatever
        /// sprite the image already holds.
        /// </summary>
        private void ApplyLockedIcon(int characterId)
        {
            var characterData = Singleton.Singleton<CharacterTable>.Inst.FindDataByID(characterId);
            int skinID = ResolveDefaultSkinID(characterData);
            if (skinID != 0)
            {
                int requestCharacterID = characterID;
                ImgIconPic.sprite = null;
                ImgIconPic.enabled = false;
                Singleton.Singleton<ResourceService>.Inst.GetSkinIconSprite(skinID, sprite =>
                {
                    if (ImgIconPic == null || characterID != requestCharacterID) return;
                    ImgIconPic.sprite = sprite;
                    ImgIconPic.color = Color.gray;
                    ImgIconPic.enabled = sprite != null;
                });
            }
            // Set synchronously, so the icon is already gray before any callback runs.
            ImgIconPic.color = Color.gray;
        }

        /// <summary>
        /// Levels 1–4, 5–8 and 9–12 pick bg_sprites entries 0, 1 and 2 with matching text colours,
        /// so bg_sprites needs at least three sprites. Example: level 6 gives bg_sprites[1] and
        /// Level2TxtColor. A level outside 1–12 updates only the text and keeps the frame and
        /// colour left from the cell's previous use.
        /// </summary>
        private void ApplyLevelStyle(int level)
        {
            txt_Level.text = $"Lv.{level}";
            if (level is > 0 and <= 4)
            {
                img_Frame.sprite = bg_sprites[0];
                txt_Level.color = Level1TxtColor;
            }
            else if (level is > 4 and <= 8)
            {
                img_Frame.sprite = bg_sprites[1];
                txt_Level.color = Level2TxtColor;
            }
            else if (level is > 8 and <= 12)
            {
                img_Frame.sprite = bg_sprites[2];
                txt_Level.color = Level3TxtColor;
            }
        }

        /// <summary>
        /// Each child of tagLayout shows the tag at the same index, using the tag value as a string
        /// for the atlas sprite name. Children without a matching tag are hidden, and tags beyond
        /// the child count are not shown. Example: three children with tags [4, 7] show sprites "4"
        /// and "7" and hide the third child.
        /// </summary>
        private void ApplyTags(int characterId, bool lockGray)
        {
            var characterData = Singleton.Singleton<CharacterTable>.Inst.FindDataByID(characterId);
            var tags = characterData?.TAG;

            int cachedTagLayoutCount = tagLayout.transform.childCount;
            for (int index = 0; index < cachedTagLayoutCount; index++)
            {
                var tagTransform = tagLayout.transform.GetChild(index);
                bool hasTagData = tags != null && index < tags.Count;
                tagTransform.gameObject.SetActive(hasTagData);

                if (!hasTagData)
                    continue;

                var tagImage = tagTransform.GetComponent<Image>();
                tagImage.sprite = tagAtlas.GetSprite(tags[index].ToString());
                tagImage.color = lockGray ? Color.gray : Color.white;
            }
        }

        /// <summary>
        /// Every cell shows this same text. The constant fallback is used when the localized string
        /// is null or empty.
        /// </summary>
        private void ApplyScore()
        {
            var clubLocalized = Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(KeyClubMaxLv);
            txt_Score.text = string.IsNullOrEmpty(clubLocalized) ? FallbackClubMaxLv : clubLocalized;
            txt_Score.gameObject.SetActive(true);
        }

        /// <summary>
        /// Without animation the cell snaps to full scale. With animation, the start is staggered
        /// by list index: index 0 waits 0.033 s and index 2 waits (2 + 1) × 0.033 = 0.099 s before
        /// WaitTime runs.
        /// </summary>
        private void PlayOpenScaleAnimation(bool isOpenScaleAni, int index)
        {
            if (!isOpenScaleAni)
            {
                _rect.localScale = Vector3.one;
                return;
            }

            float time = (index + 1) * 0.033f;
            Invoke(nameof(WaitTime), time);
        }

        /// <summary>
        /// [角色列表滑動動畫] 等待時間
        /// </summary>
        private void WaitTime()
        {
            // Scales up to 1.15 in 0.165 s, then back to 1 in another 0.165 s, so each pop lasts
            // 0.33 s after its delay.
            float time = 0.165f;
            float highScale = 1.15f;

            _rect.DOScale(Vector3.one * highScale, time).OnComplete(() =>
            {
                _rect.DOScale(Vector3.one, time);
            });
        }

        /// <summary>
        /// 設定俱樂部選角已選角色樣式(TxtTitle + 圖Icon → 綠色閃爍)
        /// </summary>
        private void ApplySelectState(bool selected)
        {
            if (IsSelect != null)
            {
                IsSelect.SetActive(selected);
            }

            if (!selected)
            {
                StopSelectFlash();
                return;
            }

            // The title and icon are looked up by child name and cached. If either child is
            // absent, the text step and the flash skip it.
            CacheSelectNodes();
            if (_txtSelectTitle != null)
            {
                _txtSelectTitle.resizeTextForBestFit = true;
                _txtSelectTitle.text = Singleton.MonoSingleton<LocalizationMGR>.Inst
                    .GetLocalizedString(SelectTitleKey);
            }
            StartSelectFlash();
        }

        private void CacheSelectNodes()
        {
            // Only nodes not yet cached are searched. A failed search leaves the field null, and
            // the search runs again on the next call.
            if (IsSelect == null)
            {
                return;
            }

            if (_txtSelectTitle == null)
            {
                _txtSelectTitle = IsSelect.transform.Find("txt_SelectTitle")?.GetComponent<Text>();
            }
            if (_imgSelectIcon == null)
            {
                _imgSelectIcon = IsSelect.transform.Find("img_selectIcon")?.GetComponent<Image>();
            }
        }

        private void StartSelectFlash()
        {
            StopSelectFlash();

            if (_imgSelectIcon != null)
            {
                _imgSelectIcon.color = SelectColorA;
            }
            if (_txtSelectTitle != null)
            {
                _txtSelectTitle.color = SelectColorA;
            }

            // Lerps from SelectColorA to SelectColorB over 0.5 s and back again, endlessly (-1
            // loops, yoyo). SetLink ties the tween to this GameObject's lifetime.
            _selectFlashTween = DOVirtual.Float(0f, 1f, SelectFlashDuration, t =>
                {
                    var c = Color.Lerp(SelectColorA, SelectColorB, t);
                    if (_imgSelectIcon != null)
                    {
                        _imgSelectIcon.color = c;
                    }
                    if (_txtSelectTitle != null)
                    {
                        _txtSelectTitle.color = c;
                    }
                })
                .SetLoops(-1, LoopType.Yoyo)
                .SetLink(gameObject);
            // Registration with an owning BaseUIController happens only when one exists. Without
            // one, the tween is still ended by StopSelectFlash or by its link.
            GetComponentInParent<global::BaseUIController>(true)
                ?.RegisterManagedTween(_selectFlashTween);
        }

        private void StopSelectFlash()
        {
            // With no tween running, this only leaves the field null.
            _selectFlashTween?.Kill();
            _selectFlashTween = null;
        }

        private static Color ParseColor(string hex)
        {
            if (!ColorUtility.TryParseHtmlString(hex, out Color color))
            {
                return Color.white;
            }
            return color;
        }
    }
}
