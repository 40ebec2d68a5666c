/*
 * Runs the hot-fix step of the launch sequence. When a LaunchEvent of type HotFixService arrives,
 * it asks HotFix for the remote version record and decides whether a newer patch for the running
 * game version should be downloaded. It then records the local patch version into StaticData and
 * always hands off by triggering LoadAndInstantiate. CheckHotFixVersion stores the remote version
 * file in a field that the later download call reads, so it must run first. Any exception in the
 * chain is logged and counts as a failed check, and the "hotfix" analytics tracker is completed on
 * every path.
 */
using System;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Lobby;
using Newtonsoft.Json;
using UnityEngine;
using Utility.Event;
using Utility.Singleton;
using CancellationToken = System.Threading.CancellationToken;

namespace Utility
{
    public class HotFixService : MonoBehaviour, IEventListener<LaunchEvent>
    {
        private HotFix HotFix;
        /// <summary>
        /// Raw version file from the last remote version query. CheckHotFixVersion sets it and
        /// GetRemoteHotFixFile receives it, so it only holds data after that query has run.
        /// </summary>
        private byte[] RemoteVersionfile;
        private void Awake()
        {
            // Registers for launch events here; Exit removes the registration once the hot-fix
            // step is done.
            EventMGR.Subscribe(this);
            HotFix = new HotFix(new HotFixConfig());
        }

        public void OnEventTrigger(LaunchEvent events)
        {
            if (events.Type != LaunchEventType.HotFixService) return;

            CheckHotFix();
        }

        /// <summary>
        /// Unsubscribes first so this service ignores later launch events, then advances the launch
        /// chain to the load step.
        /// </summary>
        private void Exit()
        {
            EventMGR.UnSubscribe(this);
            LaunchEvent.Trigger(LaunchEventType.LoadAndInstantiate);
        }

        /// <summary>
        /// Because this is async void, exceptions are caught here: none can reach a caller. Success
        /// means a remote version with a game version was read and, when a download was needed, it
        /// returned a file. The finally block makes Exit run whether the check succeeded, failed or
        /// threw.
        /// </summary>
        private async void CheckHotFix()
        {
            AnalyticsLoadingTracker.Start("hotfix");
            var isSuccess = false;
            try
            {
                var checkHotFixDomain = await CheckHotFixVersion();
                isSuccess = checkHotFixDomain.RemoteHotFixVersion?.GameVersion != null;
                var isDown = checkHotFixDomain.IsDownLoadHotFixFile;
                // Runs before the download, so StaticData.HotFixVersion reflects the patch already
                // on disk. A freshly downloaded file is only logged as taking effect on the next
                // launch.
                CheckLocalHotFix();
                if (isDown)
                {
                    var domainUrl = checkHotFixDomain.Domain;
                    // A default CancellationToken never signals cancellation, so the download runs
                    // until it finishes or fails.
                    var file = await HotFix.GetRemoteHotFixFile(RemoteVersionfile, domainUrl, new CancellationToken());
                    var remote = checkHotFixDomain.RemoteHotFixVersion;
                    if (file != null) //下載成功
                    {
                        Singleton<EditLog>.Inst.Log($"熱更 Game.dll v{remote.Version} 已下載，下次啟動生效");
                    }
                    else
                    {
                        isSuccess = false;
                    }
                }
            }
            catch (Exception e)
            {
                isSuccess = false;
                Debugs.StateLog("HotFix", $"熱更檢查失敗，沿用本機 DLL 續行:{e}", Debugs.Color.red);
            }
            finally
            {
                AnalyticsLoadingTracker.Complete("hotfix", isSuccess);
                Exit();
            }
        }

        private async Task<CheckHotFixDomain> CheckHotFixVersion()
        {
            // A null result throws on the next line and lands in CheckHotFix's catch, which
            // continues with the local DLL.
            var remoteHotFixVersionData = await HotFix.GetRemoteVersion();
            var remoteHotFixVersion = remoteHotFixVersionData.Version;
            RemoteVersionfile = remoteHotFixVersionData.VersionFile;

            var checkHotFixDomain = new CheckHotFixDomain();
            checkHotFixDomain.Domain = remoteHotFixVersionData.Domain;
            checkHotFixDomain.RemoteHotFixVersion = remoteHotFixVersionData.Version;

            // Download only when the remote patch targets exactly this build's game version and is
            // newer than the local patch. Example: game version 1.2.0, local patch "3" for 1.2.0
            // and remote patch "5" for 1.2.0 gives 5 > 3, so it downloads. A local patch for
            // another game version, or none at all, counts as older.
            if (remoteHotFixVersion != null && remoteHotFixVersion.GameVersion != null)
            {
                var localHotFixVersion = HotFix.GetLocalVersion();
                var isEqual = Singleton<StaticData>.Inst.Version.Equals(remoteHotFixVersion.GameVersion);
                var isGrate = false;
                if (localHotFixVersion != null &&
                    Singleton<StaticData>.Inst.Version.Equals(localHotFixVersion.GameVersion))
                {
                    // Unparsable version strings become 0, so a non-numeric remote version never
                    // counts as newer than a local one.
                    int.TryParse(remoteHotFixVersion.Version, out var tmpRemoteHotFixVersion);
                    int.TryParse(localHotFixVersion.Version, out var tmpLocalHotFixVersion);

                    isGrate = tmpRemoteHotFixVersion > tmpLocalHotFixVersion;
                }
                else
                {
                    isGrate = true;
                }

                checkHotFixDomain.IsDownLoadHotFixFile = isEqual && isGrate;
            }
            else
            {
                checkHotFixDomain.IsDownLoadHotFixFile = false;
            }

            return checkHotFixDomain;
        }

        /// <summary>
        ///     檢查本地是否有熱修復版本
        /// </summary>
        private void CheckLocalHotFix()
        {
            var localHotFixVersion = HotFix.GetLocalVersion();
            // A local patch is reported only if it was built for the running game version;
            // otherwise HotFixVersion is left unchanged.
            var isEqual = localHotFixVersion != null &&
                          Singleton<StaticData>.Inst.Version.Equals(localHotFixVersion.GameVersion);
            if (!isEqual)
            {
                Singleton<EditLog>.Inst.Log("遊戲版本不同 不套用熱修復版號");
                return;
            }

            Singleton<EditLog>.Inst.Log($"本地熱修復版本 v{localHotFixVersion.Version}（已由 GameLauncher 載入）");
            // Stored with a leading dash, e.g. local version "3" becomes "-3".
            Singleton<StaticData>.Inst.HotFixVersion = $"-{localHotFixVersion.Version}";
        }
    }
}
