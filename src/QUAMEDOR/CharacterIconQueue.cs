/*
 * Keeps a column of CharacterIcon views matched to a list of WaittingRelease entries. SetData
 * first moves out icons whose release is gone or running. For each release that is neither running
 * nor ended, it either re-slots the existing icon or takes one from the pool and places it. Icons
 * go back into the pool through CloseCallback when they finish closing. _characterIcons and
 * _cacheWaitList track the icons shown and their releases, and the panel closes whenever removal
 * empties the release list. Initialization must run before SetData, because new icons are parented
 * under _iconTarget.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using System.Linq;
using Utility.Other;

namespace QUAMEDOR
{
    public class CharacterIconQueue : MonoBehaviour
    {
        [SerializeField]
        private GameObject _iconPrefab;
        /// <summary>
        /// Holds icons that have closed. CloseCallback fills it and GetObj drains it.
        /// </summary>
        Queue<Transform> _iconPool = new Queue<Transform>();
        private Transform _iconTarget;

        /// <summary>
        /// Releases that currently have an icon. When removal empties this list, the whole panel
        /// closes.
        /// </summary>
        private List<WaittingRelease> _cacheWaitList = new List<WaittingRelease>();
        private List<CharacterIcon> _characterIcons = new List<CharacterIcon>();

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private bool _lockMoveOut = false;
        private CanvasGroup _maskGroup;

        public void Initialization()
        {
            _iconTarget = Utilities.Select(RootTransformCache, transform, "IconTarget").transform;
            Close();
        }

        public void SetData(List<WaittingRelease> waitList, bool isSelf)
        {
            SyncWaitList(waitList);

            int index = 0;
            foreach (var wait in waitList)
            {
                var ID = wait.ReleaseID;
                // Only the first skill ID is used to pick the icon sprite.
                var skillID = wait.SkillID[0];
                Sprite icon_sprite = null;
                var skin = GameSkinCacheData.Inst.GetSkinInfo(isSelf);
                if(skin != null)
                {
                    foreach (var item in skin.SkillSkeletonInfo)
                    {
                        if (item.ID == skillID)
                        {
                            // Prefers the sorting icon and falls back to the player icon. The
                            // sprite stays null if no skin entry matches the skill.
                            icon_sprite = (item.Icon_Sorting != null)?item.Icon_Sorting :item.Icon_Player;
                            break;
                        }
                    }
                }
                
                CharacterIcon tempICon = _characterIcons.Find(x => x.GetReleaseID() == ID);
                // Only releases that are neither running nor ended get an icon; an existing icon
                // is re-slotted instead of duplicated.
                if (!wait.IsRunning && !wait.IsProgresEnd)
                {
                    if (tempICon != null)
                    {
                        tempICon.UpdateIndex(index);
                    }
                    else
                    {
                        var iconRoot = GetObj(_iconPool, _iconPrefab);
                        iconRoot.name = "icon#" + wait.ReleaseID;
                        var characterIcon = iconRoot.GetComponent<CharacterIcon>();
                        _characterIcons.Add(characterIcon);
                        _cacheWaitList.Add(wait);
                        characterIcon.SetData(index, icon_sprite, wait);
                    }
                }

                // Slot numbering skips running entries but counts ended ones. For [A waiting, B
                // ended, C waiting], A takes slot 0 and C takes slot 2.
                if (!wait.IsRunning)
                    index++;
            }
            if (_cacheWaitList.Count > 0)
            {
                Show();
            }
            else
            {
                //沒有顯示、但是還在播放
                if (waitList.Count > 0)
                {
                    if (_cacheWaitList.Count > 0)
                    {
                        if (waitList.Find(w => w.ReleaseID == _cacheWaitList[0].ReleaseID) == null)
                        {
                            Close();
                        }
                        else
                        {
                            Show();
                        }
                    }
                }
                else
                {
                    Close();
                }
            }
        }

        public void SyncWaitList(List<WaittingRelease> waitList)
        {
            // Picks shown icons whose release ID is absent from the list, or present only as
            // running. For example, an icon for release 5 is removed once release 5 starts
            // running.
            var removeIds = _characterIcons.Select(x => x.GetReleaseID()).Where(id => !waitList.Exists(w => w.ReleaseID == id && !w.IsRunning)).ToList();
            foreach (var id in removeIds)
                PragresRemoveID(id);
        }
        
        /// <summary>
        /// Animates the icon out, then drops it from tracking at once. Because the icon is removed
        /// from the list before its tween ends, a later SetData can create a new icon for the same
        /// ID.
        /// </summary>
        public void PragresRemoveID(int id)
        {
            var character = _characterIcons.Find(x => x.GetReleaseID() == id);
            if (character != null)
            {
                character.MoveOutIcon();
            }
            RemoveCharacterList(id);
        }

        public void BreakRemoveID(int id)
        {
            var character = _characterIcons.Find(x => x.GetReleaseID() == id);
            if (character != null)
            {
                character.MoveOutIcon();
            }
            RemoveCharacterList(id);
        }

        private void RemoveCharacterList(int id)
        {
            _cacheWaitList.RemoveAll(x => x.ReleaseID == id);
            // Removing inside the foreach is followed by break, so the loop never advances over
            // the modified list.
            foreach (var i in _characterIcons)
            {
                if (i.GetReleaseID() == id)
                {
                    i.ResetIcon();
                    _characterIcons.Remove(i);
                    break;
                }
            }
            if (_cacheWaitList.Count == 0)
            {
                Close();
            }
        }

        public void RemoveID(int id)
        {
            _lockMoveOut = false;
            var character = _characterIcons.Find(x => x.GetReleaseID() == id);
            if(character != null)
            {
                // Removes the icon with no animation; Clear fires CloseCallback, so the icon goes
                // straight back to the pool.
                character.Clear();
            }

            foreach (var c in _characterIcons)
            {
                if (c.GetReleaseID() == id)
                {
                    c.ResetIcon();
                    _characterIcons.Remove(c);
                    _cacheWaitList.RemoveAll(x => x.ReleaseID == id);
                    if (_cacheWaitList.Count == 0)
                    {
                        Close();
                    }
                    // Returns right after Remove, so enumeration never continues over the changed
                    // list.
                    return;
                }
            }

        }

        /// <summary>
        /// 清空資料。
        /// 避免回到遊戲狀態類別的時候、資料還留存在組件上。
        /// </summary>
        public void Clear()
        {
            // Destroys every icon under the target, pooled ones included. The fresh collections
            // then drop all references to them.
            DestroyAllChildren(_iconTarget);
            Close();
            _cacheWaitList = new List<WaittingRelease>();
            _characterIcons = new List<CharacterIcon>();
            _iconPool= new Queue<Transform>();
        }

        public void DestroyAllChildren(Transform parent)
        {
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                // 銷毀第 i 個子物件
                Destroy(parent.GetChild(i).gameObject);
            }
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// 設定靜態 mask：submit 結算時遮住干擾按鈕的佇列卡片。非結算仍保持 alpha=1 且算互動，
        /// 結算結束立刻解除，與動畫節點解耦。
        /// </summary>
        public void SetMasked(bool masked)
        {
            if (_maskGroup == null)
            {
                // Unmasking before any CanvasGroup exists needs no work, so a CanvasGroup is
                // created only when masking is first requested.
                if (!masked) return;
                _maskGroup = GetComponent<CanvasGroup>();
                if (_maskGroup == null)
                {
                    _maskGroup = gameObject.AddComponent<CanvasGroup>();
                }
            }
            _maskGroup.alpha = masked ? 0f : 1f;
            // intervene 仍需頭像互動 reveal，masked 不可封 raycast
        }

        Transform GetObj(Queue<Transform> pool, GameObject obj)
        {
            if (pool.Count > 0)
            {
                // Pooled icons are reused without re-initialising; they were set up and wired when
                // first created.
                return pool.Dequeue();
            }

            var tempTransform = Instantiate(obj).transform;
            tempTransform.SetParent(_iconTarget);
            tempTransform.localScale = new Vector3(1, 1, 1);
            tempTransform.GetComponent<CharacterIcon>().Initialization();
            // The close handler is attached once at creation, so reusing a pooled icon does not
            // subscribe it again.
            tempTransform.GetComponent<CharacterIcon>().CloseCallback += CloseCallback;
            return tempTransform;
        }

        void CloseCallback(Transform transform, int ID)
        {
            _iconPool.Enqueue(transform);
        }

    }
}
