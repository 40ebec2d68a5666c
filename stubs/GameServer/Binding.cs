// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// Account binding: the signed-in account takes a Google, Facebook, Apple, Discord or email identity, so a later
    /// login by that identity reaches it. An identity another account holds is refused.
    /// </summary>
    public partial class GameSocket
    {
        /// <summary>The client's code for an identity bound elsewhere (DiscordAuthText.ErrorAlreadyBound).</summary>
        private const int ErrAlreadyBound = 1110;

        private void Bind(JsonObject r, string kind, string login, string id)
        {
            if (id.Length == 0) Fail(r, "no identity");
            else if (!_state.Bind(_account, kind, login + ":" + id, id)) AlreadyBound(r);
            r["IsOK"] = (int)r["e"] == 0;
            _state.Save();
        }

        private static void AlreadyBound(JsonObject r)
        {
            r["e"] = ErrAlreadyBound;
            r["ErrString"] = "already bound";
        }

        /// <summary>A Discord state issued here binds the Discord user who authorized it.</summary>
        private void BindDiscord(JsonObject q, JsonObject r)
        {
            if (!_state.DiscordStates.Remove(Str(q, "State"))) r["e"] = HttpApi.ErrStateInvalid;
            else Bind(r, "Discord", "discord", _state.DiscordUser);
            r["IsOK"] = (int)r["e"] == 0;
        }

        /// <summary>Sends (logs) a code to an address no account holds yet.</summary>
        private void BindEmail(JsonObject q, JsonObject r)
        {
            string email = Str(q, "EmailAccount").Trim().ToLowerInvariant();
            if (!email.Contains('@')) r["e"] = HttpApi.ErrVerifySend;
            else if (_state.ByLogin.ContainsKey("email:" + email) || _account.Bindings.ContainsKey("Email")) AlreadyBound(r);
            else HttpApi.SendCode(_state, email);
            r["IsOK"] = (int)r["e"] == 0;
        }

        /// <summary>The code sent for the address and a password bind it as the account's email login.</summary>
        private void BindEmailVerify(JsonObject q, JsonObject r)
        {
            string email = Str(q, "EmailAccount").Trim().ToLowerInvariant();
            string password = Str(q, "Password");
            if (password.Length == 0 || !_state.EmailCodes.TryGetValue(email, out string code)) r["e"] = HttpApi.ErrVerifyFailed;
            else if (Str(q, "VerifyCode").Trim() != code) r["e"] = HttpApi.ErrVerifyMismatch;
            else
            {
                Bind(r, "Email", "email", email);
                if ((int)r["e"] != 0) return;
                _state.EmailCodes.Remove(email);
                _account.Email = email;
                _account.Password = password;
            }
            r["IsOK"] = (int)r["e"] == 0;
        }
    }
}
