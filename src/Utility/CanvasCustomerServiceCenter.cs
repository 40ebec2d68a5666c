/*
 * Runs the customer-service panel: an open event fills in the account, shows the canvas and scales
 * the attached character in, while a back event, the background close actor or a confirmed message
 * box closes it through a scale-out, a 300 ms wait and a hide. Up to five picture slots sit in a
 * row; slot callbacks keep the byte list, the counter and the visible slots in step, and OnClose
 * clears all three along with the question text and dropdown. The send button only shows a
 * localized tip, and confirming that tip quits the panel.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.UI;
using Utility.Singleton;
using Utility.Extensions;

namespace Utility
{
    public class CanvasCustomerServiceCenter : BaseUIController, IEventListener<CustomerServiceEvent>, IEventListener<BackEvent>
    {
        //UI
        private Dropdown dropdown;
        private InputField inputField_Problem;
        private Text txt_AccountID;
        /// <summary>
        /// Five slots added in InitializeUI in name order, so list position matches the number in
        /// each slot's object name.
        /// </summary>
        private List<CustomerServiceUploadTexture> UploadTextureList = new List<CustomerServiceUploadTexture>();

        /// <summary>
        /// Image bytes in the order slots were filled; OnRemoveTextureCallback relies on slot i
        /// holding entry i.
        /// </summary>
        private List<byte[]> textureData = new List<byte[]>();
        /// <summary>
        /// Raised by each finished upload and lowered by each removal; OnClose sets it back to
        /// zero.
        /// </summary>
        private int setTextureCount;

        /// <summary>
        /// Public, but InitializeUI overwrites it with the Character on this same object.
        /// </summary>
        public Character character;
        private BackgroundCloseActor backgroundCloseActor;

        public void OnEventTrigger(BackEvent events)
        {
            switch (events.Type)
            {
                case BackEventType.CloseCustomerService:
                    OnClose();
                    break;
            }
        }

        public void OnEventTrigger(CustomerServiceEvent events)
        {
            switch (events.Type)
            {
                case CustomerServiceEventType.OpenCustomerService:
                    // A null account shows as empty text instead of null.
                    txt_AccountID.text = CacheData.Inst.SelfInfo.Account ?? "";
                    CacheData.Inst.SetNowPosition(NowPosition.CustomerService);
                    ShowCanvas();
                    backgroundCloseActor.OpenBackgroundClose();
                    // Every CharacterScale module scales in here; HideCanvas and OnQuitCanvas undo
                    // this.
                    foreach (CharacterScale characterScale in character.FindModules<CharacterScale>()) characterScale.DoScale();
                    break;
            }
        }

        //override
        public override void HideCanvas()
        {
            base.HideCanvas();
            foreach (var characterScale in character.FindModules<CharacterScale>())
            {
                // Only modules with ID 0 are reset; the others keep their current state.
                if (characterScale.CharacterModuleID == 0) characterScale.ResetModule();
            }
        }

        /// <summary>
        /// async void: callers continue at once, so OnClose clears its fields while the 300 ms
        /// scale-out is still running.
        /// </summary>
        public async void OnQuitCanvas()
        {
            foreach (var characterScale in character.FindModules<CharacterScale>())
            {
                characterScale.DoScaleOut();
            }

            // Gives the scale-out animation time to play before the canvas is hidden.
            await UniTask.Delay(300);
            HideCanvas();
        }

        //基礎資料
        protected override void InitializeUI()
        {
            base.InitializeUI();

            txt_AccountID = RootTransformCache.Select(transform, "txt_AccountID").GetComponent<Text>();
            inputField_Problem = RootTransformCache.Select(transform, "Problem").GetComponent<InputField>();
            dropdown = RootTransformCache.Select(transform, "Dropdown").GetComponent<Dropdown>();
            UploadTextureList.Add(RootTransformCache.Select(transform, "UploadTexture (0)").GetComponent<CustomerServiceUploadTexture>());
            UploadTextureList.Add(RootTransformCache.Select(transform, "UploadTexture (1)").GetComponent<CustomerServiceUploadTexture>());
            UploadTextureList.Add(RootTransformCache.Select(transform, "UploadTexture (2)").GetComponent<CustomerServiceUploadTexture>());
            UploadTextureList.Add(RootTransformCache.Select(transform, "UploadTexture (3)").GetComponent<CustomerServiceUploadTexture>());
            UploadTextureList.Add(RootTransformCache.Select(transform, "UploadTexture (4)").GetComponent<CustomerServiceUploadTexture>());

            backgroundCloseActor = RootTransformCache.Select(transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            backgroundCloseActor.InitializeUI();
            backgroundCloseActor.CloseCallback = OnClose;

            foreach (var data in UploadTextureList)
            {
                data.Initialize();
                data.FinishCallback = OnUploadTextureCallback;
                data.RemoveCallback = OnRemoveTextureCallback;
            }
            // Initialize hides every slot, so this must come after the loop to leave exactly one
            // add slot visible.
            UploadTextureList[0].Show();

            character = GetComponent<Character>();
            character.Initialization();
            // The panel starts hidden until an OpenCustomerService event arrives.
            HideCanvas();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();

            {
                var _event = RootTransformCache.Select(transform, "btn_Send").GetOrAddComponent<ClickEventWithSound>();
                _event.OnClickCall = DoSendProblem;
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<CustomerServiceEvent>(this);
            EventMGR.Subscribe<BackEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<CustomerServiceEvent>(this);
            EventMGR.UnSubscribe<BackEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
        }

        /// <summary>
        /// Shared close path for the back event and the background close actor; it resets slots,
        /// data and form fields and starts the scale-out.
        /// </summary>
        private void OnClose()
        {
            CacheData.Inst.SetNowPosition(NowPosition.Setting);

            foreach (var data in UploadTextureList)
            {
                data.Reset();
                data.Hide();
            }
            textureData.Clear();
            setTextureCount = 0;
            // After every slot is hidden, only the first empty slot comes back, matching the state
            // InitializeUI leaves.
            UploadTextureList[0].Show();

            OnQuitCanvas();
            inputField_Problem.text = "";
            dropdown.value = 0;
        }

        private void DoSendProblem()
        {
            // An empty question shows tip 362 and returns; anything else shows tip 364. Both go
            // through MessageBoxTip, so confirming either one quits the panel.
            if (inputField_Problem.text == "")
            {
                MessageBoxTip(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("362"));
                return;
            }
            
            MessageBoxTip(MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("364"));

        }

        private async void MessageBoxTip(string content)
        {
            // Waits for the player's answer; only Confirm quits, any other result leaves the panel
            // open.
            var result = await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult(content: content);
            if (result == MessageBox.BoxResult.Confirm)
            {
                OnQuitCanvas();
            }
        }
        /// <summary>
        /// Called by a slot when its image is ready; index 4 is the last of the five slots, so no
        /// further slot is revealed. Example: filling index 2 shows slot 3.
        /// </summary>
        private void OnUploadTextureCallback(int index, byte[] data)
        {
            setTextureCount += 1;
            textureData.Add(data);

            if (index != 4)
            {
                UploadTextureList[index + 1].Show();
            }
        }

        /// <summary>
        /// Compacts the remaining images into the leading slots. Example: three images, remove
        /// index 1: the list keeps entries 0 and 2, slots 0 and 1 get them, slot 2 is reset and
        /// shown as the add slot, slots 3 and 4 stay hidden.
        /// </summary>
        private void OnRemoveTextureCallback(int index)
        {
            foreach (var data in UploadTextureList)
            {
                data.Hide();
            }

            setTextureCount -= 1;
            // Removes by slot index, which works because slot i holds entry i.
            textureData.RemoveAt(index);

            for (int i = 0; i < textureData.Count; i++)
            {
                // The 2x2 size is only a starting value; LoadImage resizes the texture to the
                // decoded image.
                Texture2D texture = new Texture2D(2, 2);
                texture.LoadImage(textureData[i]);
                UploadTextureList[i].SetSperite(texture);
                UploadTextureList[i].Show();
            }

            // At most four images remain after a removal, so this index stays within the five
            // slots.
            UploadTextureList[textureData.Count].Reset();
            UploadTextureList[textureData.Count].Show();
        }
    }
}
