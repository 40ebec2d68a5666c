/*
 * Plays the opening logo: half a second after Awake it makes the logo fully visible and starts the
 * second jelly animation. When that animation's scale-up completes, it plays or stops the music
 * according to the saved setting.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Utility
{
    public class OpeningFade : MonoBehaviour
    {
        private const int LogoDelayMs = 500;
        
        [SerializeField] private CanvasGroup _imgLogo;
        
        // 開頭畫面的音樂播放器
        [SerializeField]
        private AudioSource _audioSource;
        
        [SerializeField]
        private JellyEffect _jellyEffect;

        private void Awake()
        {
            // Volume is applied in Awake, before the delayed callback decides whether to play.
            _audioSource.volume = LocalConfig.Inst.GetData().LobbyMusicVolume;
            PlayJellyEffectAsync().Forget();
        }
        
        private async UniTaskVoid PlayJellyEffectAsync()
        {
            // If the object is destroyed during the delay, cancellation ends the method at this
            // await, so the logo and animation are never touched.
            await UniTask.Delay(LogoDelayMs, cancellationToken: this.GetCancellationTokenOnDestroy());
            
            _imgLogo.alpha = 1;
            
            _jellyEffect.PlayUltraJellyWithSpin2(() =>
            {
                if (LocalConfig.Inst.GetData().LobbyMusic == true)
                {
                    _audioSource.Play();
                }
                else
                {
                    _audioSource.Stop();
                }
            });
        }
    }
}
