/*
 * Checks that a round result entry read from JSON reports the same Point when it is seen through
 * its SocietiesRaceGroupUnit type.
 */
using Lobby;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.Client
{
    public class LobbyViewTests
    {
        [Fact]
        public void Round_result_unit_points_read_the_same_through_the_base_unit()
        {
            var info = JObject.Parse("{\"List\":[{\"ClubID\":7,\"Point\":12}]}").ToObject<SocietiesRaceGroupRoundResultInfo>();

            SocietiesRaceGroupUnit unit = info.List[0];
            Assert.Equal(12, unit.Point);
        }
    }
}
