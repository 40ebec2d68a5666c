/*
 * Response body carrying a list of picture entries along with the fields inherited from
 * ResponseData.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utility
{
    public class SequentialsPictureResponseData : ResponseData
    {
        public List<SequentialsPictureInfo> data;
    }
}
