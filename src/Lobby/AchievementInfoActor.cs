/*
 * Shows one reusable row of a recycled scroll list for a character skill's achievement: a rarity
 * frame, an icon loaded asynchronously, a name fitted to the label, and a locked or achieved state
 * with a claim button. Initialize wires the two tap handlers. ConfigureSkill runs on every bind:
 * it clears the previous bind through Reset, applies the frame before the icon because the icon
 * size reads the rarity width that ApplySkillFrame stores, and applies the achieved state last so
 * it can replace the frame. Icon requests carry a counter so callbacks from an earlier bind are
 * dropped. Tapping the icon opens a skill demo, and tapping the check button claims the reward.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using PolyAndCode.UI;
using Utility;
using Utility.Extensions;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// ラインオブフェイム行の表示。キャラクタースキル行は ConfigureSkill で
    /// 設計枠付きアイコン・名前を表示し、タップでスキルデモを開始する。
    /// </summary>
    public class AchievementInfoActor : MonoBehaviour, ICell
    {
        [SerializeField] public SpriteAtlas spriteAtlas;
        public Image img_avatar_box_1;
        public Image img_RankType;
        public Sprite frameR;
        public Sprite frameSR;
        public Sprite frameSSR;
        public Sprite frameLocked;
        public Image Image;
        public Sprite shellNormal;
        public Sprite shellLocked;
        public GameObject img_Lock;
        public Image SkillInfoActor;
        public Image Img_NameFrame;
        public Text txt_Name;
        public GameObject btn_Check;

        // ICell で parentScrollRect は保持しない
        // （ClickEventWithSound の OnPointerUp が scrollRect.OnEndDrag を呼ぶのを防止）
        private AchieveItemInfo _skillRow;
        /// <summary>
        /// Kept for the icon tap; Reset sets both to zero, and at zero the tap does nothing.
        /// </summary>
        private int _characterId;
        private int _skillId;
        /// <summary>
        /// Incremented on each icon request; only the load callback whose captured value still
        /// equals this field may touch the image.
        /// </summary>
        private int _currentSpriteRequestId;
        /// <summary>
        /// Filled lazily by ResolveCheckBox and then reused for every later claim on this cell.
        /// </summary>
        private AchieveCheckBoxSpine _checkBox;
        /// <summary>レアリティ別の設計枠（画像の中心に重ねる）</summary>
        private Sprite _rarityFrame;
        /// <summary>アイコン幅（R/SR/SSR の設計値）。0 は素材サイズを保持する未知スキルの場合のみ。</summary>
        private float _iconWidth;
        // レアリティ別のスキルアイコン最大表示幅
        private const float IconWidthR = 381f;
        private const float IconWidthSR = 355f;
        private const float IconWidthSSR = 280f;
        /// <summary>
        /// Captured from the icon rect the first time a sprite is sized, before any resize, and
        /// used again whenever the rarity width is 0.
        /// </summary>
        private Vector2 _iconDefaultSize;
        /// <summary>設計文字サイズの 85%</summary>
        private const float NameMinFontScale = 0.85f;
        // 2行表示時の最小文字サイズ（設計文字サイズの 65%）
        private const float NameWrapMinFontScale = 0.65f;
        // 2行表示時に名前帯の左右から空ける余白
        private const float NameWrapSideMargin = 35f;
        // 行頭禁止: 句読点と閉じ記号。
        private const string NameNoLineStart = "，。、．：；！？…‥」』）】》〉〕｝ー・～";
        // 行末禁止: 開き記号。
        private const string NameNoLineEnd = "「『（【《〈〔｛";
        private const string NameEllipsis = "…";
        /// <summary>
        /// Captured from the label's font size on the first fit, before any shrinking, so later
        /// binds start from the designed size rather than a size shrunk for an earlier name.
        /// </summary>
        private int _nameMaxFontSize;
        // 未達成時のアイコンの色味
        private static readonly Color IconLockedTint = new Color(0.54901963f, 0.54901963f, 0.54901963f, 1f);

        /// <summary>
        /// セルの初期化。parentScrollRect は一切保持しない
        /// </summary>
        public void Initialize(LoopScrollRect parentScrollRect)
        {
            if (btn_Check != null)
            {
                // GetOrAddComponent reuses the existing component, so calling Initialize again
                // only replaces the handler instead of stacking components.
                btn_Check.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSkillCheckClicked;
            }

            if (SkillInfoActor != null)
            {
                SkillInfoActor.gameObject.GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnSkillInfoActorClicked;
            }
        }

        /// <summary>
        /// キャラクタースキルを表示する（統一スキル情報窓のラインオブフェイム行）
        /// </summary>
        public void ConfigureSkill(int characterId, int skillId, int level, AchieveItemInfo row)
        {
            // Clears the values of the previous bind so a recycled cell shows nothing stale while
            // the new icon is still loading.
            Reset();

            _skillRow = row;
            _characterId = characterId;
            _skillId = skillId;

            // Must come before ApplySkillIcon, since ApplyIconSize reads the _iconWidth set here,
            // and before ApplySkillReceived, which may replace this frame with the locked one.
            ApplySkillFrame(skillId);
            ApplySkillIcon(characterId, skillId);
            ApplySkillName(skillId, level);
            ApplySkillReceived(row);
        }

        /// <summary>
        /// スキルの左向きスプライトを読み込んで表示する
        /// </summary>
        private void ApplySkillIcon(int characterId, int skillId)
        {
            if (img_avatar_box_1 == null)
            {
                return;
            }

            if (img_avatar_box_1.gameObject.activeSelf)
            {
                // Hidden until the new sprite arrives, so the previous element's icon is never
                // shown under the new name.
                img_avatar_box_1.gameObject.SetActive(false);
            }

            // セルをドラッグで再利用した直後は前の要素の非同期読み込みが先に完了するので、リクエストIDで判定する
            int requestId = ++_currentSpriteRequestId;
            Singleton<SkillTextureCacheData>.Inst.LoadSkillLeftSprite(characterId, skillId, (sprite) =>
            {
                // Unity's overloaded == treats a destroyed component as null, so a load that
                // finishes after the cell is destroyed is ignored.
                if (this == null)
                {
                    return;
                }

                if (requestId != _currentSpriteRequestId)
                {
                    return;
                }

                if (img_avatar_box_1 == null)
                {
                    return;
                }

                img_avatar_box_1.sprite = sprite;
                if (sprite != null)
                {
                    ApplyIconSize(sprite);
                }

                // A null sprite leaves the icon hidden.
                img_avatar_box_1.gameObject.SetActive(sprite != null);
            });
        }

        /// <summary>
        /// 画像は最大表示幅に合わせ、素材のアスペクト比を保って表示する
        /// </summary>
        private void ApplyIconSize(Sprite sprite)
        {
            RectTransform iconRect = img_avatar_box_1.rectTransform;
            if (_iconDefaultSize == Vector2.zero)
            {
                _iconDefaultSize = iconRect.sizeDelta;
            }

            // Width is fixed and height follows the sprite's aspect ratio; for SR (355) and a
            // 200×300 sprite the size becomes 355×532.5. A width of 0 (unknown rarity) restores
            // the captured default size.
            iconRect.sizeDelta = _iconWidth > 0f
                ? new Vector2(_iconWidth, _iconWidth * sprite.rect.height / sprite.rect.width)
                : _iconDefaultSize;
        }

        /// <summary>
        /// スキルのレアリティに対応する設計枠を取得する
        /// </summary>
        private void ApplySkillFrame(int skillId)
        {
            SkillClass skillData = Singleton<SkillTable>.Inst.FindDataByID(skillId);
            // A missing skill or an unrecognized rarity gives a null frame, which SetFrame hides,
            // and an icon width of 0.
            _rarityFrame = skillData?.RARITY switch
            {
                "R" => frameR,
                "SR" => frameSR,
                "SSR" => frameSSR,
                _ => null,
            };

            _iconWidth = skillData?.RARITY switch
            {
                "R" => IconWidthR,
                "SR" => IconWidthSR,
                "SSR" => IconWidthSSR,
                _ => 0f,
            };

            SetFrame(_rarityFrame);
        }

        private void SetFrame(Sprite frame)
        {
            if (img_RankType == null)
            {
                return;
            }

            img_RankType.sprite = frame;
            // A null frame hides the frame object instead of drawing an empty image.
            img_RankType.gameObject.SetActive(frame != null);
        }

        private void ApplySkillName(int skillId, int level)
        {
            if (txt_Name == null)
            {
                return;
            }

            string skillName = Singleton<SkillTipTable>.Inst.FindName(skillId, level);
            // A missing name becomes empty, and FitSkillName then only sets the font size and the
            // empty text.
            FitSkillName(skillName ?? string.Empty);
        }

        /// <summary>
        /// 横幅に収める。収まらない名前は設計85%へ縮め、それでも収まらなければ2行にし、だめなら…を付ける
        /// </summary>
        private void FitSkillName(string name)
        {
            if (_nameMaxFontSize <= 0)
            {
                _nameMaxFontSize = txt_Name.fontSize;
            }

            // Example: a designed size of 40 gives 34 (40 × 0.85).
            int minFontSize = Mathf.Max(1, Mathf.RoundToInt(_nameMaxFontSize * NameMinFontScale));
            Rect nameRect = txt_Name.rectTransform.rect;
            float nameWidth = nameRect.width;

            int startFontSize = _nameMaxFontSize;
            // Steps down one point while the name is too wide. If the name fits nowhere,
            // startFontSize ends at minFontSize (the last pass, at 35, sets it to 34); a name that
            // fits at 40 keeps 40.
            for (int fontSize = _nameMaxFontSize; fontSize > minFontSize; fontSize--)
            {
                if (MeasureNameWidth(name, fontSize) <= nameWidth)
                {
                    break;
                }

                startFontSize = fontSize - 1;
            }

            txt_Name.fontSize = startFontSize;

            // Reached only when even the smallest single-line size overflows. The two-line attempt
            // starts at minFontSize and may use the wider wrap width from the name band.
            if (name.Length > 0 &&
                MeasureNameWidth(name, startFontSize) > nameWidth &&
                TryFitTwoLines(name, minFontSize, GetWrapWidth(nameWidth), nameRect.height))
            {
                return;
            }

            // Reached when the name fits on one line or no two-line layout fits; an over-wide name
            // is then cut down at the minimum size.
            string displayName = name;
            // 省略表示は最低サイズで測る。
            if (displayName.Length > 0 && MeasureNameWidth(displayName, minFontSize) > nameWidth)
            {
                int visibleCount = displayName.Length;
                // Drops one character at a time until the shortened prefix plus the ellipsis fits;
                // "ABCDE" tries "ABCD…", then "ABC…", and so on. It stops at 1, which leaves only
                // "…".
                while (visibleCount > 1 &&
                       MeasureNameWidth(displayName.Substring(0, visibleCount - 1).TrimEnd() + NameEllipsis, minFontSize) > nameWidth)
                {
                    visibleCount--;
                }

                displayName = displayName.Substring(0, visibleCount - 1).TrimEnd() + NameEllipsis;
            }

            txt_Name.text = displayName;
        }

        /// <summary>
        /// 2行に分けて幅と高さに収まる文字サイズを startSize から順に小さく探す
        /// </summary>
        private bool TryFitTwoLines(string name, int startSize, float width, float height)
        {
            // Example: a designed size of 40 lets two lines go down to 26 (40 × 0.65).
            int minFontSize = Mathf.Max(1, Mathf.RoundToInt(_nameMaxFontSize * NameWrapMinFontScale));
            for (int size = startSize; size >= minFontSize; size--)
            {
                string wrappedName = SplitTwoLines(name, size);
                // Null means the name has no allowed break point at all, so smaller sizes cannot
                // help either.
                if (wrappedName == null)
                {
                    return false;
                }

                // The widest line must fit the wrap width, and the height is measured with
                // wrapping at that width, so any extra wrap the generator adds makes the height
                // fail.
                if (MeasureNameWidth(wrappedName, size) <= width &&
                    MeasureNameHeight(wrappedName, size, width) <= height)
                {
                    txt_Name.fontSize = size;
                    txt_Name.text = wrappedName;
                    return true;
                }
            }

            return false;
        }

        private string SplitTwoLines(string name, int fontSize)
        {
            // Names with a space after the first character split only at spaces; otherwise they
            // split between two CJK characters.
            bool useSpace = name.IndexOf(' ') > 0;
            string best = null;
            float bestWidth = float.MaxValue;

            for (int index = 1; index < name.Length; index++)
            {
                if (useSpace)
                {
                    if (name[index] != ' ')
                    {
                        continue;
                    }
                }
                else if (!IsCjk(name[index - 1]) ||
                         !IsCjk(name[index]) ||
                         NameNoLineStart.IndexOf(name[index]) >= 0 ||
                         NameNoLineEnd.IndexOf(name[index - 1]) >= 0)
                {
                    continue;
                }

                string firstLine;
                string secondLine;
                if (useSpace)
                {
                    firstLine = name.Substring(0, index).TrimEnd();
                    secondLine = name.Substring(index + 1).TrimStart();
                }
                else
                {
                    firstLine = name.Substring(0, index);
                    secondLine = name.Substring(index);
                }

                // Skips splits that leave an empty line, such as a space at the very end of the
                // name.
                if (firstLine.Length == 0 || secondLine.Length == 0)
                {
                    continue;
                }

                float widestLine = Mathf.Max(MeasureNameWidth(firstLine, fontSize), MeasureNameWidth(secondLine, fontSize));
                // Keeps the most balanced split, the one whose wider line is narrowest; on a tie
                // the earlier split wins because the comparison is strict.
                if (widestLine < bestWidth)
                {
                    bestWidth = widestLine;
                    best = firstLine + "\n" + secondLine;
                }
            }

            return best;
        }

        private float GetWrapWidth(float singleLineWidth)
        {
            if (Img_NameFrame == null)
            {
                return singleLineWidth;
            }

            // 帯の左右から余白を空けた幅で折り返す（1行の幅より狭くはしない）。
            return Mathf.Max(
                singleLineWidth,
                Img_NameFrame.rectTransform.rect.width - NameWrapSideMargin * 2f);
        }

        private static bool IsCjk(char c)
        {
            // Any non-surrogate character at or above U+2E80 counts, so fullwidth forms do too.
            // Surrogate halves are excluded, so in CJK mode a surrogate pair is never split.
            return c >= '\u2E80' && !char.IsSurrogate(c);
        }

        /// <summary>
        /// 1行で表示したときの推奨幅を測る（折り返しはしない）
        /// </summary>
        private float MeasureNameWidth(string text, int fontSize)
        {
            // Zero extents stop wrapping and best fit is turned off so the given size is measured.
            // Dividing by pixelsPerUnit turns generator pixels into rect units, matching
            // rect.width.
            TextGenerationSettings generationSettings = txt_Name.GetGenerationSettings(Vector2.zero);
            generationSettings.fontSize = fontSize;
            generationSettings.resizeTextForBestFit = false;
            return txt_Name.cachedTextGeneratorForLayout.GetPreferredWidth(text, generationSettings) / txt_Name.pixelsPerUnit;
        }

        private float MeasureNameHeight(string text, int fontSize, float width)
        {
            // The width is constrained so the generator wraps at it; the measured height includes
            // the explicit "\n" line.
            TextGenerationSettings generationSettings = txt_Name.GetGenerationSettings(new Vector2(width, 0f));
            generationSettings.fontSize = fontSize;
            generationSettings.resizeTextForBestFit = false;
            return txt_Name.cachedTextGeneratorForLayout.GetPreferredHeight(text, generationSettings) / txt_Name.pixelsPerUnit;
        }

        /// <summary>
        /// 達成済みは通常枠＋通常の殻。未達成はロック枠とロック殻で鍵を表示する
        /// </summary>
        private void ApplySkillReceived(AchieveItemInfo row)
        {
            // Received when the target is positive and reached; with a target of 3 and a current
            // of 3 it is received, and a target of 0 never counts.
            bool received = row != null && row.achievedQuantity > 0 && row.currentQuantity >= row.achievedQuantity;

            if (Image != null)
            {
                Image.sprite = received ? shellNormal : shellLocked;
            }

            // Replaces the rarity frame from ApplySkillFrame; an unachieved row shows the locked
            // frame even when the rarity is unknown.
            SetFrame(received ? _rarityFrame : frameLocked);

            if (img_Lock != null)
            {
                img_Lock.SetActive(!received);
            }

            // 未達成はアイコンをグレーの色味で表示する
            if (img_avatar_box_1 != null)
            {
                img_avatar_box_1.color = received ? Color.white : IconLockedTint;
            }

            // 再利用された要素に前回の状態が残らないよう毎回設定する（達成済みかつ未受取のみ表示）
            if (btn_Check != null)
            {
                // row cannot be null here when received is true, because received already checked
                // it.
                btn_Check.SetActive(received && !row.isGeted);
            }
        }

        /// <summary>
        /// エフェクトノードの AchieveCheckBoxSpine を取得（無ければその場で付与）
        /// </summary>
        private AchieveCheckBoxSpine ResolveCheckBox()
        {
            if (_checkBox != null)
            {
                return _checkBox;
            }

            if (btn_Check == null)
            {
                return null;
            }

            // 取得ボタン配下に共有チェックマークのエフェクトノードを置く前提
            Transform checkEffectRoot = btn_Check.transform.Find("check");
            if (checkEffectRoot == null)
            {
                return null;
            }

            // Adds the component on the node if absent, so the claim animation still has a target
            // on a node without one.
            _checkBox = checkEffectRoot.GetComponent<AchieveCheckBoxSpine>();
            if (_checkBox == null)
            {
                _checkBox = checkEffectRoot.gameObject.AddComponent<AchieveCheckBoxSpine>();
            }

            return _checkBox;
        }

        /// <summary>
        /// スキルアイコンのタップでスキルデモを表示する。
        /// </summary>
        private void OnSkillInfoActorClicked()
        {
            // Copied into locals so the demo callback uses the skill tapped, even if the cell is
            // rebound before the demo clone finishes.
            int characterID = _characterId;
            int skillID = _skillId;

            // Values of 0, as left by Reset or by an unbound cell, make the tap do nothing.
            if (characterID <= 0 || skillID <= 0)
            {
                return;
            }

            Singleton<LobbyCreate>.Inst.CloneSkillDemo(() =>
            {
                SkillDemoEvent.Trigger(SkillDemoEventType.ShowCanvas, characterID, skillID);
            });
        }

        /// <summary>
        /// 報酬受取ボタン
        /// </summary>
        private void OnSkillCheckClicked()
        {
            if (_skillRow == null)
            {
                return;
            }

            // 受取済みの場合
            if (_skillRow.isGeted)
            {
                return;
            }

            int realMissionId = _skillRow.realMissionId;
            if (realMissionId <= 0)
            {
                return;
            }

            // Canvas があればまとめ受取に任せる
            CanvasAchieveListInfo achieveCanvas = MonoSingleton<LobbyServiceLocator>.Inst.GetService<CanvasAchieveListInfo>();
            if (achieveCanvas != null)
            {
                // When the list canvas reports that nothing was claimed, the check animation is
                // skipped.
                if (!achieveCanvas.ClaimAllClaimable(_skillRow.category))
                {
                    return;
                }
            }
            else
            {
                // Canvasが未出現なら直送（Waiting表示あり）
                WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
                // Sends only this row's mission id and shows the waiting indicator while the
                // request is in flight.
                Singleton<ClientSend>.Inst.MissionCollectRewardget(new System.Collections.Generic.List<int>() { realMissionId });
            }

            // Plays the check animation after either claim path, on the claim button.
            AchieveCheckBoxSpine checkBox = ResolveCheckBox();
            if (checkBox != null)
            {
                checkBox.PlayOpenThenHide(btn_Check);
            }
        }

        /// <summary>
        /// Leaves _currentSpriteRequestId, _nameMaxFontSize and _iconDefaultSize as they are: the
        /// counter must keep rising, and the other two hold designed sizes. Icon color and shell
        /// sprite are not cleared here because ApplySkillReceived sets them on every bind.
        /// </summary>
        private void Reset()
        {
            _skillRow = null;
            _characterId = 0;
            _skillId = 0;
            _rarityFrame = null;
            _iconWidth = 0f;

            if (txt_Name != null)
            {
                txt_Name.text = string.Empty;
            }

            if (img_avatar_box_1 != null)
            {
                img_avatar_box_1.sprite = null;
                if (img_avatar_box_1.gameObject.activeSelf)
                {
                    img_avatar_box_1.gameObject.SetActive(false);
                }
            }

            if (img_RankType != null)
            {
                img_RankType.sprite = null;
                if (img_RankType.gameObject.activeSelf)
                {
                    img_RankType.gameObject.SetActive(false);
                }
            }

            if (img_Lock != null && img_Lock.activeSelf)
            {
                img_Lock.SetActive(false);
            }

            if (btn_Check != null && btn_Check.activeSelf)
            {
                btn_Check.SetActive(false);
            }
        }
    }
}
