/*
 * Holds the site account link stored on this PC and converts it between a login response, the JSON
 * object written through Upload.SaveCode, and an older file that held only the code. From leaves
 * Code empty, so Code must be set before Save or the file stores an empty code.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorvoLia {
    // 이 PC에 저장한 사이트 계정 연결. connection.bin은 Upload.SaveCode로 현재 Windows 사용자에게만 보호됩니다.
    internal sealed class AccountConnection {
        internal string Code = "", OwnerId = "", Name = "", ExpiresAt = "";
        internal bool IsLegacy;
        internal static AccountConnection From(Dictionary<string, object> response) {
            Guid owner;
            // ownerId must parse as a Guid or an IOException is thrown; storing owner.ToString()
            // normalizes it to the lowercase hyphenated form.
            if (!Guid.TryParse(Json.Text(response, "ownerId", ""), out owner)) throw new IOException("로그인한 계정 정보를 확인하지 못했습니다.");
            return new AccountConnection { OwnerId = owner.ToString(), Name = Json.Text(response, "name", ""), ExpiresAt = Json.Text(response, "expiresAt", "") };
        }
        internal void Save(string path) { Upload.SaveCode(path, Json.Encode(Json.Map("code", Code, "ownerId", OwnerId, "name", Name, "expiresAt", ExpiresAt))); }
        internal static AccountConnection Load(string path) {
            // A missing file gives an empty instance with every field "" and IsLegacy false, not
            // null.
            if (!File.Exists(path)) return new AccountConnection();
            string text = Upload.LoadCode(path);
            // 계정 연결 이전 버전은 코드만 저장했습니다. 다음 확인에서 계정 정보를 채웁니다.
            if (Upload.ValidCode(text)) return new AccountConnection { Code = text, IsLegacy = true };
            // There is no catch here, so text that is neither a valid code nor a JSON object makes
            // Json.Decode throw to the caller.
            var data = Json.Decode(text);
            return new AccountConnection { Code = Json.Text(data, "code", ""), OwnerId = Json.Text(data, "ownerId", ""), Name = Json.Text(data, "name", ""), ExpiresAt = Json.Text(data, "expiresAt", "") };
        }
    }
}
