/*
 * JsonUtility shape of a mail read response; MailReadComment reads e and ErrString.
 */
using System;

namespace Lobby
{
  [Serializable]
  public class MailReadInfo
  {
    public int e;
    public string s;
    public bool IsOk;
    public string ErrString = "";
  }
}
