/*
 * Declares the serializable reply shapes for the SigninSigned and SigninRecord server events, the
 * state payload and per-day signed entries they carry, and the result object MonthlySignSource
 * passes to record callbacks. A record reply reuses the signed reply's error code, error string
 * and state, and adds the awards granted.
 */
using System;
using System.Collections.Generic;
using Utility;

namespace Lobby
{
  /// <summary>
  /// ServerEvent <c>["SigninRecord"]</c> 的回應（設計書 4.4）。
  /// 收到即補簽成功，不需要再刷一次狀態（設計書 2.2）。
  /// </summary>
  [Serializable]
  public class SigninRecordInfo : SigninSignedInfo
  {
    /// <summary>
    /// Prizes granted by this record. MonthlySignSource enters them into the player's account and
    /// shows them.
    /// </summary>
    public List<MailPrizesInfo> Awards = new List<MailPrizesInfo>();
  }

  /// <summary>
  /// ServerEvent <c>["SigninSigned"]</c> 的回應（設計書 1.4／2.3）。
  ///
  /// 業務錯誤夾在 body 裡，e 是數字代碼，先看 e 再看 ErrString（設計書 1.7）。
  /// </summary>
  [Serializable]
  public class SigninSignedInfo
  {
    /// <summary>0＝成功。</summary>
    public int e;
    /// <summary>
    /// MonthlySignSource treats a reply as failed when this is null, even if e is 0.
    /// </summary>
    public SigninStateData State;
    public string ErrString = string.Empty;
  }

  /// <summary>SigninSigned.State（設計書 1.4）。</summary>
  [Serializable]
  public class SigninStateData
  {
    public bool Enable;
    public long ServerTime;
    /// <summary>
    /// Packed as year×100+month; MonthlySignInfo.FromState splits it.
    /// </summary>
    public long MonthID;
    /// <summary>今日日期(day of month)；0＝server 未提供（設計書 2.3）。</summary>
    public int Today;
    public int DaysInMonth;
    public int CreateDay;
    public int SignedCount;
    public int MakeupCount;
    public int MakeupMax;
    /// <summary>已用免費補登次數。</summary>
    public int MakeupFreeUsed;
    /// <summary>免費補登額度。</summary>
    public long MakeupFreeMax;
    /// <summary>本月付費補登已用次數。</summary>
    public int MakeupPaidUsed;
    /// <summary>下一筆補登是否免費。</summary>
    public bool NextMakeupFree;
    /// <summary>下一筆付費補登鑽石價；非付費狀態為 -1（設計書 2.4）。</summary>
    public long NextMakeupPrice;
    /// <summary>HighPass 有效與否。</summary>
    public bool HasHighPass;
    public List<SigninSignedData> Signed = new List<SigninSignedData>();
    public List<SigninRewardData> Rewards = new List<SigninRewardData>();
  }

  [Serializable]
  public class SigninSignedData
  {
    public int Day;
    /// <summary>簽到類型。</summary>
    public int Type;
    public long Cost;
    public long SignedAt;
  }

  /// <summary>一次補登的結果。</summary>
  public class MonthlySignRecordResult
  {
    /// <summary>
    /// Stays None on success. A timeout or session clear sets Other, and a failed reply is never
    /// left at None.
    /// </summary>
    public MonthlySignRecordError Error;
    public int Day;
    public bool Cumulative;
    public bool Full;
    public string ErrString = string.Empty;
    public List<MailPrizesInfo> Awards = new List<MailPrizesInfo>();

    /// <summary>
    /// Guards against a null Awards list as well as an empty one.
    /// </summary>
    public bool HasAwards
    {
      get
      {
        return Awards != null && Awards.Count > 0;
      }
    }
  }
}
