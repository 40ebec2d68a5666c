/*
 * Plays one story group from the story table as a dialogue scene. Play clones the prefab
 * asynchronously, initializes the page on first use, then Show loads the group's rows in sort
 * order and renders the first one. Each tap on the dim layer advances through Next, and the last
 * line or the skip button calls Finish, which hides the scene and marks the story read. Each row
 * sets the speaker, the line and the progress text, and drives the left and right portrait slots
 * from the first two entries of its image and effect lists. Background and portrait loads finish
 * later, so sequence counters drop any callback that a newer request or a hide has overtaken.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using static Utility.ThemeMiniGameDefine;

namespace Utility
{
    /// <summary>
    /// 主題用動態劇情畫面（又名戲台）
    ///
    /// 呈現與配表（StoryTable）的對應：
    /// - 背景　→ img_Bg，依當前檔期載入
    /// - 左(CHARACTERS_IMAGE 第 1 格) / 右(第 2 格)立繪
    /// - 角色效果（CHARACTERS_EFFECT：none/active/dim/in/out/shock/jump/glitch）
    /// - 對話盒　→ CHARACTERS_NAME / MESSAGE_ID
    /// </summary>
    public class CanvasThemeStory : BaseUIController
    {
        public const string ADDRESS = "Cav_ThemeStory.prefab";

        /// <summary>
        /// Filled with the 1-based line number and the row count: the third of five rows shows
        /// "3／5".
        /// </summary>
        private const string TXT_PROGRESS = "{0}／{1}";

        /// <summary>缺配表時顯示的文字（防呆）</summary>
        private static string TXT_MISSING => ThemeSeasonEvents.Msg(41460, "劇情準備中，敬請期待");
        /// <summary>Btn_Skip 文字</summary>
        private static string TXT_SKIP => ThemeSeasonEvents.Msg(41138, "跳過");

        /// <summary>
        /// Index 0 is the left slot and index 1 the right. RenderLine pairs each slot with the
        /// image and effect list entries at the same index.
        /// </summary>
        private readonly CharSlot[] _slots = new CharSlot[2];
        /// <summary>
        /// The current story's rows, replaced in full on every Show.
        /// </summary>
        private readonly List<StoryClass> _lines = new List<StoryClass>();

        private Text _txtSpeaker;
        private Text _txtLine;
        private Text _txtProgress;
        private Image _imgBg;
        /// <summary>
        /// Each ApplyBackground bumps this counter, so a texture callback from an earlier call sees
        /// a different value and is dropped.
        /// </summary>
        private int _bgSeq;

        private bool _isInitialized;
        private string _storyKey;
        /// <summary>
        /// Index into _lines of the row on screen. Show resets it to 0.
        /// </summary>
        private int _index;
        /// <summary>
        /// Finish clears this before passing it to MarkStoryRead, so a second Finish passes null
        /// instead of handing the callback over again.
        /// </summary>
        private Action _onDone;

        /// <summary>
        /// 開啟「戲台」：播放 StoryTable 指定劇情群組。
        /// 播畢（或跳過）回報已讀。
        /// </summary>
        public static void Play(string storyKey, Action onDone)
        {
            // The clone arrives through a callback, and the instance may be null when loading
            // fails.
            Singleton<LobbyCreate>.Inst.CloneThemeMiniGame(ADDRESS, instance =>
            {
                var page = instance != null ? instance.GetComponent<CanvasThemeStory>() : null;
                if (page == null)
                {
                    Debug.LogError("[ThemeSeason] Cav_ThemeStory.prefab 載入失敗或根節點沒有 CanvasThemeStory");
                    // Even when the prefab fails, the story is marked read and onDone is
                    // forwarded, so the caller's flow still continues.
                    ThemeSeasonPlatform.Service.MarkStoryRead(storyKey, onDone);
                    return;
                }

                // _isInitialized is set in InitializeData, so a page that has already been through
                // it skips straight to Show.
                if (!page._isInitialized) page.Initialize(null);
                page.Show(storyKey, onDone);
            });
        }

        /// <summary>劇情群組（同一 STORY_KEY）依 SORT_ORDER 排序的全部行</summary>
        public static List<StoryClass> GetLines(string storyKey)
        {
            // A null table result becomes an empty list, null rows are skipped, and keys must
            // match exactly.
            var all = Singleton<StoryTable>.Inst.GetAllStories()?.FindAll(row => row != null && row.STORY_KEY == storyKey)
                      ?? new List<StoryClass>();
            // List.Sort is not stable, so rows that share a SORT_ORDER value have no guaranteed
            // order.
            all.Sort((a, b) => a.SORT_ORDER.CompareTo(b.SORT_ORDER));
            return all;
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // These child names must exist under the prefab root for Select to find them.
            _txtSpeaker = Select("txt_Speaker").GetComponent<Text>();
            _txtLine = Select("txt_Line").GetComponent<Text>();
            _txtProgress = Select("txt_Progress").GetComponent<Text>();
            _imgBg = Select("img_Bg").GetComponent<Image>();

            // Each CharSlot records the slot's anchoredPosition at this point. Effects and hides
            // reset the slot to that base position.
            _slots[0] = new CharSlot(Select("img_CharLeft").GetComponent<Image>(), true);
            _slots[1] = new CharSlot(Select("img_CharRight").GetComponent<Image>(), false);

            // Btn_Skip 補文字
            SetButtonLabel(Select("btn_Skip"), TXT_SKIP);
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // A tap on the dim layer advances one line. Skip ends the story at once.
            Select("img_Dim").GetComponent<ClickEvent>().OnClickCall = Next;
            Select("btn_Skip").GetComponent<ClickEvent>().OnClickCall = Finish;
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            _isInitialized = true;
            // 先收掉，等 Play 決定要演哪一段
            HideCanvas();
        }

        private void Show(string storyKey, Action onDone)
        {
            _storyKey = storyKey;
            _onDone = onDone;
            _lines.Clear();
            _lines.AddRange(GetLines(storyKey));
            _index = 0;

            // 每場戲開始前先收掉所有立繪
            HideAllSlots();
            // The background is applied before the canvas is shown. It is chosen per scene, not
            // per line.
            ApplyBackground();
            ShowCanvas();
            // When the story has no rows, RenderLine shows the missing-story text instead.
            RenderLine();
        }

        /// <summary>依「當前啟用中」檔期推算背景路徑。
        /// 背景為靜態圖，不跟著台詞換。</summary>
        private void ApplyBackground()
        {
            long now = SeasonTime.NowMs();
            string path = ThemeSeasonPlatform.HomeBgKey(Singleton<SeasonTable>.Inst.GetCurrent(now), now);

            // The sequence number is captured for the load callback below. Any later call bumps
            // _bgSeq and voids this one.
            int seq = ++_bgSeq;
            // The image stays hidden until a sprite arrives. With an empty path it stays hidden
            // for the whole scene.
            _imgBg.enabled = false;
            if (string.IsNullOrEmpty(path)) return;

            Singleton<TextureCacheData>.Inst.LoadData(path, sprite =>
            {
                if (seq != _bgSeq || _imgBg == null) return;
                _imgBg.sprite = sprite;
                // A null sprite leaves the background disabled rather than showing an empty image.
                _imgBg.enabled = sprite != null;
            }, false);
        }

        private void Next()
        {
            _index++;
            // Math.Max(1, …) lets an empty story end on its first tap: _index becomes 1, which is
            // at least 1, so Finish runs. With three rows, the taps at index 1 and 2 render, and
            // the third tap finishes.
            if (_index >= Math.Max(1, _lines.Count))
                Finish();
            else
                RenderLine();
        }

        private void RenderLine()
        {
            // There are no rows for this key, so the missing-story message is shown. The next tap
            // then finishes through Next.
            if (_lines.Count == 0)
            {
                _txtSpeaker.text = string.Empty;
                Debug.LogWarning("[ThemeSeason] 劇情 " + _storyKey + " 尚未配表");
                _txtLine.text = TXT_MISSING;
                _txtProgress.text = string.Empty;
                return;
            }

            // _index is always below _lines.Count here, because Next finishes before reaching the
            // count.
            var row = _lines[_index];

            _txtSpeaker.text = Localized(row.CHARACTERS_NAME);
            _txtLine.text = Localized(row.MESSAGE_ID);
            _txtProgress.text = string.Format(TXT_PROGRESS, _index + 1, _lines.Count);

            // 依本行配表套用左右兩格立繪與效果
            for (var i = 0; i < _slots.Length; i++)
                ApplySlot(_slots[i], ItemAt(row.CHARACTERS_IMAGE, i), ItemAt(row.CHARACTERS_EFFECT, i));
        }

        private void Finish()
        {
            // Hiding the slots bumps their Seq, which also voids portrait loads still in flight.
            HideAllSlots();
            HideCanvas();

            var cb = _onDone;
            _onDone = null;
            ThemeSeasonPlatform.Service.MarkStoryRead(_storyKey, cb);
        }

        private static string ItemAt(List<string> list, int index)
        {
            return list == null || index >= list.Count ? null : list[index]?.Trim();
        }

        /// <summary>立繪值：配表圖片 key／未配、<c>0</c> 或效果 <c>none</c>＝這格無立繪（隱藏）。
        /// 載入失敗視為無立繪（隱藏），避免顯示殘影。</summary>
        private void ApplySlot(CharSlot slot, string characterId, string effect)
        {
            // An empty key, "0", or the effect none all clear the slot.
            if (string.IsNullOrEmpty(characterId) || characterId == "0" || effect == "none")
            {
                HideSlot(slot);
                return;
            }

            // out：這格本來就是空的 → 直接收掉
            if (effect == "out" && !slot.Img.gameObject.activeSelf)
            {
                HideSlot(slot);
                return;
            }

            // Bumping Seq makes any earlier pending load or out-completion for this slot stale.
            var seq = ++slot.Seq;
            Singleton<TextureCacheData>.Inst.LoadData(characterId, sprite =>
            {
                // `this == null` relies on Unity's overloaded equality to detect a destroyed page.
                // The seq check drops loads that a newer request has overtaken.
                if (this == null || slot.Img == null || seq != slot.Seq) return;

                // A failed load hides the slot instead of leaving the previous portrait visible.
                if (sprite == null)
                {
                    HideSlot(slot);
                    return;
                }

                slot.Img.sprite = sprite;
                slot.Img.gameObject.SetActive(true);
                // seq is passed on so that the delayed hide of the out effect can check it is
                // still current.
                PlayEffect(slot, effect, seq);
            });
        }

        private void PlayEffect(CharSlot slot, string effect, int seq)
        {
            var img = slot.Img;
            var rect = slot.Rect;
            // Stops any running tweens and restores the base position, so effects never stack or
            // start from a displaced spot.
            img.DOKill();
            rect.DOKill();
            rect.anchoredPosition = slot.BasePos;

            // This is read after the reset to BasePos, so every movement is measured from the rest
            // position.
            var originalPos = rect.localPosition;
            float side = slot.IsLeft ? -1f : 1f; // 左角色從左飛入／滑出，右角色從右

            switch (effect)
            {
                case "active": // 高亮：亮度全開、浮到最上層
                    img.color = Color.white;
                    // SetAsLastSibling draws this portrait above the other slot.
                    rect.SetAsLastSibling();
                    break;

                case "dim": // 退居二線：變灰
                    // A slot left transparent, for example with alpha 0 from HideSlot, is first
                    // made opaque white, so the 0.3 s tween to gray starts from a visible image.
                    if (img.color.a < 1f) img.color = Color.white;
                    img.DOColor(Color.gray, 0.3f);
                    break;

                case "in": // 飛入（由外側滑入）
                    // The slot starts 300 units outside its side (x −300 on the left, +300 on the
                    // right) and slides and fades in over 0.35 s.
                    rect.localPosition = originalPos + new Vector3(side * 300f, 0, 0);
                    img.color = new Color(1, 1, 1, 0);
                    rect.DOLocalMove(originalPos, 0.35f);
                    img.DOFade(1f, 0.35f);
                    break;

                case "out": // 飛出（滑出並淡出）
                    img.color = Color.white;
                    rect.DOLocalMove(originalPos + new Vector3(side * 300f, 0, 0), 0.35f)
                        .OnComplete(() =>
                        {
                            // The hide runs only if no newer load or hide has bumped Seq since
                            // this effect started.
                            if (seq == slot.Seq) HideSlot(slot);
                        });
                    img.DOFade(0f, 0.35f);
                    break;

                case "shock": // 驚嚇：震動
                    img.color = Color.white;
                    // Shakes for 0.4 s with strength 10, vibrato 20 and randomness 90.
                    rect.DOShakePosition(0.4f, 10f, 20, 90f);
                    break;

                case "jump": // 跳動
                    img.color = Color.white;
                    // Rises 80 units in 0.25 s, then falls back to its original y in another 0.25
                    // s.
                    rect.DOLocalMoveY(originalPos.y + 80f, 0.25f).SetEase(Ease.OutQuad)
                        .OnComplete(() => rect.DOLocalMoveY(originalPos.y, 0.25f).SetEase(Ease.InQuad));
                    break;

                case "glitch": // 聲波干擾效果：維持正常顯示
                    img.color = Color.white;
                    break;

                default:
                    img.color = Color.white; // effect 為空也視同正常顯示
                    if (!string.IsNullOrEmpty(effect))
                        Debug.LogWarning("[ThemeSeason] 劇情 " + _storyKey + " 未支援的角色效果值「" + effect + "」，已退回正常顯示");
                    break;
            }
        }

        private static void HideSlot(CharSlot slot)
        {
            // Null-safe, so a slot that was never created is skipped.
            if (slot?.Img == null) return;
            // Bumping Seq invalidates pending sprite loads and out-completions for this slot.
            slot.Seq++;
            slot.Img.DOKill();
            slot.Rect.DOKill();
            slot.Rect.anchoredPosition = slot.BasePos;
            slot.Img.sprite = null;
            // Alpha 0 together with the inactive object makes a later re-show start from
            // transparent.
            slot.Img.color = new Color(1, 1, 1, 0);
            slot.Img.gameObject.SetActive(false);
        }

        private void HideAllSlots()
        {
            foreach (var slot in _slots) HideSlot(slot);
        }

        private static string Localized(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            var text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
            // Falls back to the key itself when no localized text is found.
            return !string.IsNullOrEmpty(text) ? text : key;
        }

        private GameObject Select(string name)
        {
            return Utilities.Select(RootTransformCache, transform, name);
        }

        private sealed class CharSlot
        {
            public readonly Image Img;
            public readonly RectTransform Rect;
            public readonly bool IsLeft;
            public readonly Vector2 BasePos;
            /// <summary>
            /// Per-slot request counter, bumped by ApplySlot and HideSlot and compared inside
            /// callbacks.
            /// </summary>
            public int Seq;

            public CharSlot(Image img, bool isLeft)
            {
                Img = img;
                Rect = img.rectTransform;
                IsLeft = isLeft;
                BasePos = Rect.anchoredPosition;
            }
        }
    }
}
