/*
 * Drives the profile icon picker panel. A UserProfileEvent of type OpenEditorIcon builds an
 * ordered icon list from the cached icon catalogue and the character skin table, hands it to the
 * recycle scroll view and shows the canvas. Picks from the scroll view arrive through IconCallback
 * and only update _avatarId and the highlighted cell; nothing is sent until confirm. Cancel, a
 * background tap, a CloseUserProfileIconSet back event and confirm all go through OnClose, which
 * sets _isQuitting so the scale-out and delayed hide start once. A NormalLobby event hides the
 * panel at once.
 */
using System.Collections.Generic;
using Lobby;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;
using Cysharp.Threading.Tasks;

namespace Utility
{
    public class CanvasUserProfileEditorIcon : BaseUIController, IEventListener<UserProfileEvent>, IEventListener<BackEvent>,
        IEventListener<LobbyEvent>
    {
        private const string BackgroundCloseNodeName = "BackgroundCloseFullScreenScaler";
        private const string BtnCancelNodeName = "btn_Cancel";
        private const string BtnConfirmNodeName = "btn_Confrim";
        private const string TxtEditorIconTitleNodeName = "txt_EditorIconTitle";
        private const string TxtCancelNodeName = "txt_Cancel";
        private const string TxtConfirmNodeName = "txt_Confrim";
        /// <summary>
        /// Milliseconds to wait before hiding, so the CharacterScale scale-out started in
        /// OnQuitCanvasAsync can play before HideCanvas resets the modules.
        /// </summary>
        private const int QuitAnimationDelayMs = 300;

        [SerializeField, FormerlySerializedAs("RecycleScrollView")]
        private EditorIconScrollInitialize _recycleScrollView;

        [SerializeField, FormerlySerializedAs("Content")]
        private RectTransform _content;

        [SerializeField, FormerlySerializedAs("character")]
        private Character _character;

        /// <summary>
        /// Icon id currently picked in the panel. It is seeded from the player's saved icon on open
        /// and overwritten by OnIconCallback. On confirm it is compared with SelfInfo.Icon to
        /// decide whether to send.
        /// </summary>
        private int _avatarId;
        /// <summary>
        /// Guards OnClose and OnConfirm against repeat calls while the quit animation runs; both
        /// HideCanvas and ShowCanvas clear it again.
        /// </summary>
        private bool _isQuitting = false;

        private List<IconEdit> _iconList = new List<IconEdit>();
        private Text txt_EditorIconTitle;
        private Text txt_Cancel;
        private Text txt_Confirm;
        private BackgroundCloseActor _backgroundCloseActor;

        public void OnEventTrigger(LobbyEvent events)
        {
            // Returning to the normal lobby hides the panel at once, skipping the scale-out
            // animation and the position update that OnClose performs.
            if (events.Type == LobbyEventType.NormalLobby)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(BackEvent events)
        {
            if (events.Type != BackEventType.CloseUserProfileIconSet) return;
            OnClose();
        }

        public void OnEventTrigger(UserProfileEvent events)
        {
            if (events.Type != UserProfileEventType.OpenEditorIcon) return;

            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.UserProfileIconSet);

            _avatarId = Singleton<CacheData>.Inst.SelfInfo.Icon;

            IconEdit currentIconEdit = null;
            List<IconEdit> ownedIconEdits = new List<IconEdit>();
            List<IconEdit> unownedIconEdits = new List<IconEdit>();

            // Collects every skin id of every character in the table. An icon counts as owned when
            // its id appears here, so icon ids are matched directly against skin ids. Duplicates
            // are harmless because only membership is tested.
            List<int> ownedIconIds = new List<int>();
            foreach (CharacterClass character in Singleton<CharacterTable>.Inst.GetAllCharacters())
            {
                foreach (int skinId in character.CHARACTERS_SKINS)
                {
                    ownedIconIds.Add(skinId);
                }
            }

            foreach (IconInfo iconInfo in Singleton<CacheData>.Inst.IconListInfo.Icons)
            {
                IconEdit iconEdit = new IconEdit();

                // IndexOf is a linear search, so building the list costs roughly icons times
                // skins.
                if (ownedIconIds.IndexOf(iconInfo.ID) != -1)
                {
                    iconEdit.ID = iconInfo.ID;
                    iconEdit.Having = true;

                    // The equipped icon is held apart so it can lead the list instead of sitting
                    // among the other owned icons in catalogue order.
                    if (iconInfo.ID == Singleton<CacheData>.Inst.SelfInfo.Icon)
                    {
                        currentIconEdit = iconEdit;
                    }
                    else
                    {
                        ownedIconEdits.Add(iconEdit);
                    }
                }
                else
                {
                    iconEdit.ID = iconInfo.ID;
                    iconEdit.Having = false;
                    unownedIconEdits.Add(iconEdit);
                }
            }

            // Order is the equipped icon first, then other owned icons, then unowned ones, each
            // group keeping catalogue order. Example: catalogue [5,7,9], owned skins {7,9},
            // equipped 9 gives [9,7,5]. An equipped id that is not among owned skins lands in the
            // unowned group and does not lead.
            _iconList = new List<IconEdit>();
            if (currentIconEdit != null)
                _iconList.Add(currentIconEdit);
            foreach (IconEdit iconEdit in ownedIconEdits)
                _iconList.Add(iconEdit);
            foreach (IconEdit iconEdit in unownedIconEdits)
                _iconList.Add(iconEdit);

            // PickedId and the list are both set before RefreshData rebuilds the cells, so the
            // saved icon is drawn as picked.
            _recycleScrollView.PickedId = _avatarId;
            _recycleScrollView.SetListBank(_iconList);
            _recycleScrollView.RefreshData();

            ShowCanvas();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            _isQuitting = false;

            // Undoes the scale applied by ShowCanvas or OnQuitCanvasAsync, so the next open starts
            // from the reset state.
            foreach (CharacterScale characterScale in _character.FindModules<CharacterScale>())
            {
                characterScale.ResetModule();
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();

            _isQuitting = false;
            // Labels are read from localization on every show, so a language change between opens
            // is picked up.
            txt_EditorIconTitle.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8238");
            txt_Cancel.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("14");
            txt_Confirm.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("71");
            _backgroundCloseActor.OpenBackgroundClose();

            foreach (CharacterScale characterScale in _character.FindModules<CharacterScale>())
            {
                characterScale.DoScale(null);
            }

            // Scroll content returns to its starting anchored position on every open.
            _content.anchoredPosition = Vector2.zero;
        }

        public void OnQuitCanvas()
        {
            // Fire-and-forget: the caller returns at once, without waiting for the delay inside
            // OnQuitCanvasAsync.
            OnQuitCanvasAsync().Forget();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            _character.Initialization();
            _recycleScrollView.Initialization();

            _backgroundCloseActor = RootTransformCache.Select(transform, BackgroundCloseNodeName).GetOrAddComponent<BackgroundCloseActor>();
            // ShowCanvas uses these Text and background references without null checks, so these
            // node names must exist under this transform.
            txt_EditorIconTitle = RootTransformCache.Select(transform, TxtEditorIconTitleNodeName).GetComponent<Text>();
            txt_Cancel = RootTransformCache.Select(transform, TxtCancelNodeName).GetComponent<Text>();
            txt_Confirm = RootTransformCache.Select(transform, TxtConfirmNodeName).GetComponent<Text>();

            _backgroundCloseActor.InitializeUI();
            // A background tap takes the same guarded close path as Cancel.
            _backgroundCloseActor.CloseCallback = OnClose;
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            RootTransformCache.Select(transform, BtnCancelNodeName).AddComponent<ClickEventWithSound>()
                .OnClickCall = OnClose;
            RootTransformCache.Select(transform, BtnConfirmNodeName).AddComponent<ClickEventWithSound>()
                .OnClickCall = OnConfirm;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<UserProfileEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);

            // Paired with the -= in UnregisterEvent; registering twice without unregistering would
            // call OnIconCallback twice per pick.
            _recycleScrollView.IconCallback += OnIconCallback;
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<UserProfileEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);

            _recycleScrollView.IconCallback -= OnIconCallback;
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // The panel starts hidden; this also clears _isQuitting and resets the character
            // scale.
            HideCanvas();
        }

        private async UniTaskVoid OnQuitCanvasAsync()
        {
            foreach (CharacterScale characterScale in _character.FindModules<CharacterScale>())
            {
                characterScale.DoScaleOut(null);
            }

            // _isQuitting stays true across this delay, so clicks during it are ignored;
            // HideCanvas clears it afterwards.
            await UniTask.Delay(QuitAnimationDelayMs);
            ResetScrollState();
            HideCanvas();
        }

        private void OnClose()
        {
            if (_isQuitting) return;
            _isQuitting = true;
            // The navigation position goes back to the profile screen before the animation starts.
            Singleton<CacheData>.Inst.SetNowPosition(NowPosition.UserProfile);
            OnQuitCanvas();
        }

        private void OnConfirm()
        {
            if (_isQuitting) return;
            // A request is sent only when the pick differs from the saved icon. SelfInfo.Icon is
            // not changed here, so the next open reads whatever the cache holds then.
            if (_avatarId != Singleton<CacheData>.Inst.SelfInfo.Icon)
            {
                Singleton<ClientSend>.Inst.SelfIcon(_avatarId, "");
            }
            OnClose();
        }

        private void ResetScrollState()
        {
            _recycleScrollView.Unpick();
        }

        private void OnIconCallback(int id)
        {
            _avatarId = id;
            // The previous highlight is cleared before the new one is marked, so only one cell
            // shows as picked.
            ResetScrollState();
            _recycleScrollView.IsPick(id);
        }
    }
}
