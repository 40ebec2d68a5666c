/*
 * Streams the level map's tile textures through Addressables within two limits: four distinct
 * addresses and an estimated 6 MiB. SetWanted picks the tiles that fit, in priority order. It then
 * removes tiles that left the wanted set, adds tiles that entered it, and calls PumpLoads to start
 * loads up to the count limit. Tiles that share an address share one entry, which counts the
 * wanted tiles referencing it; the texture is released when that count reaches zero. Load
 * callbacks apply the texture to every wanted tile using that address and pump again to fill freed
 * slots.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Lobby
{
    // 等級地圖分塊貼圖的串流載入：
    //  - 依優先順序在數量與位元組上限內載入可視的分塊
    //  - 不再需要的分塊釋放貼圖
    //  - 每個 address 一份快取 + 引用計數，避免重複載入或重複持有
    public sealed class AccountUpLvMapStreamer
    {
        public const int MaxResidentTextures = 4; // 最大同時常駐的貼圖數量
        public const long MaxResidentBytes = 6L * 1024 * 1024; // 常駐貼圖的預估位元組上限

        private readonly AccountUpLvMap _map;
        /// <summary>
        /// _pumping marks a PumpLoads pass in progress; _pumpAgain records a call that arrived
        /// during that pass, so the running pass loops once more instead of nesting.
        /// </summary>
        private bool _pumping;
        private bool _pumpAgain;
        /// <summary>
        /// Keyed by address: one entry per address, however many tiles use it.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        private readonly HashSet<int> _wantedTiles = new HashSet<int>();      // 當前期望的分塊索引
        private readonly HashSet<int> _nextTiles = new HashSet<int>();        // SetWanted 期間的新分塊集合暫存
        private readonly HashSet<string> _nextAddresses = new HashSet<string>(); // SetWanted 期間的新 address 集合暫存
        private readonly List<int> _tmpTiles = new List<int>();               // 分塊索引暫存
        private readonly List<Entry> _tmpEntries = new List<Entry>();         // 待載入項目暫存

        public AccountUpLvMapStreamer(AccountUpLvMap map)
        {
            _map = map;
        }

        // 正在載入或已常駐的貼圖數
        public int ResidentCount
        {
            get
            {
                int count = 0;
                foreach (var entry in _entries.Values)
                {
                    if (IsResident(entry))
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        // 正在載入或已常駐的貼圖預估位元組數
        public long ResidentBytes
        {
            get
            {
                // Includes entries that are still loading, which count with their tile-size
                // estimate until OnLoaded replaces it with the real texture size.
                long total = 0;
                foreach (var entry in _entries.Values)
                {
                    if (IsResident(entry))
                    {
                        total += entry.Bytes;
                    }
                }
                return total;
            }
        }

        // 可視範圍重新計算後呼叫。tilesByPriority = 按優先順序排列的可視分塊索引。
        public void SetWanted(IReadOnlyList<int> tilesByPriority)
        {
            SelectWithinBudget(tilesByPriority);

            // Tiles to drop are gathered first because RemoveTile removes from _wantedTiles, which
            // this foreach is enumerating.
            _tmpTiles.Clear();
            foreach (int tile in _wantedTiles)
            {
                if (!_nextTiles.Contains(tile))
                {
                    _tmpTiles.Add(tile);
                }
            }
            for (int i = 0; i < _tmpTiles.Count; i++)
            {
                RemoveTile(_tmpTiles[i]);
            }

            // Tiles in both the old and new sets are left untouched, so their reference counts and
            // textures stay as they are.
            _tmpTiles.Clear();
            foreach (int tile in _nextTiles)
            {
                if (!_wantedTiles.Contains(tile))
                {
                    _tmpTiles.Add(tile);
                }
            }
            for (int i = 0; i < _tmpTiles.Count; i++)
            {
                AddTile(_tmpTiles[i]);
            }

            PumpLoads();
        }

        // 全部釋放
        public void ReleaseAll()
        {
            // Copies the set first, since RemoveTile shrinks it. Entries still loading stay in
            // _entries with no references and are released when their load completes.
            _tmpTiles.Clear();
            _tmpTiles.AddRange(_wantedTiles);
            for (int i = 0; i < _tmpTiles.Count; i++)
            {
                RemoveTile(_tmpTiles[i]);
            }
        }

        private static bool IsResident(Entry entry)
        {
            return entry.Loading || entry.Texture != null;
        }

        // 分塊沒有 address 時傳回 null，該分塊只顯示底色。
        private string AddressOf(int tile)
        {
            // No map, an out-of-range index, or an empty address all give null.
            if (_map == null || tile < 0 || tile >= _map.Tiles.Count)
            {
                return null;
            }

            string address = _map.Tiles[tile].Address;
            return string.IsNullOrEmpty(address) ? null : address;
        }

        // 以 ASTC 區塊估算壓縮貼圖的體積
        private const int AstcBlockSize = 6;
        private const int AstcBlockBytes = 16;
        // 估算時加在分塊尺寸上的邊緣像素
        private const int TileBleedPx = 0;

        private static long EstimateBytes(int width, int height)
        {
            // Each side is rounded up to whole 6x6 blocks at 16 bytes each. For example, a
            // 1024x512 tile gives 171 x 86 blocks, or 235,296 bytes, against a 6,291,456-byte
            // budget.
            long blocksX = (width + AstcBlockSize - 1) / AstcBlockSize;
            long blocksY = (height + AstcBlockSize - 1) / AstcBlockSize;
            return blocksX * blocksY * AstcBlockBytes;
        }

        // 依分塊尺寸估算貼圖體積
        private long EstimateTileBytes(int tile)
        {
            Vector2 size = _map.Tiles[tile].Size;
            return EstimateBytes(
                Mathf.CeilToInt(size.x) + TileBleedPx,
                Mathf.CeilToInt(size.y) + TileBleedPx);
        }

        // 依優先順序挑出數量與位元組上限內的分塊，結果寫入 _nextTiles / _nextAddresses。
        // 已載入的貼圖用實際體積，其餘用估算體積。
        private void SelectWithinBudget(IReadOnlyList<int> tilesByPriority)
        {
            _nextTiles.Clear();
            _nextAddresses.Clear();
            if (tilesByPriority == null)
            {
                return;
            }

            long total = 0;
            for (int i = 0; i < tilesByPriority.Count; i++)
            {
                int tile = tilesByPriority[i];
                string address = AddressOf(tile);
                if (address == null)
                {
                    continue; // 純底色
                }

                // A tile whose address is already chosen is taken at no cost, so both limits apply
                // to distinct addresses, not to tiles.
                if (!_nextAddresses.Contains(address))
                {
                    if (_nextAddresses.Count >= MaxResidentTextures)
                    {
                        // Once four addresses are chosen, tiles with new addresses are skipped,
                        // but tiles sharing a chosen address are still taken.
                        continue;
                    }

                    long bytes = _entries.TryGetValue(address, out Entry existing) && existing.Texture != null
                        ? existing.Bytes
                        : EstimateTileBytes(tile);

                    if (total + bytes > MaxResidentBytes)
                    {
                        // Skipping instead of stopping lets a smaller, lower-priority tile still
                        // use the bytes left over.
                        continue;
                    }

                    total += bytes;
                    _nextAddresses.Add(address);
                }
                _nextTiles.Add(tile);
            }
        }

        private void AddTile(int tile)
        {
            string address = AddressOf(tile);
            if (address == null)
            {
                return; // 純底色
            }

            // A new entry starts with the tile-size estimate and is not loaded here; PumpLoads
            // starts the load. An existing entry marked Failed keeps that flag, so the tile stays
            // on its base colour.
            if (!_entries.TryGetValue(address, out Entry entry))
            {
                entry = new Entry { Address = address, Bytes = EstimateTileBytes(tile) };
                _entries.Add(address, entry);
            }

            // Each wanted tile adds one reference, so an address shown by two tiles has a RefCount
            // of 2.
            entry.RefCount++;
            _wantedTiles.Add(tile);

            // 已載入則立即顯示；否則等載入完成時再套上
            if (entry.Texture != null)
            {
                _map.SetTileTexture(tile, entry.Texture);
            }
        }

        private void RemoveTile(int tile)
        {
            // Tiles that were never added, such as those without an address, return here without
            // changing any count.
            if (!_wantedTiles.Remove(tile))
            {
                return;
            }

            // 不再需要顯示
            if (_map != null)
            {
                _map.SetTileTexture(tile, null);
            }

            string address = AddressOf(tile);
            if (address == null || !_entries.TryGetValue(address, out Entry entry))
            {
                return; // 純底色，沒有快取項目
            }

            entry.RefCount = Mathf.Max(0, entry.RefCount - 1);
            if (entry.RefCount > 0)
            {
                return; // 仍有其他分塊使用這個 address
            }

            // An in-flight load keeps running; OnLoaded then sees a RefCount of 0 and releases the
            // asset.
            if (entry.Loading)
            {
                return; // 載入完成時再釋放
            }

            ReleaseEntry(entry);
        }

        private void ReleaseEntry(Entry entry)
        {
            // The entry leaves the cache even without a texture; only a loaded texture is handed
            // back to AddressablesManager.
            _entries.Remove(entry.Address);
            if (entry.Texture == null)
            {
                return;
            }

            entry.Texture = null;
            AddressablesManager.ReleaseAsset(entry.Address);
        }

        // 在常駐上限內發出待載入項目的請求
        private void PumpLoads()
        {
            if (_pumping)
            {
                _pumpAgain = true;
                return;
            }

            _pumping = true;
            try
            {
                do
                {
                    _pumpAgain = false;

                    _tmpEntries.Clear();
                    int used = 0;
                    // Every loading or loaded entry counts against the limit, including loads for
                    // addresses no longer referenced, so such a load holds its slot until its
                    // callback runs.
                    foreach (var entry in _entries.Values)
                    {
                        if (IsResident(entry))
                        {
                            used++;
                        }
                        else if (entry.RefCount > 0 && !entry.Failed)
                        {
                            _tmpEntries.Add(entry);
                        }
                    }

                    // Loads are started from the copied list, not while enumerating _entries,
                    // because callbacks that run during LoadAsset can remove dictionary entries.
                    // Candidates follow dictionary enumeration order, not SetWanted's priority
                    // order; with three slots in use, only one more load starts.
                    for (int i = 0; i < _tmpEntries.Count && used < MaxResidentTextures; i++)
                    {
                        Entry entry = _tmpEntries[i];
                        if (entry.Loading || entry.Texture != null || entry.RefCount <= 0)
                        {
                            continue; // 同一 address 只發一個請求
                        }

                        // Set before the request so that a callback fired synchronously finds the
                        // entry in the loading state that OnLoaded requires.
                        entry.Loading = true;
                        used++;
                        string address = entry.Address;
                        AddressablesManager.LoadAsset<Texture2D>(
                            address,
                            (_, texture) => OnLoaded(address, texture),
                            _ => OnLoadFailed(address));
                    }
                } while (_pumpAgain); // 回呼在請求期間同步觸發時再跑一輪
            }
            finally
            {
                // Reset in finally so an exception from a load request doesn't leave every later
                // call only setting _pumpAgain.
                _pumping = false;
            }
        }

        private void OnLoaded(string address, Texture2D texture)
        {
            // A result for an address with no loading entry is released at once.
            if (!_entries.TryGetValue(address, out Entry entry) || !entry.Loading)
            {
                AddressablesManager.ReleaseAsset(address); // 已不需要
                return;
            }

            entry.Loading = false;
            // A null texture is handled like an unreferenced load: the entry is dropped and the
            // asset released.
            if (entry.RefCount <= 0 || _map == null || texture == null)
            {
                // 載入期間已不再需要
                _entries.Remove(address);
                AddressablesManager.ReleaseAsset(address);
                PumpLoads();
                return;
            }

            // Replacing the estimate with the real size means the next SelectWithinBudget charges
            // this address what it actually holds.
            entry.Texture = texture;
            // 以實際貼圖尺寸修正體積
            entry.Bytes = EstimateBytes(texture.width, texture.height);
            // Every wanted tile sharing this address gets the same texture.
            foreach (int tile in _wantedTiles)
            {
                if (AddressOf(tile) == address)
                {
                    _map.SetTileTexture(tile, texture);
                }
            }
            // The finished load frees a slot, so waiting entries can start.
            PumpLoads();
        }

        // 載入失敗：分塊保持底色，且不再重試
        private void OnLoadFailed(string address)
        {
            Debug.LogWarning($"[AccountUpLvMapStreamer] 地圖分塊載入失敗：{address}（顯示底色）");
            if (!_entries.TryGetValue(address, out Entry entry))
            {
                return;
            }

            entry.Loading = false;
            // Failed keeps a still-referenced entry out of PumpLoads. The address is tried again
            // only after every tile drops it and a later AddTile creates a fresh entry.
            entry.Failed = true;
            if (entry.RefCount <= 0)
            {
                _entries.Remove(address);
            }
            PumpLoads();
        }

        private sealed class Entry
        {
            public string Address;       // Addressables key
            public int RefCount;         // 使用這個 address 的分塊數
            public bool Loading;         // 請求進行中
            public bool Failed;          // 載入失敗
            public Texture2D Texture;    // 載入成功的貼圖
            public long Bytes;           // 預估體積（載入後按實際貼圖修正）
        }
    }
}
