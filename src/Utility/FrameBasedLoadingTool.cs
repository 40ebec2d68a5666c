using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
#if UNITY_EDITOR
using UnityEditor;
#endif
using Utility.Singleton;
using Application = UnityEngine.Application;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace Utility
{
    public class FrameBasedLoadingTool : Singleton<FrameBasedLoadingTool>
    {
        private bool isLoadingGame = false;
        public async void FrameBasedLoadingLobby()
        {
            if(!Singleton<LobbyCreate>.Inst.IsCreateCharacteListUI || !Singleton<LobbyCreate>.Inst.IsCreateStudentSkill)
            {
                Log("Start Character");
                await UniTask.NextFrame();
                Singleton<LobbyCreate>.Inst.CloneCharacteListUI(async () =>
                {
                    Log("Finish CloneCharacteListUI");
                    await UniTask.NextFrame();
                    Singleton<LobbyCreate>.Inst.CloneStudentSkill(async () =>
                    {
                        Log("Finish CloneStudentSkill");
                        await UniTask.NextFrame();
                        Log("====Finish Character====");
                    });
                });
            }
        }
        
        public async void FrameBasedLoadingGame()
        {
            if(!isLoadingGame)
            {
                Log("Start Game");
                await UniTask.NextFrame();

            }
        }

        private void Log(string message)
        {
        }
    }
}
