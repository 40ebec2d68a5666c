/*
 * Starts Firebase once per process. Only when the dependency check reports Available does it
 * configure Crashlytics, set IsReady and run the queued OnReady handlers, all inside a
 * continuation on the main thread. Handlers subscribed before readiness wait in _onReady, and
 * handlers subscribed afterwards run at once, so subscribers need not care about timing. A failed
 * or canceled check, or a missing dependency, leaves IsReady false for good, because _started
 * blocks any retry. The two QA helpers act only when the StaticData singleton reports DEV or TEST.
 */
using System;
using Firebase;
using Firebase.Crashlytics;
using Firebase.Extensions;
using Utility.Singleton;
using UnityEngine;
using UnityEngine.Diagnostics;

namespace Utility {
public static class FirebaseBootstrap {
    /// <summary>
    /// Set before the async check begins, so a second Initialize call, during or after the check,
    /// returns immediately.
    /// </summary>
    private static bool _started;
    private static Action _onReady;

    // 關閉時，C# 例外不轉為 fatal
    private const bool ReportManagedExceptionsAsFatal = false;

    public static bool IsReady { get; private set; }

    /// <summary>
    /// A null handler is ignored. After readiness a handler is invoked synchronously inside add and
    /// never stored, so a later remove of it finds nothing to remove.
    /// </summary>
    public static event Action OnReady {
        add {
            if (value == null) {
                return;
            }

            if (IsReady) {
                value();
                return;
            }

            _onReady += value;
        }
        remove => _onReady -= value;
    }

    public static void Initialize() {
        if (_started) {
            return;
        }

        _started = true;

        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWithOnMainThread(task => {
            if (task.IsFaulted || task.IsCanceled) {
                Debug.LogError($"[FirebaseBootstrap] CheckAndFixDependenciesAsync 失敗：{task.Exception}");
                return;
            }

            var status = task.Result;
            if (status != DependencyStatus.Available) {
                Debug.LogError($"Could not resolve all Firebase dependencies: {status}");
                return;
            }

            // A Crashlytics setup failure is only logged: Firebase still counts as ready and
            // OnReady handlers still run, just without crash reporting.
            try {
                EnableCrashlytics();
            } catch (Exception ex) {
                Debug.LogError($"[FirebaseBootstrap] 啟用 Crashlytics 失敗：{ex}");
            }

            IsReady = true;
            Debug.Log("[FirebaseBootstrap] Firebase 就緒");
            NotifyReady();
        });
    }

    // QA 測試閃退（native crash）
    public static void ForceNativeCrash() {
        if (!IsTestEnvironment()) {
            return;
        }

        Debug.LogWarning("[FirebaseBootstrap] QA 測試閃退（native crash）");
        Utils.ForceCrash(ForcedCrashCategory.AccessViolation);
    }

    // QA 測試例外（Crashlytics 非致命）
    public static void ThrowTestException() {
        if (!IsTestEnvironment()) {
            return;
        }

        throw new InvalidOperationException("[FirebaseBootstrap] QA 測試例外（Crashlytics 非致命）");
    }

    public static bool IsTestEnvironment() {
        // If the StaticData singleton is absent, this is not treated as a test environment, so
        // both QA helpers do nothing.
        if (Singleton<StaticData>.Inst == null) {
            return false;
        }

        return Singleton<StaticData>.Inst.Environment == Environment.DEV ||
               Singleton<StaticData>.Inst.Environment == Environment.TEST;
    }

    // 關閉後例外僅回報 non-fatal，不會 send_app_exception
    private static void EnableCrashlytics() {
        Crashlytics.IsCrashlyticsCollectionEnabled = true;

        Crashlytics.ReportUncaughtExceptionsAsFatal = ReportManagedExceptionsAsFatal;

        Crashlytics.SetCustomKey(
            "env",
            Singleton<StaticData>.Inst != null ? Singleton<StaticData>.Inst.Environment.ToString() : "unknown");
        Crashlytics.SetCustomKey("app_version", Application.version);
    }

    private static void NotifyReady() {
        // The list is detached before invoking so each handler runs only once. Each handler gets
        // its own try, so a throwing handler does not stop the rest.
        var handlers = _onReady;
        _onReady = null;
        if (handlers == null) {
            return;
        }

        foreach (var handler in handlers.GetInvocationList()) {
            try {
                ((Action)handler)();
            } catch (Exception ex) {
                Debug.LogException(ex);
            }
        }
    }
}
}
