/*
 * Reduces the client's gameflow session and the current summoner to what a recording stores:
 * custom flag, in-progress phase, game id and whether this summoner is one of the players. Parse
 * leaves PlatformId and GameVersion empty for the caller to fill, and Metadata turns the result
 * into the capture map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorvoLia {
    // 롤 클라이언트의 gameflow 세션과 현재 소환사로 본 게임 상태.
    internal sealed class GameContext {
        internal bool IsCustom, InProgress;
        /// <summary>
        /// Null means unknown: there was no summoner puuid or neither team listed any players.
        /// </summary>
        internal bool? IsSpectator;
        internal string GameId = "", PlatformId = "", GameVersion = "";
        /// <summary>
        /// Keys are region names and values are platform ids; NormalizePlatform accepts either.
        /// </summary>
        private static readonly Dictionary<string, string> Platforms = new Dictionary<string, string> {
            { "BR", "BR1" }, { "EUNE", "EUN1" }, { "EUW", "EUW1" }, { "JP", "JP1" }, { "KR", "KR" }, { "LAN", "LA1" }, { "LAS", "LA2" }, { "NA", "NA1" },
            { "OCE", "OC1" }, { "TR", "TR1" }, { "RU", "RU" }, { "PH", "PH2" }, { "SG", "SG2" }, { "TH", "TH2" }, { "TW", "TW2" }, { "VN", "VN2" }, { "ME", "ME1" }
        };
        internal static string NormalizePlatform(string region) {
            string value = (region ?? "").Trim().ToUpperInvariant(), platform;
            if (Platforms.TryGetValue(value, out platform)) return platform;
            // Example: " euw" becomes "EUW" and maps to "EUW1"; "EUW1" is already a platform id
            // and is returned unchanged; "XX" gives "".
            return Platforms.ContainsValue(value) ? value : "";
        }
        internal static GameContext Parse(Dictionary<string, object> session, Dictionary<string, object> summoner = null) {
            var game = Json.Child(session, "gameData");
            // IsCustom is true only when isCustomGame is the boolean true, and a numeric gameId is
            // written with the invariant culture.
            var context = new GameContext { IsCustom = object.Equals(Json.Get(game, "isCustomGame"), true), InProgress = Json.Text(session, "phase", "") == "InProgress", GameId = Convert.ToString(Json.Get(game, "gameId"), CultureInfo.InvariantCulture) ?? "" };
            var players = Json.Objects(Json.Get(game, "teamOne")).Concat(Json.Objects(Json.Get(game, "teamTwo"))).ToList();
            string puuid = Json.Text(summoner, "puuid", "");
            // Both teams are searched, so the summoner counts as a spectator only when the puuid
            // appears on neither team.
            if (puuid.Length > 0 && players.Count > 0) context.IsSpectator = !players.Any(player => Json.Text(player, "puuid", "") == puuid);
            return context;
        }
        internal Dictionary<string, object> Metadata() {
            // role is "" while IsSpectator is unknown.
            return Json.Map("riotGameId", GameId, "gameVersion", GameVersion, "platformId", PlatformId, "role", IsSpectator == null ? "" : IsSpectator.Value ? "spectator" : "participant");
        }
    }
}
