using System;
using System.Collections.Generic;
using UnityEngine;

namespace Utility.Other
{
    /// <summary>
    /// Pool of prefab instances under one parent, each reached through its T component. The pool
    /// starts with size inactive instances; when all are in use, Spawn makes another only if the
    /// pool may expand, else it returns null.
    /// </summary>
    public class ObjectPool<T> where T : Component
    {
        /// <summary>One pooled instance.</summary>
        public class PoolObjectData
        {
            public T typeObj;
            public GameObject gameObject;
        }

        private readonly GameObject _prefab;
        private readonly bool _expand;
        private readonly Transform _parent;
        private readonly string _name;
        private readonly Action<T> _onCreated;
        private readonly Action<T> _onSpawned;

        private readonly List<PoolObjectData> _free = new List<PoolObjectData>();
        private readonly List<PoolObjectData> _inUse = new List<PoolObjectData>();

        /// <param name="name">Name given to each instance; empty keeps the instantiated name.</param>
        /// <param name="onCreated">Called once for each instance the pool makes.</param>
        /// <param name="onSpawned">Called for each instance Spawn hands out.</param>
        public ObjectPool(GameObject prefab, int size, bool expand, Transform parent, string name = "",
            Action<T> onCreated = null, Action<T> onSpawned = null)
        {
            _prefab = prefab;
            _expand = expand;
            _parent = parent;
            _name = name;
            _onCreated = onCreated;
            _onSpawned = onSpawned;

            for (int i = 0; i < size; i++)
            {
                var data = Create();
                if (data != null)
                    _free.Add(data);
            }
        }

        /// <summary>
        /// Hands out a free instance (activated when active is true), or null when none is free
        /// and the pool may not expand.
        /// </summary>
        public T Spawn(bool active = true)
        {
            // Instances destroyed from outside are dropped.
            _free.RemoveAll(d => d.gameObject == null);

            PoolObjectData data;
            if (_free.Count > 0)
            {
                data = _free[0];
                _free.RemoveAt(0);
            }
            else if (_expand)
            {
                data = Create();
            }
            else
            {
                Debug.LogWarning($"[ObjectPool<{typeof(T).Name}>] all {_inUse.Count} instances are in use");
                return null;
            }

            if (data == null)
                return null;

            _inUse.Add(data);
            if (active)
                data.gameObject.SetActive(true);
            _onSpawned?.Invoke(data.typeObj);
            return data.typeObj;
        }

        /// <summary>Deactivates obj and frees it; an object this pool did not hand out is ignored.</summary>
        public void Despawn(T obj)
        {
            int index = _inUse.FindIndex(d => ReferenceEquals(d.typeObj, obj));
            if (index < 0)
                return;

            var data = _inUse[index];
            _inUse.RemoveAt(index);
            if (data.gameObject != null)
            {
                data.gameObject.SetActive(false);
                // Back under the pool's parent: callers empty an animation layer by despawning its children.
                data.gameObject.transform.SetParent(_parent, false);
                _free.Add(data);
            }
        }

        /// <summary>Despawns every instance in use, calling onReset on each first.</summary>
        public void ResetPoolAll(Action<T> onReset = null)
        {
            foreach (var data in _inUse.ToArray())
            {
                onReset?.Invoke(data.typeObj);
                Despawn(data.typeObj);
            }
        }

        /// <summary>The instances in use, oldest spawn first; a copy.</summary>
        public List<PoolObjectData> GetInUsePoolList()
        {
            return new List<PoolObjectData>(_inUse);
        }

        private PoolObjectData Create()
        {
            if (_prefab == null)
                return null;

            var go = UnityEngine.Object.Instantiate(_prefab, _parent);
            if (!string.IsNullOrEmpty(_name))
                go.name = _name;

            // onCreated sees the new instance still active (its parent lookups reach it); then it waits hidden.
            var data = new PoolObjectData { typeObj = go.GetComponent<T>(), gameObject = go };
            _onCreated?.Invoke(data.typeObj);
            go.SetActive(false);
            return data;
        }
    }
}
