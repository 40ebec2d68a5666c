// Server stand-in (no counterpart in the client): the new-player tutorial's starting character and the lobby guides'
// rewards. character|defaultVersion names the DEFAULT characters of CharactersVersion that the account holds (a new
// account is given them); guide|gachaspin is the lobby guide's one free draw (a character the account lacks, else
// skill ether, as a gacha draw gives); guide|rewardget grants the awards a guide asks for, once per guide.
using System.Linq;
using System.Text.Json.Nodes;

namespace GameServer
{
    public partial class GameSocket
    {
        private void CharacterDefaultVersion(JsonObject r)
        {
            var list = new JsonArray();
            foreach (JsonObject setting in _state.Spec.Settings("CharactersVersion"))
                foreach (JsonNode ver in setting["CHARACTER_VER"] as JsonArray ?? new JsonArray())
                {
                    int id = (int?)ver?["CHARACTERS_ID"] ?? 0;
                    if ((bool?)ver?["DEFAULT"] == true && _account.Characters.Any(c => c.CharacterID == id))
                        list.Add(new JsonObject { ["CharacterID"] = id });
                }
            r["DefaultsVersion"] = list;
        }

        private void GuideGachaspin(JsonObject r)
        {
            Account a = _account;
            if (a.GuideGachaDone)
            {
                r["e"] = 410207;
                r["ErrString"] = "the guide's draw is used";
                return;
            }
            a.GuideGachaDone = true;
            JsonObject lacking = _state.Spec.Settings("Characters")
                .FirstOrDefault(c => a.Characters.All(o => o.CharacterID != ((int?)c["CHARACTERS_ID"] ?? 0)));
            JsonObject award;
            if (lacking != null)
            {
                int id = GiveCharacter(lacking);
                award = new JsonObject { ["PrizeType"] = "CharacterID", ["TargetID"] = id.ToString(), ["Count"] = 1, ["After"] = 1, ["IsNew"] = true };
            }
            else
            {
                long ether = Amount("SkillEther", "0") + GachaEtherPerDraw;
                a.Items["SkillEther|0"] = ether;
                award = new JsonObject { ["PrizeType"] = "SkillEther", ["TargetID"] = "0", ["Count"] = GachaEtherPerDraw, ["After"] = ether, ["IsNew"] = false };
            }
            r["IsOK"] = true;
            RecordDraw(award);
            r["SpinAwards"] = new JsonArray(new JsonArray(award));
        }

        private void GuideRewardget(JsonObject q, JsonObject r)
        {
            string guide = Str(q, "s");
            if (_account.GuideRewards.Contains(guide))
            {
                r["IsOK"] = false;
                r["ErrString"] = "the guide's reward is taken";
                return;
            }
            _account.GuideRewards.Add(guide);
            var awards = new JsonArray();
            foreach (JsonNode award in q["Awards"] as JsonArray ?? new JsonArray())
            {
                string type = (string)award?["PrizeType"] ?? "", target = (string)award?["TargetID"] ?? "";
                long amount = (long?)award?["Amount"] ?? 0;
                if (type.Length == 0 || amount <= 0) continue;
                Grant(type, target, amount);
                awards.Add(new JsonObject { ["PrizeType"] = type, ["TargetID"] = target, ["Amount"] = amount });
            }
            r["IsOK"] = true;
            r["Awards"] = awards;
        }
    }
}
