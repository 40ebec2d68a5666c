/*
 * Shows a panel of the local player's skill slots during a match and sends a skill-test request to
 * the server when a slot is clicked. On the TableInit game event it stores the local player's
 * [skill id, level] pairs and fills each slot's icon, frame and ID label from the cached skin
 * info. TableFight and UserReset decide whether the canvas is shown, and TableResult hides it.
 * Each Click_NN hands its slot's pair to ReleaseSkill, which sends one request or, in burst mode,
 * starts a coroutine that sends a run of them, and then toggles the slot panel.
 */
using Utility;
using Utility.Event;
using Utility.Singleton;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

namespace Utility
{
    public class CanvasSkillTest : BaseUIController, IEventListener<GameEvent>,
        IEventListener<FightMatchCharacterEvent>
    {
        public GameObject Layout;
        public Image img_Burst;
        public Text txt_Burst;

        /// <summary>
        /// Mirrors Layout's active state. ShowView flips it, and the match-out event forces it to
        /// false, so the next ShowView opens the panel again.
        /// </summary>
        bool isView;

        /// <summary>
        /// Burst mode sends SKILL_BURST_COUNT requests with SKILL_BURST_INTERVAL seconds between
        /// them and no wait after the last one, so 20 sends take 19 waits, about 0.95 s.
        /// </summary>
        const int SKILL_BURST_COUNT = 20;
        const float SKILL_BURST_INTERVAL = 0.05f;

        static readonly Color BURST_ON_COLOR = new(0.4f, 0.85f, 0.4f, 1f);
        static readonly Color BURST_OFF_COLOR = new(0.75f, 0.75f, 0.75f, 1f);

        bool _isBurst;
        /// <summary>
        /// Non-null while a BurstSkill coroutine runs; ReleaseSkill ignores clicks until BurstSkill
        /// clears it at the end.
        /// </summary>
        Coroutine _burstRoutine;

        /// <summary>
        /// img_buttons, img_Frames and txt_ID are indexed in parallel by slot: SetSkillList writes
        /// element i of each for every entry of SkillIDs, so each list needs at least as many
        /// elements as there are skills.
        /// </summary>
        public List<Image> img_buttons = new();
        public List<Image> img_Frames = new();
        public List<Text> txt_ID = new();
        /// <summary>
        /// One inner list per slot, read as [skill id, level]: SetSkillList uses element 0, and
        /// Click_NN passes elements 0 and 1.
        /// </summary>
        List<List<int>> SkillIDs = new();

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // Only the slot panel is closed here; the canvas itself stays as it was.
            if (events.Type == FightMatchCharacterEventType.OnMatchOutEffect)
            {
                isView = false;
                Layout.SetActive(isView);
            }
        }

        public void OnEventTrigger(GameEvent events)
        {
            switch (events.Type)
            {
                case GameEventType.TableInit:
                    // In a tutorial the slots are not filled, so SkillIDs keeps its previous
                    // contents.
                    if (!Singleton<TutorialData>.Inst.IsTutorial)
                    {
                        Test(events.TableInit);
                    }
                    break;

                case GameEventType.TableFight:
                    // The canvas is shown only when every check holds: the environment is not Dev,
                    // QA_BattleTestTool.IsEnabled is true, it is not a tutorial, and
                    // CacheData.EnterRecord is false. Any failing check hides it, and UserReset
                    // repeats the same chain.
                    if (Singleton<StaticData>.Inst.Environment == Utility.Environment.Dev)
                    {
                        HideCanvas();
                    }
                    else
                    {
                        if (!QA_BattleTestTool.IsEnabled)
                        {
                            HideCanvas();
                        }
                        else
                        {
                            if (Singleton<TutorialData>.Inst.IsTutorial)
                            {
                                HideCanvas();
                            }
                            else
                            {
                                if (Singleton<CacheData>.Inst.EnterRecord)
                                {
                                    HideCanvas();
                                }
                                else
                                {
                                    ShowCanvas();
                                }
                            }
                        }
                    }
                    break;

                case GameEventType.TableResult:
                    HideCanvas();
                    break;

                case GameEventType.UserReset:
                    if (Singleton<StaticData>.Inst.Environment == Utility.Environment.Dev)
                    {
                        HideCanvas();
                    }
                    else
                    {
                        if (!QA_BattleTestTool.IsEnabled)
                        {
                            HideCanvas();
                        }
                        else
                        {
                            if (Singleton<TutorialData>.Inst.IsTutorial)
                            {
                                HideCanvas();
                            }
                            else
                            {
                                if (Singleton<CacheData>.Inst.EnterRecord)
                                {
                                    HideCanvas();
                                }
                                else
                                {
                                    ShowCanvas();
                                }
                            }
                        }
                    }
                    break;
            }
        }

        public override void ShowCanvas()
        {
            base.ShowCanvas();
        }

        /// <summary>
        /// Compares each player's Account with the local account. Every match calls SetSkillList,
        /// so with duplicate entries the last one wins, and a null Players list leaves the slots
        /// untouched.
        /// </summary>
        void Test(TableInit info)
        {
            if (info.Players != null)
            {
                foreach (var d in info.Players)
                {
                    if (d.Account == Singleton<CacheData>.Inst.SelfInfo.Account)
                    {
                        bool enable = Singleton<ResourceService>.Inst.CharacterEnableStatus(d.CharacterID);
                        SetSkillList(d.SkillIDs, enable);
                    }
                }
            }
        }

        /// <summary>
        /// Fills slot i from SkillIDs[i] by finding the skin entry whose ID equals the slot's skill
        /// id. A slot with no matching entry keeps its previous sprite, frame and label.
        /// </summary>
        public void SetSkillList(List<List<int>> skillIDs, bool enable)
        {
            SkillIDs = new List<List<int>>();
            // The caller's list itself is kept, not a copy, so later changes to it reach the
            // Click_NN handlers.
            SkillIDs = skillIDs;

            // Reads the skin info for the same true side that GameData loads for the local player
            // before it raises TableInit.
            GameSkinInfo skinInfo = Singleton<GameSkinCacheData>.Inst.GetSkinInfo(true);

            for (int i = 0; i < SkillIDs.Count; i++)
            {
                int id = SkillIDs[i][0];

                foreach (var data in skinInfo.SkillSkeletonInfo)
                {
                    if (data.ID == id)
                    {
                        // The frame Image is disabled when the entry has no frame sprite; the null
                        // sprite is still assigned below.
                        if (data.Icon_Frame == null)
                        {
                            img_Frames[i].enabled = false;
                        }
                        else
                        {
                            img_Frames[i].enabled = true;
                        }

                        img_buttons[i].sprite = data.Icon_User;
                        img_Frames[i].sprite = data.Icon_Frame;

                        // Unity's implicit bool on the sprite is false when the sprite is missing
                        // or destroyed, and then the skill id is written as the label, e.g.
                        // "1234". When a sprite exists, the label is blank for an enabled
                        // character and shows the id otherwise.
                        if (!data.Icon_User)
                        {
                            txt_ID[i].text = $"{id}";
                        }
                        else
                        {
                            if (enable)
                            {
                                txt_ID[i].text = "";
                            }
                            else
                            {
                                txt_ID[i].text = $"{id}";
                            }
                        }
                        break;
                    }
                }
            }
        }

        public void ShowView()
        {
            isView = !isView;
            Layout.SetActive(isView);
        }

        /// <summary>
        /// Click_00 to Click_07 read fixed slots 0 to 7, so the slot must exist in SkillIDs and its
        /// inner list must hold both id and level.
        /// </summary>
        public void Click_00()
        {
            ReleaseSkill(SkillIDs[0][0], SkillIDs[0][1]);
        }

        public void Click_01()
        {
            ReleaseSkill(SkillIDs[1][0], SkillIDs[1][1]);
        }

        public void Click_02()
        {
            ReleaseSkill(SkillIDs[2][0], SkillIDs[2][1]);
        }

        public void Click_03()
        {
            ReleaseSkill(SkillIDs[3][0], SkillIDs[3][1]);
        }

        public void Click_04()
        {
            ReleaseSkill(SkillIDs[4][0], SkillIDs[4][1]);
        }

        public void Click_05()
        {
            ReleaseSkill(SkillIDs[5][0], SkillIDs[5][1]);
        }

        public void Click_06()
        {
            ReleaseSkill(SkillIDs[6][0], SkillIDs[6][1]);
        }

        public void Click_07()
        {
            ReleaseSkill(SkillIDs[7][0], SkillIDs[7][1]);
        }

        /// <summary>
        /// Flips burst mode and updates its colour and label; a burst that is already running keeps
        /// going.
        /// </summary>
        public void Click_BurstToggle()
        {
            _isBurst = !_isBurst;
            RefreshBurstView();
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<GameEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<GameEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            RefreshBurstView();
            HideCanvas();
        }

        void ReleaseSkill(int id, int level)
        {
            // While a burst is running, the click is dropped entirely, including the ShowView
            // toggle at the end.
            if (_isBurst)
            {
                if (_burstRoutine != null)
                {
                    return;
                }

                _burstRoutine = StartCoroutine(BurstSkill(id, level));
            }
            else
            {
                SendSkill(id, level);
            }

            // Runs right after a single send or right after a burst starts, not when the burst
            // ends.
            ShowView();
        }

        void RefreshBurstView()
        {
            if (img_Burst != null)
            {
                img_Burst.color = _isBurst ? BURST_ON_COLOR : BURST_OFF_COLOR;
            }

            if (txt_Burst != null)
            {
                txt_Burst.text = _isBurst
                    ? $"連發 x{SKILL_BURST_COUNT} ON"
                    : $"連發 x{SKILL_BURST_COUNT} OFF";
            }
        }

        void SendSkill(int id, int level)
        {
            Singleton<ClientSend>.Inst.UserSkillTest(id, level);
        }

        /// <summary>
        /// One WaitForSeconds is reused for every wait. Clearing _burstRoutine after the last send
        /// allows the next burst to start.
        /// </summary>
        IEnumerator BurstSkill(int id, int level)
        {
            WaitForSeconds wait = new(SKILL_BURST_INTERVAL);

            for (int i = 0; i < SKILL_BURST_COUNT; i++)
            {
                SendSkill(id, level);

                if (i < SKILL_BURST_COUNT - 1)
                {
                    yield return wait;
                }
            }

            _burstRoutine = null;
        }
    }
}
