/*
 * Drives an upgrade modal whose UI nodes are found by name under the root passed to Bind, and
 * renders a SocietiesUpgradeSnapshot built elsewhere. Bind must run first. Open and Refresh then
 * fill the title, info rows, step rows and submit button, either from template clones or through
 * an optional ISocietiesUpgradeLayout. A Ready press goes through a message-box confirmation or
 * the layout's confirm step, then calls the caller's onSubmit and starts a three-second submit
 * timeout. The caller ends that state with OnSubmitSucceeded or OnSubmitFailed, or after a timeout
 * with OnDataRefreshed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 建國計畫升級的小視窗。同一個視窗承載兩種動作：
    /// ① 掛單欄位擴充（CS_ClubSetting）
    /// ② 升級社團計畫（CS_ClubPlanUpLv）
    /// 視窗只負責「文案」與「把按鈕丟出去」兩件事；送封包、結算全部交給外部。
    /// </summary>
    public class SocietiesUpgradeWindow
    {
        private const string NodeModal = "UpgradeModal";
        private const string NodeMask = "img_UpgradeMask";
        private const string NodeTitle = "txt_UpgradeTitle";
        private const string NodeHint = "txt_UpgradeHint";
        private const string NodeRowRoot = "UpgradeRowRoot";
        private const string NodeRowTemplate = "UpgradeRowTemplate";
        private const string NodeRowTitle = "txt_UpgradeRowTitle";
        private const string NodeRowDesc = "txt_UpgradeRowDesc";
        private const string NodeRowChip = "txt_UpgradeRowChip";
        private const string NodeSubmit = "btn_UpgradeSubmit";
        private const string NodeSubmitText = "txt_UpgradeSubmit";
        private const string NodeCost = "txt_UpgradeCost";
        private const string NodeClose = "btn_UpgradeClose";
        private const string NodeBack = "btn_UpgradeBack";
        private const string NodeTapClose = "txt_UpgradeTapClose";
        private const string NodeCloseHint = "txt_UpgradeCloseHint";
        private const float DisabledAlpha = 0.55f;
        private const float RowGap = 8f;

        private GameObject _modal;
        private Text _title;
        private Text _hint;
        private Text _closeHint;
        private RectTransform _rowRoot;
        private GameObject _rowTemplate;
        private GameObject _submit;
        private Text _submitText;
        private Text _cost;
        /// <summary>
        /// Three label/value text pairs, found by the numbered node names built in Bind.
        /// </summary>
        private readonly Text[] _infoLabels = new Text[3];
        private readonly Text[] _infoValues = new Text[3];
        private SocietiesUpgradeSnapshot _snapshot;
        private Func<string> _titleProvider;
        private Func<string[]> _labelProvider;
        private Action _onSubmit;
        /// <summary>
        /// Pool of cloned rows; it only grows, and clones beyond the current row count are hidden
        /// rather than destroyed.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();
        private Image _submitImage;
        private Sprite _spriteNormal;
        private Sprite _spriteDisabled;
        /// <summary>
        /// _submitting blocks further presses and dims the button; _awaitingRefetch is set when the
        /// timeout fires, so a later OnDataRefreshed can clear _submitting.
        /// </summary>
        private bool _submitting;
        private bool _awaitingRefetch;
        private CancellationTokenSource _submitCts;
        private Action _onTimeout;
        private const float SubmitTimeoutSeconds = 3f;
        private const string MsgTimeout = "772";
        private ISocietiesUpgradeLayout _layout;
        /// <summary>
        /// True while a layout with a confirm step shows the cost before the second press; Open,
        /// Close and non-Ready refreshes reset it.
        /// </summary>
        private bool _confirmStep;

        public bool IsOpen => _modal != null && _modal.activeSelf;

        /// <summary>綁到外部實例化後傳進來的視窗根節點。</summary>
        public void Bind(Transform root, Func<string> title, Func<string[]> infoLabels, Action onSubmit, Action onTimeout,
                         Sprite spriteNormal = null, Sprite spriteDisabled = null, ISocietiesUpgradeLayout layout = null)
        {
            _layout = layout;
            _onSubmit = onSubmit;
            _onTimeout = onTimeout;
            _spriteNormal = spriteNormal;
            _spriteDisabled = spriteDisabled;
            // Without the modal node Bind stops here and all node fields stay null, so Open and
            // Refresh then do nothing.
            _modal = Find(root, NodeModal);
            if (_modal == null)
                return;

            Transform t = _modal.transform;
            _title = Text(t, NodeTitle);
            _hint = Text(t, NodeHint);
            _closeHint = Text(t, NodeTapClose) ?? Text(t, NodeCloseHint);
            _submitText = Text(t, NodeSubmitText);
            _cost = Text(t, NodeCost);
            _submit = Find(t, NodeSubmit);
            _submitImage = _submit != null ? _submit.GetComponent<Image>() : null;
            _rowTemplate = Find(t, NodeRowTemplate);
            var rowRootGo = Find(t, NodeRowRoot);
            _rowRoot = rowRootGo != null ? rowRootGo.GetComponent<RectTransform>() : null;
            for (int i = 0; i < _infoLabels.Length; i++)
            {
                _infoLabels[i] = Text(t, $"txt_UpgradeInfo{i + 1}Label");
                _infoValues[i] = Text(t, $"txt_UpgradeInfo{i + 1}Value");
            }
            _titleProvider = title;
            _labelProvider = infoLabels;

            BindClick(Find(t, NodeClose), Close);
            BindClick(Find(t, NodeMask), Close);
            BindClick(_submit, OnClickSubmit);
            BindClick(Find(t, NodeBack), OnClickBack);
            _layout?.Bind(t);

            // 範本列只當來源，永遠不直接顯示；顯示時依資料 clone 出來。
            if (_rowTemplate != null)
                _rowTemplate.SetActive(false);

            _modal.SetActive(false);
        }

        /// <summary>打開視窗。infoValues 對應三行資訊列的「值」（4 格 / 1／3 等）。</summary>
        public void Open(SocietiesUpgradeSnapshot snapshot, params string[] infoValues)
        {
            if (_modal == null)
                return;
            _confirmStep = false;
            Show(snapshot, infoValues);
        }

        /// <summary>
        /// Shared by Open and Refresh; each call pushes the close hint onto
        /// SocietiesCloseHintStack, and Close pops it.
        /// </summary>
        private void Show(SocietiesUpgradeSnapshot snapshot, string[] infoValues)
        {
            ApplyStaticTexts();
            _snapshot = snapshot;
            for (int i = 0; i < _infoValues.Length; i++)
                SetText(_infoValues[i], i < infoValues.Length ? infoValues[i] : string.Empty);
            BuildRows();
            ApplyButton();
            _modal.SetActive(true);
            SocietiesCloseHintStack.Push(_closeHint);
        }

        /// <summary>
        /// Close leaves the submitting state alone, so a window closed mid-submit reopens with a
        /// dimmed, untappable button until a submit callback or a post-timeout OnDataRefreshed ends
        /// it.
        /// </summary>
        public void Close()
        {
            if (_modal != null)
                _modal.SetActive(false);
            SocietiesCloseHintStack.Pop(_closeHint);
            _confirmStep = false;
        }

        /// <summary>升級已確認套用後結束送出狀態並關閉視窗。</summary>
        public void OnSubmitSucceeded()
        {
            EndSubmit();
            Close();
        }

        public void OnSubmitFailed()
        {
            EndSubmit();
        }

        /// <summary>社團資料推送過來時，若逾時後正在等待刷新則結束送出狀態。</summary>
        public void OnDataRefreshed()
        {
            // Before a timeout this does nothing, leaving OnSubmitSucceeded or OnSubmitFailed to
            // end the submit.
            if (_awaitingRefetch)
                EndSubmit();
        }

        public void Refresh(SocietiesUpgradeSnapshot snapshot, params string[] infoValues)
        {
            if (!IsOpen)
                return;
            // A snapshot that is no longer Ready drops the confirm step; a refresh that is still
            // Ready keeps it.
            if (snapshot == null || snapshot.Button != SocietiesUpgradeButton.Ready)
                _confirmStep = false;
            Show(snapshot, infoValues);
        }

        private void ApplyStaticTexts()
        {
            SetText(_title, _titleProvider != null ? _titleProvider() : string.Empty);
            SetText(_hint, SocietiesUpgradeDefine.HintText);
            string[] labels = _labelProvider != null ? _labelProvider() : null;
            for (int i = 0; i < _infoLabels.Length; i++)
                SetText(_infoLabels[i], labels != null && i < labels.Length ? labels[i] : string.Empty);
        }

        private void BuildRows()
        {
            // With a layout, row rendering is handed over entirely and the template clones are not
            // touched.
            if (_layout != null)
            {
                if (_snapshot != null)
                    _layout.Render(_snapshot, _confirmStep);
                return;
            }
            if (_rowTemplate == null || _rowRoot == null || _snapshot == null)
                return;

            List<SocietiesUpgradeRow> rows = _snapshot.Rows;
            while (_rows.Count < rows.Count)
            {
                GameObject go = UnityEngine.Object.Instantiate(_rowTemplate, _rowRoot);
                go.name = $"{NodeRowTemplate}_{_rows.Count}";
                _rows.Add(go);
            }

            // Rows stack downward by template height plus RowGap; with a 60-unit template, the
            // third row (i = 2) sits at y = -136.
            float h = ((RectTransform)_rowTemplate.transform).sizeDelta.y;
            for (int i = 0; i < _rows.Count; i++)
            {
                GameObject go = _rows[i];
                bool active = i < rows.Count;
                go.SetActive(active);
                if (!active)
                    continue;

                ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, -i * (h + RowGap));
                SocietiesUpgradeRow row = rows[i];
                SetText(Text(go.transform, NodeRowTitle), row.Title);
                SetText(Text(go.transform, NodeRowDesc), row.Desc);
                SetText(Text(go.transform, NodeRowChip), row.Chip);

                // A CanvasGroup is added once when absent and reused afterwards; only Locked rows
                // are dimmed.
                CanvasGroup cg = go.GetComponent<CanvasGroup>();
                if (cg == null)
                    cg = go.AddComponent<CanvasGroup>();
                cg.alpha = row.State == SocietiesUpgradeState.Locked ? DisabledAlpha : 1f;
            }
        }

        private void ApplyButton()
        {
            if (_snapshot == null)
                return;

            // The layout may replace the caption, for example during the confirm step; a null
            // result keeps the snapshot's ButtonText.
            string submitText = _layout?.SubmitText(_snapshot, _confirmStep);
            SetText(_submitText, submitText ?? _snapshot.ButtonText);
            SetText(_cost, _snapshot.CostText);
            bool maxed = _snapshot.Button == SocietiesUpgradeButton.Maxed;
            bool ready = _snapshot.Button == SocietiesUpgradeButton.Ready;
            if (_submit == null)
                return;

            if (_submitImage != null)
            {
                Sprite sprite = ready ? _spriteNormal : _spriteDisabled;
                if (sprite != null)
                    _submitImage.sprite = sprite;
            }
            CanvasGroup cg = _submit.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = _submit.AddComponent<CanvasGroup>();
            bool hasSprite = _submitImage != null && _spriteDisabled != null;
            // Full alpha needs no submit in progress plus either a Ready button or a disabled
            // sprite. A Blocked button with a disabled sprite stays at 1; without one it fades to
            // 0.55.
            cg.alpha = (ready || hasSprite) && !_submitting ? 1f : DisabledAlpha;
            // Only Maxed and submitting stop taps, so Blocked and NotReady presses still reach
            // OnClickSubmit to show their tips.
            cg.blocksRaycasts = !maxed && !_submitting;
        }

        private void OnClickSubmit()
        {
            // Presses during a submit are ignored, which keeps onSubmit from running twice.
            if (_snapshot == null || _submitting)
                return;
            switch (_snapshot.Button)
            {
                case SocietiesUpgradeButton.Ready:
                    // 沒有版面時跳確認框；有版面且需確認步驟時先看見本次消耗再確認。
                    if (_layout == null) { ShowConfirm(); break; }
                    // On the layout path, a HasConfirmStep layout submits on the second press;
                    // otherwise the first press submits.
                    if (_layout.HasConfirmStep && !_confirmStep) { SetConfirmStep(true); break; }
                    BeginSubmit();
                    _onSubmit?.Invoke();
                    break;
                case SocietiesUpgradeButton.Blocked:
                    // The tip key is the fund or club-level message that Classify stored.
                    ShowTip(_snapshot.BlockedLocKey);
                    break;
                case SocietiesUpgradeButton.NotReady:
                    Utility.TipEvent.Trigger(Utility.TipEventType.Fade, SocietiesUpgradeDefine.NotReadyText);
                    break;
                case SocietiesUpgradeButton.Maxed:
                    break;
            }
        }

        /// <summary>
        /// Back first leaves the confirm step, and closes the window only when not in it.
        /// </summary>
        private void OnClickBack()
        {
            if (_confirmStep)
            {
                SetConfirmStep(false);
                return;
            }
            Close();
        }

        private void SetConfirmStep(bool on)
        {
            _confirmStep = on;
            BuildRows();
            ApplyButton();
        }

        private void ShowConfirm()
        {
            var box = Utility.Singleton.MonoSingleton<Utility.BaseServiceLocator>.Inst
                .GetService<Utility.CanvasMessageBox>();
            // Without a message-box service the submit callback runs at once, without BeginSubmit,
            // so no submitting state or timeout starts.
            if (box == null)
            {
                _onSubmit?.Invoke();
                return;
            }
            ShowConfirmAsync(box).Forget();
        }

        private async UniTaskVoid ShowConfirmAsync(Utility.CanvasMessageBox box)
        {
            string body = _snapshot.ConfirmText;
            string cancel = Localized("14", "取消");
            string ok = Localized("71", "確定");
            var result = await box.ShowSubmitWindowResult(string.Empty, body, cancel, ok);
            if (result != Utility.MessageBox.BoxResult.Confirm)
                return;   // 取消時安靜返回：不送封包、不飄字
            // The window may have closed while the box was shown; then nothing is sent.
            if (!IsOpen)
                return;
            BeginSubmit();
            _onSubmit?.Invoke();
        }

        private void BeginSubmit()
        {
            _submitting = true;
            _awaitingRefetch = false;
            ApplyButton();
            // Any earlier timeout is cancelled before a fresh token starts a new three-second
            // wait.
            _submitCts?.Cancel();
            _submitCts?.Dispose();
            _submitCts = new CancellationTokenSource();
            SubmitTimeoutAsync(_submitCts.Token).Forget();
        }

        private void EndSubmit()
        {
            _submitCts?.Cancel();
            _submitCts?.Dispose();
            _submitCts = null;
            _awaitingRefetch = false;
            // The timeout is cancelled either way, but the button is redrawn only when a submit
            // was in progress.
            if (!_submitting)
                return;
            _submitting = false;
            ApplyButton();
        }

        private async UniTaskVoid SubmitTimeoutAsync(CancellationToken token)
        {
            bool cancelled = await UniTask.Delay(TimeSpan.FromSeconds(SubmitTimeoutSeconds), cancellationToken: token)
                .SuppressCancellationThrow();
            // Cancellation means EndSubmit or a newer BeginSubmit ran first.
            if (cancelled)
                return;
            if (_modal == null)
                return;
            // 逾時後改等社團資料刷新才結束送出狀態
            _awaitingRefetch = true;
            // The tip and Close happen only if the window is still visible, but onTimeout is
            // invoked in both cases.
            if (IsOpen)
            {
                Utility.TipEvent.Trigger(Utility.TipEventType.Fade, Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString(MsgTimeout));
                Close();
            }
            _onTimeout?.Invoke();
        }

        private static void ShowTip(string locKey)
        {
            if (string.IsNullOrEmpty(locKey))
                return;
            var inst = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst;
            Utility.TipEvent.Trigger(Utility.TipEventType.Fade, inst.GetLocalizedString(locKey));
        }

        /// <summary>
        /// Unlike SocietiesUpgradeDefine.Localized, this always queries LocalizationMGR and leaves
        /// slash-n sequences as they are.
        /// </summary>
        private static string Localized(string id, string fallback)
        {
            var inst = Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst;
            string value = inst.GetLocalizedString(id);
            return !string.IsNullOrEmpty(value) ? value : fallback;
        }

        // ------------------------------------------------------------------
        // 只依名稱抓節點
        // ------------------------------------------------------------------

        private static GameObject Find(Transform root, string name)
        {
            if (root == null)
                return null;
            // Searches inactive objects and the root itself, and returns the first object whose
            // name matches exactly.
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == name)
                    return all[i].gameObject;
            }
            return null;
        }

        private static Text Text(Transform root, string name)
        {
            GameObject go = Find(root, name);
            return go != null ? go.GetComponent<Text>() : null;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null)
                target.text = value ?? string.Empty;
        }

        private static void BindClick(GameObject go, Action call)
        {
            if (go == null)
                return;
            var ev = go.GetComponent<Utility.UI.ClickEventWithSound>();
            if (ev == null)
                ev = go.AddComponent<Utility.UI.ClickEventWithSound>();
            // Assigning OnClickCall replaces any handler set earlier on the same component.
            ev.OnClickCall = call;
        }
    }
}
