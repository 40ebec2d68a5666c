/*
 * Generic base for one API service. Initialize casts the args and builds a new config, an empty
 * response and a TaskWebRequest bound to that config, so it must run before any call or setter.
 * GET, JSON POST and form-upload calls go through that TaskWebRequest and forward progress to
 * OnAPIProgress. They end in OnAPIComplete only for a non-null response whose requestStatus is
 * Success, and in OnAPIFailed otherwise. The isSending flag makes the CallRequest wrappers refuse
 * overlapping calls unless continuous is true.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Utility;
using Cancellation = System.Threading.CancellationToken;
public class APIBase<TConfig,TArgs,TResponse>:IGameService,IInitializable,IConfigSetting
    where TConfig : WebRequestConfig,new()
    where TArgs : InitializeArgs
    where TResponse : ResponseData, new()
{
    public bool IsInitialize { get; protected set; }
    
    protected TConfig Config;

    protected TArgs Args;

    protected TResponse Response;
    protected TaskWebRequest webRequest;
    private bool isSending;
    
    public event Action<TResponse> OnAPIComplete;
    public event Action OnAPIFailed;
    public event Action<float> OnAPIProgress;
    
    /// <summary>
    /// One token source is shared by every request this service sends; Reset swaps it for a new
    /// one.
    /// </summary>
    protected CancellationTokenSource cts = new CancellationTokenSource();
    public virtual void Initialize(InitializeArgs args)
    {
        // This is a direct cast: args of another type throw InvalidCastException, while null
        // passes and leaves Args null.
        Args = (TArgs)args;
        Config = new TConfig();
        Response = new TResponse();
        // TaskWebRequest keeps this same Config object, so later calls to SetAPIHostName and
        // SetPlatformToken change what it sends.
        webRequest = new TaskWebRequest(Config);
        
        IsInitialize = true;
    }
    
    public virtual async UniTask CallRequestUniTask(string url)
    {
        IProgress<float> progress = Cysharp.Threading.Tasks.Progress.Create<float>(p =>
        {
            OnAPIProgress?.Invoke(p);
        });
        
        TResponse response = await webRequest.Get<TResponse>(url, cts.Token, progress);
        // TaskWebRequest returns null after an exception and, for Get, after cancellation, so this
        // null test sends those cases to OnFailure.
        if (response != null && response.requestStatus == UnityWebRequest.Result.Success)
        {
            OnComplete(response);
        }
        else
        {
            OnFailure();
        }
    }

    /// <summary>
    /// Because this is async void, the caller can't await it or catch anything from it; results
    /// arrive only through the events.
    /// </summary>
    public virtual async void CallRequest(string url,bool continuous=false)
    {
        if(isSending&& continuous==false)
        {
            Debug.LogWarning(Config.APIPathName + " is sending, please wait for api response");
            return;
        }

        // The flag is set before awaiting and cleared only in OnComplete or OnFailure, so a second
        // non-continuous call made meanwhile is dropped with a warning.
        isSending = true;
        await CallRequestUniTask(url);
    }
    /// <summary>
    /// TRequest can bind only to the object overload of Post, so requestData is serialized through
    /// Config; isPost false leaves the request as PUT.
    /// </summary>
    public virtual async UniTask CallRequestTask<TRequest>(string url, TRequest requestData,bool isPost=true,bool isSaveLog=true) 
        where TRequest : class, new()
    {
        IProgress<float> progress = Cysharp.Threading.Tasks.Progress.Create<float>(p =>
        {
            OnAPIProgress?.Invoke(p);
        });
        
        TResponse response = await webRequest.Post<TResponse>(url, requestData,cts.Token,progress,isPost,isSaveLog);
        if (response != null && response.requestStatus == UnityWebRequest.Result.Success)
        {
            OnComplete(response);
        }
        else
        {
            OnFailure();
        }
    }
    
    public virtual async void CallRequest<TRquest>(string url, TRquest requestData, bool isPost = true, bool continuous = false, bool isSaveLog = true) 
        where TRquest : class, new()
    {
        if (isSending && continuous == false)
        {
            Debug.LogWarning(Config.APIPathName + " is sending, please wait for api response");
            return;
        }
        isSending = true;
        await CallRequestTask(url, requestData, isPost, isSaveLog);
    }
    
    /// <summary>
    /// Unlike the CallRequest wrappers, this path neither checks nor sets isSending.
    /// </summary>
    public virtual async void CallRequestUpload(string url, WWWForm form)
    {
        IProgress<float> progress = Cysharp.Threading.Tasks.Progress.Create<float>(p =>
        {
            OnAPIProgress?.Invoke(p);
        });
        
        TResponse response = await webRequest.PostUploadFile<TResponse>(url, form,cts.Token,progress);
        if (response != null && response.requestStatus == UnityWebRequest.Result.Success)
        {
            OnComplete(response);
        }
        else
        {
            OnFailure();
        }
    }


    public virtual void SetAPIHostName(string host)
    {
        Config.APIHostName = host;
    }
    
    public virtual void SetPlatformToken(string token)
    {
        Config.Token = token;
    }
    
    public virtual void Reset()
    {
        cts.Dispose();
        cts = new CancellationTokenSource();
    }

    /// <summary>
    /// Handlers run while isSending is still true, so a handler that calls CallRequest again
    /// without continuous gets the warning and no request.
    /// </summary>
    protected virtual void OnComplete(TResponse data)
    {
        OnAPIComplete?.Invoke(data);
        isSending = false;
    }

    protected virtual void OnFailure()
    {
        OnAPIFailed?.Invoke();
        isSending = false;
    }
    
}
