/*
 * Renders one character cell in a recyclable scroll list, with name, level frame, skin icon, tags,
 * score and a flashing selected marker. SetItemData takes a character ID and either looks it up in
 * CharacterTable and calls ConfigureCell or, for ID 0, blanks the cell. ConfigureCell decides
 * ownership from the cached character list, and ownership drives the gray locked look, the level
 * style and the icon tint. Icons load through a callback that is ignored once the cell has been
 * rebound to another character. Clicks trigger lobby selection events or a tip, depending on the
 * selected state and the character's enabled value.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;
using PolyAndCode.UI;

namespace Utility
{
    public class SelectCharacterItemActor : MonoBehaviour, ICell
    {
        /// <summary>
        /// 嵌入模式，初始值 false。
        /// </summary>
        public static bool IsEmbeddedMode { get; set; } = false;

        private CharacterClass info;

        /// <summary>
        /// Frame sprites indexed by level band: 0 for levels 1–4 and for blank cells, 1 for 5–8, 2
        /// for 9–12.
        /// </summary>
        public List<Sprite> bg_sprites = new List<Sprite>();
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

        [Header("Assets")]
        public SpriteAtlas tagAtlas;

        private int characterID;
        private bool isFavorites;
        /// <summary>
        /// Set by ApplyOwnedState to the opposite of ownership, and read by ApplyTags to gray out
        /// the tags.
        /// </summary>
        private bool isLock;
        private bool isAlreadySelected;
        /// <summary>
        /// Stored by ConfigureCell and passed back into it when SetItemData rebuilds the cell.
        /// </summary>
        private int currentSelectingSlot;

        /// <summary>取得目前角色 ID（供 Adapter 封裝判斷是否已被選取）</summary>
        public int CharacterID => characterID;

        /// <summary>供外部判斷此 cell 是否已被選中</summary>
        public bool IsAlreadySelected => isAlreadySelected;

        /// <summary>
        /// 供外部重新整理狀態時更新已選取標記。
        /// 僅更新 UI 狀態，不重新整理角色資料。
        /// </summary>
        public void SetAlreadySelected(bool selected)
        {
            // The click handler also reads isAlreadySelected, so a cell marked here takes the
            // already-selected branch on its next click.
            isAlreadySelected = selected;
            ApplySelectState(selected);
        }

        private RectTransform _rect;
        private Text _txtSelectTitle;
        private Image _imgSelectIcon;
        /// <summary>
        /// Endless color tween of the selected marker; kept so it can be killed before a new one
        /// starts or when the cell is disabled.
        /// </summary>
        private Tween _selectFlashTween;

        private const string SelectTitleKey = "8204";
        /// <summary>
        /// Length of one leg of the yoyo loop, so going from A to B and back takes 1 second.
        /// </summary>
        private const float SelectFlashDuration = 0.5f;

        /// <summary>
        /// 選中顯示色：在 A、B 兩色之間往返切換。
        /// </summary>
        private static readonly Color SelectColorA = ParseColor("#84FD6E");
        private static readonly Color SelectColorB = ParseColor("#B5FFA8");

        private static Color ParseColor(string hex)
        {
            // An unparsable string gives white instead of throwing.
            return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
        }

        /// <summary>
        /// Stays false until ScrollFadeController.ApplyTo reports success, so each data update
        /// tries again until a parent ScrollRect accepts it.
        /// </summary>
        private bool _scrollFadeApplied;

        private void Awake()
        {
            _rect = GetComponent<RectTransform>();
        }

        private void OnDisable()
        {
            // Stops the endless flash while the cell is hidden; ApplySelectState starts it again
            // when the cell is selected.
            StopSelectFlash();
        }

        public void Initialize()
        {
            // ConfigureCell assigns the same handler again; GetOrAddComponent keeps one ClickEvent
            // per button.
            BtnCharacter.GetOrAddComponent<ClickEvent>().OnClickCall = OnClickCharacterItem;
            WinningStreak.SetActive(false);
            ApplySelectState(false);
        }

        public void SetItemData(int characterId)
        {
            ApplyScrollFade();
            // A non-zero ID that is missing from the table returns without touching the cell.
            // ConfigureCell is called with no selected IDs, so the selected mark is cleared and
            // has to be set afterwards through SetAlreadySelected.
            if (characterId != 0)
            {
                var characterClassInfo = Singleton<CharacterTable>.Inst.FindDataByID(characterId);
                if (characterClassInfo != null)
                {
                    ConfigureCell(characterClassInfo, false, null, currentSelectingSlot);
                }
                return;
            }

            // ID 0 blanks the cell: no character, empty texts, hidden icon and tags, first frame
            // sprite and no selection, so clicks do nothing.
            info = null;
            characterID = 0;
            isAlreadySelected = false;
            TxtName.text = string.Empty;
            txt_Level.text = string.Empty;
            ImgIconPic.gameObject.SetActive(false);
            img_Frame.sprite = bg_sprites[0];
            txt_Score.text = string.Empty;
            foreach (Transform tagChild in tagLayout.transform) tagChild.gameObject.SetActive(false);
            ApplySelectState(false);
        }

        public void ConfigureCell(CharacterClass info, bool isOpenScaleAni = false, int[] selectedCharacterIDs = null, int currentSelectingSlot = 0)
        {
            ApplyScrollFade();
            this.info = info;
            characterID = info.CHARACTERS_ID;
            isFavorites = info.IsFavorites;
            this.currentSelectingSlot = currentSelectingSlot;

            ImgIconPic.gameObject.SetActive(true);

            // 判斷是否已被選取（由外部傳入）
            isAlreadySelected = false;
            // The cell counts as selected when its ID appears anywhere in the array; null means no
            // selection.
            if (selectedCharacterIDs != null)
            {
                foreach (int id in selectedCharacterIDs)
                {
                    if (id == characterID)
                    {
                        isAlreadySelected = true;
                        break;
                    }
                }
            }

            BtnCharacter.GetOrAddComponent<ClickEvent>().OnClickCall = OnClickCharacterItem;

            // Scale goes to zero here and PlayOpenScaleAnimation brings it back, so the cell stays
            // invisible until then, or through the animation's start delay.
            ResetScaleAndKillTween();

            TxtName.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{info.CHARACTERS_NAME_ID}");
            ApplyIconPosition(characterID);

            // Ownership means the ID is present in the cached character list. ApplyOwnedState has
            // to run before ApplyTags because it sets isLock.
            var owned = Singleton<CacheData>.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == characterID) != null;
            ApplyOwnedState(owned);
            ApplyScore();

            if (owned)
            {
                // Only owned characters get a level style; for locked ones ApplyOwnedState has
                // already hidden the level text.
                ApplyLevelStyle(info.Level);
                ApplyOwnedIcon(ResolveDefaultSkinID(info));
            }
            else
            {
                ApplyLockedIcon(characterID);
            }

            ApplyTags(characterID, isLock);
            ApplySelectState(isAlreadySelected);
            PlayOpenScaleAnimation(isOpenScaleAni, info.Index);
        }

        public void OnClickCharacterItem()
        {
            if (info == null)
            {
                return;
            }

            // 播放按鈕音效
            SoundEvent.Trigger(SoundEventType.GET_TRIGGER_TWICE,
                SceneType.CHARACTER,
                SoundStateType.BUTTON,
                (isAlreadySelected ? "unselect_button" : "select_button"));

            // 已選中再點=取消選取
            if (isAlreadySelected)
            {
                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SelectCharacterForMatch, characterID: characterID);
                return;
            }

            // 未選中 → 依啟用狀態決定行為
            switch (info.ENABLED)
            {
                case "啟用":
                    LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SelectCharacterForMatch, characterID: characterID);
                    break;
                case "未啟用":
                    TipEvent.Trigger(TipEventType.Fade, MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("54"));
                    break;
                case "隱藏":
                    break;
            }
        }

        private void ApplyScrollFade()
        {
            if (_scrollFadeApplied)
            {
                return;
            }

            // Inactive parents are included, so a cell built while its list is hidden can still
            // find the ScrollRect.
            var sr = GetComponentInParent<ScrollRect>(true);
            if (sr == null)
            {
                return;
            }

            _scrollFadeApplied = Lobby.ScrollFadeController.ApplyTo(sr.viewport, this);
        }

        private void ResetScaleAndKillTween()
        {
            if (_rect != null)
            {
                // Killing the tweens first stops a running open animation from overwriting the
                // zero scale.
                _rect.DOKill();
                _rect.localScale = Vector3.zero;
            }
        }

        private void ApplyIconPosition(int characterId)
        {
        }

        private void ApplyOwnedState(bool owned)
        {
            // Locked cells get a gray frame and name; owned cells get a white frame and
            // HavingTxtColor for the name.
            isLock = !owned;
            txt_Level.gameObject.SetActive(owned);
            img_Frame.color = owned ? Color.white : Color.gray;
            TxtName.color = owned ? HavingTxtColor : Color.gray;
        }

        private static int ResolveDefaultSkinID(CharacterClass data)
        {
            // Returns the first listed skin, or 0 when the data or its skin list is missing or
            // empty; ApplyLockedIcon skips loading when it gets 0.
            if (data == null || data.CHARACTERS_SKINS == null || data.CHARACTERS_SKINS.Count == 0)
            {
                return 0;
            }

            return data.CHARACTERS_SKINS[0];
        }
        private void ApplyOwnedIcon(int skinID)
        {
            // The ID is captured so that a callback arriving after the cell was recycled for
            // another character is ignored. The icon stays hidden until a non-null sprite arrives.
            int requestCharacterID = characterID;
            ImgIconPic.sprite = null;
            ImgIconPic.enabled = false;
            Singleton<ResourceService>.Inst.GetSkinIconSprite(skinID, sprite =>
            {
                if (ImgIconPic == null || characterID != requestCharacterID)
                {
                    return;
                }

                ImgIconPic.sprite = sprite;
                ImgIconPic.color = Color.white;
                ImgIconPic.enabled = sprite != null;
            });
        }

        private void ApplyLockedIcon(int characterId)
        {
            int skinID = ResolveDefaultSkinID(Singleton<CharacterTable>.Inst.FindDataByID(characterId));
            // With skin 0 no load starts and the current sprite stays, tinted gray by the last
            // line.
            if (skinID != 0)
            {
                int requestCharacterID = characterID;
                ImgIconPic.sprite = null;
                ImgIconPic.enabled = false;
                Singleton<ResourceService>.Inst.GetSkinIconSprite(skinID, sprite =>
                {
                    if (ImgIconPic == null || characterID != requestCharacterID)
                    {
                        return;
                    }

                    ImgIconPic.sprite = sprite;
                    ImgIconPic.color = Color.gray;
                    ImgIconPic.enabled = sprite != null;
                });
            }

            // Set at once so the icon is gray before the callback runs; the callback also sets
            // gray.
            ImgIconPic.color = Color.gray;
        }

        private void ApplyLevelStyle(int level)
        {
            txt_Level.text = $"Lv.{level}";

            // Example: level 6 falls in the 5–8 band and gets bg_sprites[1] with Level2TxtColor;
            // level 0 or a level above 12 only updates the text.
            if (level > 0 && level <= 4)
            {
                img_Frame.sprite = bg_sprites[0];
                txt_Level.color = Level1TxtColor;
                return;
            }

            if (level > 4 && level <= 8)
            {
                img_Frame.sprite = bg_sprites[1];
                txt_Level.color = Level2TxtColor;
                return;
            }

            if (level > 8 && level <= 12)
            {
                img_Frame.sprite = bg_sprites[2];
                txt_Level.color = Level3TxtColor;
            }
        }

        private void ApplyTags(int characterId, bool lockGray)
        {
            var dataInfo = Singleton<CharacterTable>.Inst.FindDataByID(characterId);
            List<int> tags = dataInfo != null ? dataInfo.TAG : null;

            int childCount = tagLayout.transform.childCount;
            for (int i = 0; i < childCount; i++)
            {
                Transform tagItem = tagLayout.transform.GetChild(i);
                // Child i shows tag i. Children past the tag count are hidden, and tags past the
                // child count are not shown. Each sprite is looked up in the atlas by the tag ID
                // as text.
                bool showTag = tags != null && i < tags.Count;
                tagItem.gameObject.SetActive(showTag);

                if (!showTag)
                {
                    continue;
                }

                Image tagImage = tagItem.GetComponent<Image>();
                tagImage.sprite = tagAtlas.GetSprite(tags[i].ToString());
                tagImage.color = lockGray ? Color.gray : Color.white;
            }
        }


        private void ApplyScore()
        {
            // A character missing from the cache scores 0; the text is the localized label
            // followed by the formatted score.
            var cacheInfo = Singleton<CacheData>.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == characterID);
            int score = 0;
            if (cacheInfo != null)
            {
                score = cacheInfo.Score;
            }
            txt_Score.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("182") + ScoreFormatter.Format(score);
        }

        private void PlayOpenScaleAnimation(bool isOpenScaleAni, int index)
        {
            if (!isOpenScaleAni)
            {
                _rect.localScale = Vector3.one;
                return;
            }

            // Staggers cells by index: index 0 starts after 0.033 s and index 9 after 0.33 s.
            // Invoke finds WaitTime by name, so renaming that method stops the animation.
            float startTime = (index + 1f) * 0.033f;
            Invoke("WaitTime", startTime);
        }

        private void WaitTime()
        {
            // Scales from the current scale up to 1.15 in 0.165 s, then back to 1 in another 0.165
            // s.
            float duration = 0.165f;
            float zoomSize = 1.15f;
            _rect.DOScale(Vector3.one * zoomSize, duration)
                .OnComplete(() =>
                {
                    _rect.DOScale(Vector3.one, duration);
                });
        }

        private readonly Color32 HavingTxtColor = new Color32(86, 137, 143, 255);
        private readonly Color32 Level1TxtColor = new Color32(205, 255, 247, 255);
        private readonly Color32 Level2TxtColor = new Color32(236, 214, 255, 255);
        private readonly Color32 Level3TxtColor = new Color32(255, 234, 154, 255);

        /// <summary>
        /// 應用選中狀態（選中後選取標題與圖示會閃爍）
        /// </summary>
        private void ApplySelectState(bool selected)
        {
            // IsSelect is optional; when it is missing, the flash still runs but has no nodes to
            // color.
            if (IsSelect != null)
                IsSelect.SetActive(selected);

            if (!selected)
            {
                StopSelectFlash();
                return;
            }

            CacheSelectNodes();

            if (_txtSelectTitle != null)
            {
                _txtSelectTitle.resizeTextForBestFit = true;
                _txtSelectTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(SelectTitleKey);
            }

            StartSelectFlash();
        }

        private void CacheSelectNodes()
        {
            if (IsSelect == null)
                return;

            // Found once by child name and cached; a missing child stays null and is searched for
            // again on the next call.
            if (_txtSelectTitle == null)
                _txtSelectTitle = IsSelect.transform.Find("txt_SelectTitle")?.GetComponent<Text>();

            if (_imgSelectIcon == null)
                _imgSelectIcon = IsSelect.transform.Find("img_selectIcon")?.GetComponent<Image>();
        }

        /// <summary>
        /// 顏色在 SelectColorA ↔ SelectColorB 之間往返 lerp，循環週期 0.5s。
        /// </summary>
        private void StartSelectFlash()
        {
            // Stopping first keeps a single flash tween per cell even when selection is applied
            // twice.
            StopSelectFlash();

            if (_imgSelectIcon != null)
                _imgSelectIcon.color = SelectColorA;
            if (_txtSelectTitle != null)
                _txtSelectTitle.color = SelectColorA;

            // t runs from 0 to 1 over 0.5 s and Yoyo plays it back; -1 loops forever, and SetLink
            // kills the tween together with the game object.
            _selectFlashTween = DOVirtual.Float(0f, 1f, SelectFlashDuration, t =>
            {
                Color c = Color.Lerp(SelectColorA, SelectColorB, t);

                if (_imgSelectIcon != null)
                    _imgSelectIcon.color = c;
                if (_txtSelectTitle != null)
                    _txtSelectTitle.color = c;
            })
            .SetLoops(-1, LoopType.Yoyo)
            .SetLink(gameObject);

            // Also registered with the nearest parent controller, inactive ones included, when one
            // exists.
            GetComponentInParent<global::BaseUIController>(true)
                ?.RegisterManagedTween(_selectFlashTween);
        }

        private void StopSelectFlash()
        {
            _selectFlashTween?.Kill();
            _selectFlashTween = null;
        }
    }
}
