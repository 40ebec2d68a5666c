/*
 * Serializable shapes of a mail list response for JsonUtility: status fields e, s and ErrString,
 * then the mails, each with per-language messages, prize-ID rewards and typed item rewards.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
  [Serializable]
  public class MailListInfo
  {
    /// <summary>
    /// Handlers treat a nonzero e or a non-empty ErrString as a failed request.
    /// </summary>
    public int e;
    public string s;
    public string ErrString = "";
    public List<MailData> MailList;
  }

  [Serializable]
  public class MailData
  {
    public int MailType;
    public int MailID;
    public bool ReadState;
    public bool GetState;
    public bool IsTimeup;
    public long StartTime;
    public long EndTime;
    public List<MailMessage> Message;
    public List<MailPrizeAward> PrizeIDs;
    public List<MailItemAward> Items;
  }

  [Serializable]
  public class MailMessage
  {
    public string LanguageType;
    public string Title;
    public string Content;
    public string ImageUrl;
  }

  [Serializable]
  public class MailPrizeAward
  {
    public int PrizeID;
    public int Amount;
  }

  [Serializable]
  public class MailItemAward
  {
    public string PrizeType;
    public string TargetID;
    public int Amount;
  }
}
