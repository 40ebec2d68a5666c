// Stand-in of the Davinci image loader: downloads an image over HTTP, makes a sprite of it and puts it into a UI Image,
// reporting start, error, loaded and end through the callbacks.
using System;
using System.Collections.Generic;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Davinci : MonoBehaviour
{
    private static readonly HttpClient Client = new HttpClient();
    private static readonly Dictionary<string, byte[]> Cache = new Dictionary<string, byte[]>();

    private string _url;
    private Image _image;
    private bool _cached = true;
    private float _fadeTime;
    private UnityAction _onStart;
    private UnityAction<string> _onError;
    private UnityAction _onLoaded;
    private UnityAction _onEnd;

    public static Davinci get()
    {
        return new GameObject("Davinci").AddComponent<Davinci>();
    }

    public Davinci load(string url)
    {
        _url = url;
        return this;
    }

    public Davinci into(Image image)
    {
        _image = image;
        return this;
    }

    public Davinci withStartAction(UnityAction action)
    {
        _onStart = action;
        return this;
    }

    public Davinci withErrorAction(UnityAction<string> action)
    {
        _onError = action;
        return this;
    }

    public Davinci withLoadedAction(UnityAction action)
    {
        _onLoaded = action;
        return this;
    }

    public Davinci withEndAction(UnityAction action)
    {
        _onEnd = action;
        return this;
    }

    /// <summary>Kept for the call chain; images are shown at once (no fade).</summary>
    public Davinci setFadeTime(float fadeTime)
    {
        _fadeTime = fadeTime;
        return this;
    }

    /// <summary>Cached images are kept in memory for the rest of the run.</summary>
    public Davinci setCached(bool cached)
    {
        _cached = cached;
        return this;
    }

    public async void start()
    {
        _onStart?.Invoke();
        if (string.IsNullOrEmpty(_url) || _image == null)
        {
            Finish("Davinci needs a url and a target image");
            return;
        }

        byte[] data;
        lock (Cache)
        {
            Cache.TryGetValue(_url, out data);
        }

        if (data == null)
        {
            try
            {
                data = await Client.GetByteArrayAsync(_url);
            }
            catch (Exception e)
            {
                Finish(e.Message);
                return;
            }

            if (_cached)
            {
                lock (Cache)
                {
                    // Cached images stay only in this static dictionary and are lost when the run
                    // ends, unlike Davinci, which saves them as files on disk and reads them back
                    // on later runs.
                    Cache[_url] = data;
                }
            }
        }

        if (this == null) return;
        var texture = new Texture2D(2, 2);
        if (!texture.LoadImage(data))
        {
            Finish("The downloaded data is not an image");
            return;
        }

        if (_image != null)
        {
            _image.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        _onLoaded?.Invoke();
        Finish(null);
    }

    private void Finish(string error)
    {
        if (error != null)
        {
            Debug.LogWarning($"[Davinci] {_url}: {error}");
            _onError?.Invoke(error);
        }

        _onEnd?.Invoke();
        if (this != null) Destroy(gameObject);
    }
}
