// Stand-in of the Loom helper script: runs actions queued from any thread on the main thread, now or after a delay.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Loom : MonoBehaviour
{
    private struct QueuedAction
    {
        public Action<object> Action;
        public object Param;
        public float Time;
    }

    private static readonly List<QueuedAction> Queue = new List<QueuedAction>();
    private static Loom _current;
    private readonly List<QueuedAction> _due = new List<QueuedAction>();

    /// <summary>Made on first use from the main thread.</summary>
    public static Loom Current
    {
        get
        {
            if (_current == null && Engine.IsMainThread)
            {
                var go = new GameObject("Loom");
                DontDestroyOnLoad(go);
                _current = go.AddComponent<Loom>();
            }

            return _current;
        }
    }

    /// <summary>time is a delay in seconds of game time; 0 runs the action on the next frame.</summary>
    public static void QueueOnMainThread(Action<object> taction, object tparam, float time = 0f)
    {
        lock (Queue)
        {
            Queue.Add(new QueuedAction { Action = taction, Param = tparam, Time = time > 0f ? Time.time + time : 0f });
        }
    }

    private void Update()
    {
        float now = Time.time;
        lock (Queue)
        {
            for (int i = 0; i < Queue.Count; i++)
            {
                if (Queue[i].Time > now) continue;
                _due.Add(Queue[i]);
                Queue.RemoveAt(i--);
            }
        }

        foreach (var queued in _due)
        {
            try
            {
                queued.Action(queued.Param);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        _due.Clear();
    }

    private void OnDestroy()
    {
        if (_current == this) _current = null;
    }
}
