/*
 * Holds one month's sign-in state and reward tables. FromState builds it from the server's
 * SigninStateData: it splits MonthID into year and month, copies the counters, and sorts reward
 * entries by SignType. It then works out whether the cumulative and full-month rewards are reached
 * from the signed count. Signed days are looked up with a linear scan, and a missing day reads as
 * -1.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
  /// <summary>
  /// Server 回的一個月簽到狀態（設計書 1.4／4.4）。
  /// </summary>
  public class MonthlySignInfo
  {
    public bool Enable;
    public long ServerTime;
    public int Year;
    public int Month;
    public int Days;
    /// <summary>server 給的今日日期，0＝沒給（設計書 2.3）。</summary>
    public int Today;
    public int CreateDay;
    public List<SigninSignedData> Signed = new List<SigninSignedData>();
    public int Count;
    /// <summary>
    /// Default count needed for the cumulative reward. FromState replaces it only when a CUMULATIVE
    /// entry carries a positive SignDay.
    /// </summary>
    public int CumulativeDay = 20;
    public bool CumulativeGot;
    public bool FullGot;
    public int MakeupUsed;
    public int MakeupMax;
    public int MakeupFreeUsed;
    public int MakeupFreeMax;
    public int MakeupPaidUsed;
    public bool HasHighPass;
    public bool NextMakeupFree;
    /// <summary>-1＝未知；0 保留給合法 0 價（設計書 2.5）。</summary>
    public int NextMakeupPrice;

    /// <summary>無資料 ＝ -1（設計書 1.9／2.1）。</summary>
    public int SignedType(int day)
    {
      if (Signed == null)
      {
        return -1;
      }
      // Linear scan; if the same day appears more than once, the first entry wins.
      for (int i = 0; i < Signed.Count; i++)
      {
        if (Signed[i] != null && Signed[i].Day == day)
        {
          return Signed[i].Type;
        }
      }
      return -1;
    }

    public bool IsSigned(int day)
    {
      // A day counts as signed when an entry exists whose Type is not -1.
      return SignedType(day) != -1;
    }

    private readonly Dictionary<int, List<MonthlySignReward>> _daily = new Dictionary<int, List<MonthlySignReward>>();
    private List<MonthlySignReward> _cumulative = new List<MonthlySignReward>();
    private List<MonthlySignReward> _full = new List<MonthlySignReward>();

    public List<MonthlySignReward> DailyRewards(int day)
    {
      List<MonthlySignReward> list;
      // A day with no entry gets a new empty list, so callers can loop over it without a null
      // check, but additions to that list are not kept.
      return _daily.TryGetValue(day, out list) ? list : new List<MonthlySignReward>();
    }

    public List<MonthlySignReward> CumulativeRewards()
    {
      // Returns the internal list itself, not a copy.
      return _cumulative;
    }

    public List<MonthlySignReward> FullRewards()
    {
      return _full;
    }

    public static MonthlySignInfo FromState(SigninStateData state)
    {
      var info = new MonthlySignInfo();
      if (state == null)
      {
        // A null state gives default values (Today 0, no signed days), which makes ShouldAutoSign
        // return false.
        return info;
      }
      info.Enable = state.Enable;
      info.ServerTime = state.ServerTime;
      // MonthID packs year×100+month; a value ending in 07 gives Month 7, and the leading digits
      // give Year.
      info.Year = (int)(state.MonthID / 100);
      info.Month = (int)(state.MonthID % 100);
      info.Days = state.DaysInMonth;
      info.Today = state.Today;
      info.CreateDay = state.CreateDay;
      info.Signed = state.Signed ?? new List<SigninSignedData>();
      info.Count = state.SignedCount;
      info.MakeupUsed = state.MakeupCount;
      info.MakeupMax = state.MakeupMax;
      info.MakeupFreeMax = (int)state.MakeupFreeMax;
      info.MakeupFreeUsed = state.MakeupFreeUsed;
      info.MakeupPaidUsed = state.MakeupPaidUsed;
      info.HasHighPass = state.HasHighPass;
      info.NextMakeupFree = state.NextMakeupFree;
      // Any negative price is turned into -1, which marks the price as unknown; other values are
      // cast from long to int.
      info.NextMakeupPrice = state.NextMakeupPrice < 0 ? -1 : (int)state.NextMakeupPrice;
      if (state.Rewards != null)
      {
        for (int i = 0; i < state.Rewards.Count; i++)
        {
          SigninRewardData reward = state.Rewards[i];
          if (reward == null)
          {
            continue;
          }
          var prizes = reward.Prizes ?? new List<MonthlySignReward>();
          switch (reward.SignType)
          {
            case "DAILY":
              // A later DAILY entry for the same day replaces the earlier one.
              info._daily[reward.SignDay] = prizes;
              break;
            case "CUMULATIVE":
              // Only the last CUMULATIVE entry's prizes are kept.
              info._cumulative = prizes;
              // day=0 送 0 不能蓋掉 20（設計書 2.1）
              if (reward.SignDay > 0)
              {
                info.CumulativeDay = reward.SignDay;
              }
              break;
            case "FULL":
              info._full = prizes;
              break;
          }
        }
      }
      // With the default threshold, Count 20 gives true and Count 19 gives false.
      info.CumulativeGot = info.Count >= info.CumulativeDay;
      // Days 0 means the month length is unknown and never counts as full. With Days 30, Count 30
      // gives true.
      info.FullGot = info.Days > 0 && info.Count >= info.Days;
      return info;
    }
  }

  /// <summary>單筆獎勵。type／target_id 沿 server string（設計書 4.4）。</summary>
  [Serializable]
  public class MonthlySignReward
  {
    public string PrizeType = string.Empty;
    public string TargetID = string.Empty;
    public long Amount;
  }

  /// <summary>SigninRewardData 的 Unity 側對應（設計書 1.4）。</summary>
  [Serializable]
  public class SigninRewardData
  {
    public int SignDay;
    /// <summary>"DAILY" | "CUMULATIVE" | "FULL"，server 送常數。</summary>
    public string SignType = string.Empty;
    public List<MonthlySignReward> Prizes = new List<MonthlySignReward>();
  }
}
