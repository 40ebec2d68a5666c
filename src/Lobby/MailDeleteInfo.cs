/*
 * Reply shape for mail deletion, filled by JsonUtility in MailDeleteComment.
 */
using System;
namespace Lobby
{
    [Serializable]
	public class MailDeleteInfo
	{
		public int e;
		public string s;
		public bool IsOk;

		public string ErrString = "";
	}
}
