/*
 * Sets the message API path. The base config supplies the rest.
 */
using Utility.Singleton;

namespace Utility
{
    public class SequentialsPictureConfig : WebRequestConfig
    {
        protected class Path
        {
            public const string PathName = "/messages/sequentials/";
        }

        public SequentialsPictureConfig()
        {
            APIPathName = Path.PathName;
        }
    }
}
