/*
 * Serializable shapes for a picture entry and the pictures it holds; the scroll views flatten each
 * entry's pic_info into pages and toggles.
 */
using System.Collections.Generic;

namespace Utility
{
    [System.Serializable]
    public class SequentialsPictureInfo
    {
        public string content;
        public List<int> display_lv;
        public int end_at;
        public int id;
        public int indefinitely_enable;
        public string mess_key;
        /// <summary>
        /// Read without a null check by SetPicInfos and SetTogglesInfo, so it must be non-null.
        /// </summary>
        public List<PicInfo> pic_info;
        public int start_at;
        public string title;
    }

    [System.Serializable]
    public class PicInfo
    {
        public int pic_id;
        public string pic_name;
        public string pic_path;
        public string link_name;
        public int link_type;
        public string url;
    }
}
