/*
 * Drives a two-tab strip, library and store, whose nodes are found by name under a given root.
 * Bind must run first: it locates the buttons, selection highlights and labels, and hooks clicks
 * to OnClickTab. SetSelected then lights the chosen tab, refreshes both labels and dims each tab
 * that MallRoom reports as locked. Any missing node is skipped instead of raising an error.
 */
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    // 神書院 Mall 共用 Tab 列：圖書館 | 商店。
    //
    // 它不是 Canvas，所以不會自己 Bind —— 由持有同一個 Transform 的容器綁：
    //     new MallTabBar().Bind(transform);
    //
    // 解鎖狀態以「整顆按鈕透明度」表達。
    // 所有點擊路徑最後都走 MallRoom.SwitchTo。
    public class MallTabBar
    {
        // 結構綁定 = 「在 prefab 裡按這個名字找」，全集中在這裡。
        private const string NodeBtnLibrary = "btn_MallTabLibrary";
        private const string NodeBtnStore = "btn_MallTabStore";
        private const string NodeImgLibraryOn = "img_MallTabLibraryOn";
        private const string NodeImgStoreOn = "img_MallTabStoreOn";
        private const string NodeTxtLibrary = "txt_MallTabLibrary";
        private const string NodeTxtStore = "txt_MallTabStore";

        // 鎖住的按鈕以 CanvasGroup.alpha 整顆調淡，不逐張換圖。
        private const float LockedAlpha = 0.55f;

        // Localization id："40" 圖書館、"61" 商店
        // 查不到文字時改用 fallback。
        private const string LocLibrary = "40";
        private const string LocStore = "61";
        private const string FallbackLibrary = "圖書館";
        private const string FallbackStore = "商店";

        private GameObject _btnLibrary;
        private GameObject _btnStore;
        private GameObject _libraryOn;
        private GameObject _storeOn;
        private Text _libraryText;
        private Text _storeText;

        // 圖書館按鈕的 RectTransform，尚未綁定時為 null。
        public RectTransform LibraryButtonRect => _btnLibrary != null ? _btnLibrary.transform as RectTransform : null;

        // root = 持有 Tab 列的 Transform（prefab 內一律按名稱找，不用 hierarchy 索引）
        public void Bind(Transform root)
        {
            _btnLibrary = Find(root, NodeBtnLibrary);
            _btnStore = Find(root, NodeBtnStore);
            if (_btnLibrary != null)
            {
                // Each handler captures its own tab, so both buttons share OnClickTab.
                _btnLibrary.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => OnClickTab(MallTab.Library);
            }
            if (_btnStore != null)
            {
                _btnStore.GetOrAddComponent<ClickEventWithSound>().OnClickCall = () => OnClickTab(MallTab.Store);
            }

            _libraryOn = Find(root, NodeImgLibraryOn);
            _storeOn = Find(root, NodeImgStoreOn);
            // A missing node or a node without a Text leaves the label null, and SetSelected then
            // skips it.
            _libraryText = Find(root, NodeTxtLibrary)?.GetComponent<Text>();
            _storeText = Find(root, NodeTxtStore)?.GetComponent<Text>();
        }

        // 更新選取態、文字與鎖定狀態
        public void SetSelected(MallTab tab)
        {
            // Exactly the selected tab's highlight is turned on and the other is turned off.
            if (_libraryOn != null) _libraryOn.SetActive(tab == MallTab.Library);
            if (_storeOn != null) _storeOn.SetActive(tab == MallTab.Store);

            if (_libraryText != null) _libraryText.text = Localized(LocLibrary, FallbackLibrary);
            if (_storeText != null) _storeText.text = Localized(LocStore, FallbackStore);

            // Dimming is visual only; the click handlers set in Bind do not check the lock.
            ApplyLockState(_btnLibrary, MallRoom.IsUnlocked(MallTab.Library));
            ApplyLockState(_btnStore, MallRoom.IsUnlocked(MallTab.Store));
        }

        private static void OnClickTab(MallTab tab)
        {
            // 目標為抽卡時，只有位於抽卡相關位置才允許切換。
            if (CacheData.Inst.NowLobbyTarget == LobbyTarget.Gacha)
            {
                NowPosition nowPosition = CacheData.Inst.GetNowPosition();
                // While the lobby target is the gacha, clicks are ignored unless the current
                // position is one of the three gacha positions.
                if (nowPosition != NowPosition.Gacha &&
                    nowPosition != NowPosition.GachaDefault &&
                    nowPosition != NowPosition.GachaEvent)
                {
                    return;
                }
            }

            MallRoom.SwitchTo(tab);
        }

        private static void ApplyLockState(GameObject button, bool unlocked)
        {
            if (button == null) return;

            CanvasGroup group = button.GetComponent<CanvasGroup>();
            // The CanvasGroup is added on first use and reused on later calls.
            if (group == null) group = button.AddComponent<CanvasGroup>();

            // CanvasGroup alpha also fades every child graphic, so the whole button dims together.
            group.alpha = unlocked ? 1f : LockedAlpha;
        }

        // 查不到或空字串時回傳 fallback。
        private static string Localized(string id, string fallback)
        {
            string result = LocalizationMGR.Inst.GetLocalizedString(id);
            return string.IsNullOrEmpty(result) ? fallback : result;
        }

        private static GameObject Find(Transform root, string name)
        {
            if (root == null) return null;

            // `includeInactive: true` —— 未啟用的節點也找得到。
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name) return child.gameObject;
            }
            return null;
        }
    }
}
