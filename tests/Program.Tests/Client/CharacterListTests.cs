/*
 * Checks that a skill reply holding a null entry and an entry without Datas is processed without
 * an error.
 */
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace Program.Tests.Client
{
    [Collection("Engine")]
    public class CharacterListTests
    {
        [Fact]
        public void A_skill_reply_with_an_empty_character_entry_is_taken_without_an_error()
        {
            var cached = CacheData.Inst.SkillListInfo;
            var reply = JObject.Parse("{\"e\":0,\"Skills\":[null,{\"CharacterID\":3},{\"CharacterID\":4,\"Datas\":[{\"ID\":12,\"Currency\":5}]}]}");

            Assert.Null(Record.Exception(() => new SkillListComment().Process(reply)));
            // The key joins the data ID 12 and the CharacterID 4 as "12-4", and the stored
            // currency is 5.
            Assert.Equal(5L, ItemTool.Inst.GetItem("SkillCurrency", "12-4"));
            CacheData.Inst.SkillListInfo = cached;
        }
    }
}
