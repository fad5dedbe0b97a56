// Stand-in for the organisation's portal, a sign-in service that is not rebuilt: it answers the
// part of the portal's REST API the app's sign-in and its jobs ask for (OAuth sign-in, or a network
// credential sent as Basic authorization as Windows authentication would give it, tokens, the
// portal's description with the signed-in user, searches for items and users, items and their data,
// groups and their users) from portal.json in the launcher's portal folder. It hands out no licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Android.Launcher
{
    public class Portal
    {
        const string Rest = "/sharing/rest/";

        readonly string folder;
        readonly JsonObject portal;
        readonly byte[] key;

        /// <summary>The portal described by portal.json in the folder; tokens are signed with a key taken from that file.</summary>
        public Portal(string folder)
        {
            this.folder = folder;
            string file = Path.Combine(folder, "portal.json");
            portal = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            key = SHA256.HashData(File.ReadAllBytes(file));
        }

        IEnumerable<JsonNode> Users => portal["users"].AsArray();

        IEnumerable<JsonNode> Groups => portal["groups"].AsArray();

        IEnumerable<JsonNode> Items => portal["items"].AsArray();

        /// <summary>Answers a request under the portal's sharing/rest path; false for any other request.</summary>
        public bool Answer(HttpListenerContext context, IDictionary<string, string> parameters)
        {
            string path = context.Request.Url.AbsolutePath;
            int rest = path.IndexOf(Rest, StringComparison.Ordinal);
            if (rest < 0)
                return false;
            string[] parts = path.Substring(rest + Rest.Length).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            string route = string.Join("/", parts.Select((p, i) => i == 2 && (parts[0] == "content" || parts[0] == "community") ? "*" : p));
            if (route == "info")
            {
                Send(context, portal["info"]);
                return true;
            }
            if (route == "oauth2/authorize")
            {
                Authorize(context, parameters);
                return true;
            }
            if (route == "oauth2/token")
            {
                Send(context, Token(parameters));
                return true;
            }
            string authorization = context.Request.Headers["Authorization"];
            var user = Verify(Get(parameters, "token"), "access") ?? NetworkUser(authorization);
            if (user == null && authorization != null)
            {
                // A network credential the portal does not hold: Windows authentication asks again.
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"portal\"");
                return true;
            }
            if (route == "generateToken")
            {
                user ??= Holder(Get(parameters, "username"), Get(parameters, "password"));
                int minutes = int.TryParse(Get(parameters, "expiration"), out int asked) && asked > 0 ? asked : 120;
                Send(context, user == null ? Error(400, "Unable to generate token.") : new JsonObject
                {
                    ["token"] = Sign("access", (string)user["username"], TimeSpan.FromMinutes(minutes)),
                    ["expires"] = DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeMilliseconds()
                });
                return true;
            }
            if (user == null)
            {
                Send(context, Error(Get(parameters, "token") == null ? 499 : 498, Get(parameters, "token") == null ? "Token Required" : "Invalid token."));
                return true;
            }
            string id = parts.Length > 2 ? parts[2] : null;
            JsonNode item = Items.FirstOrDefault(i => (string)i["id"] == id && Visible(i, user));
            switch (route)
            {
                case "portals/self":
                    Send(context, new JsonObject { ["id"] = (string)portal["id"], ["name"] = (string)portal["name"], ["user"] = Describe(user) });
                    break;
                case "search":
                    Send(context, Results(Items.Where(i => Visible(i, user) && Matches(Get(parameters, "q"), i, "title", "name")), parameters, DescribeItem));
                    break;
                case "community/users":
                    Send(context, Results(Users.Where(u => Matches(Get(parameters, "q"), u, "username", "fullName")), parameters, Describe));
                    break;
                case "community/groups/*/users":
                    var group = Groups.FirstOrDefault(g => (string)g["id"] == id);
                    Send(context, group == null ? Error(400, "Group does not exist or is inaccessible.") : new JsonObject
                    {
                        ["owner"] = (string)group["owner"],
                        ["admins"] = new JsonArray(Members(group).Where(u => Admin(group, u)).Select(u => (JsonNode)(string)u["username"]).ToArray()),
                        ["users"] = new JsonArray(Members(group).Where(u => !Admin(group, u)).Select(u => (JsonNode)(string)u["username"]).ToArray())
                    });
                    break;
                case "content/users/*":
                    Send(context, new JsonObject { ["items"] = new JsonArray(Items.Where(i => (string)i["owner"] == id && Visible(i, user)).Select(DescribeItem).ToArray()) });
                    break;
                case "content/items/*":
                    Send(context, item == null ? Error(400, "Item does not exist or is inaccessible.") : DescribeItem(item));
                    break;
                case "content/items/*/data":
                    if (item == null)
                        Send(context, Error(400, "Item does not exist or is inaccessible."));
                    else
                        SendData(context, item);
                    break;
                case "content/items/*/groups":
                    var shared = Groups.Where(g => item != null && Shared(item, g)).ToList();
                    Send(context, item == null ? Error(400, "Item does not exist or is inaccessible.") : new JsonObject
                    {
                        ["admin"] = new JsonArray(shared.Where(g => Admin(g, user)).Select(DescribeGroup).ToArray()),
                        ["member"] = new JsonArray(shared.Where(g => !Admin(g, user) && InGroup(user, g)).Select(DescribeGroup).ToArray()),
                        ["other"] = new JsonArray(shared.Where(g => !InGroup(user, g)).Select(DescribeGroup).ToArray())
                    });
                    break;
                default:
                    Send(context, Error(400, "Invalid URL"), HttpStatusCode.NotFound);
                    break;
            }
            return true;
        }

        #region Sign-in

        /// <summary>
        /// The portal's sign-in form: a user the portal holds, with the password it holds, is sent
        /// back to the app's redirect address with an authorization code; anyone else with an error.
        /// </summary>
        void Authorize(HttpListenerContext context, IDictionary<string, string> parameters)
        {
            string userName = Get(parameters, "username");
            string answer = Holder(userName, Get(parameters, "password")) != null
                ? "code=" + Uri.EscapeDataString(Sign("code", userName, TimeSpan.FromMinutes(5)))
                : "error=access_denied&error_description=" + Uri.EscapeDataString("Invalid username or password.");
            context.Response.StatusCode = (int)HttpStatusCode.Redirect;
            context.Response.RedirectLocation = Get(parameters, "redirect_uri") + "?" + answer;
        }

        /// <summary>An access token for an authorization code (with a refresh token) or for a refresh token.</summary>
        JsonObject Token(IDictionary<string, string> parameters)
        {
            bool byCode = Get(parameters, "grant_type") == "authorization_code";
            var user = byCode ? Verify(Get(parameters, "code"), "code") : Verify(Get(parameters, "refresh_token"), "refresh");
            if (user == null)
                return Error(498, byCode ? "Invalid authorization code." : "Invalid refresh token.");
            string userName = (string)user["username"];
            int minutes = int.TryParse(Get(parameters, "expiration"), out int asked) && asked > 0 ? asked : 120;
            var token = new JsonObject
            {
                ["access_token"] = Sign("access", userName, TimeSpan.FromMinutes(minutes)),
                ["expires_in"] = minutes * 60,
                ["username"] = userName
            };
            if (byCode)
                token["refresh_token"] = Sign("refresh", userName, TimeSpan.FromDays(14));
            return token;
        }

        /// <summary>The user whose name and password a Basic authorization header carries, as the portal holds them; else null.</summary>
        JsonNode NetworkUser(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
                return null;
            string[] credential = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
            return Holder(credential[0], credential.Length > 1 ? credential[1] : null);
        }

        /// <summary>The user the portal holds with this name and this password, which is not empty; else null.</summary>
        JsonNode Holder(string userName, string password)
        {
            return string.IsNullOrEmpty(password) ? null : Users.FirstOrDefault(u => (string)u["username"] == userName && (string)u["password"] == password);
        }

        /// <summary>The user an access token of this portal was given to, while it holds; else null.</summary>
        public JsonNode SignedInUser(string token)
        {
            return Verify(token, "access");
        }

        string Sign(string kind, string userName, TimeSpan lifetime)
        {
            string body = kind + "." + userName + "." + DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds();
            return body + "." + Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>The user a token of the kind was signed for, while it has not expired; else null.</summary>
        JsonNode Verify(string token, string kind)
        {
            string[] parts = token?.Split('.') ?? new string[0];
            if (parts.Length != 4 || parts[0] != kind || !long.TryParse(parts[2], out long expires) || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            string body = string.Join(".", parts.Take(3));
            if (Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body))) != parts[3])
                return null;
            return Users.FirstOrDefault(u => (string)u["username"] == parts[1]);
        }

        #endregion

        #region Users, groups and items

        bool InGroup(JsonNode user, JsonNode group)
        {
            return user["groups"].AsArray().Any(g => (string)g == (string)group["id"]);
        }

        bool Admin(JsonNode group, JsonNode user)
        {
            return (string)group["owner"] == (string)user["username"] || (group["admins"]?.AsArray().Any(a => (string)a == (string)user["username"]) ?? false);
        }

        IEnumerable<JsonNode> Members(JsonNode group)
        {
            return Users.Where(u => InGroup(u, group));
        }

        bool Shared(JsonNode item, JsonNode group)
        {
            return item["groups"].AsArray().Any(g => (string)g == (string)group["id"]);
        }

        /// <summary>An item is seen by its owner and by the members of the groups it is shared with.</summary>
        bool Visible(JsonNode item, JsonNode user)
        {
            return (string)item["owner"] == (string)user["username"] || Groups.Any(g => Shared(item, g) && InGroup(user, g));
        }

        /// <summary>
        /// A query of words, each a field:value (value quoted when it holds spaces; group, type, id
        /// and owner are matched whole) or free text found in one of the text fields; all must hold.
        /// </summary>
        bool Matches(string query, JsonNode entry, params string[] textFields)
        {
            foreach (Match word in Regex.Matches(query ?? string.Empty, "(?:(\\w+):)?(?:\"([^\"]*)\"|(\\S+))"))
            {
                string field = word.Groups[1].Value, value = word.Groups[2].Success ? word.Groups[2].Value : word.Groups[3].Value;
                bool found;
                if (field == "group")
                    found = entry["groups"]?.AsArray().Any(g => string.Equals((string)g, value, StringComparison.OrdinalIgnoreCase)) ?? false;
                else if (field.Length > 0)
                    found = string.Equals(entry[field]?.ToString(), value, StringComparison.OrdinalIgnoreCase);
                else
                    found = textFields.Any(f => ((string)entry[f] ?? string.Empty).Split(' ', '_', '-').Any(w => string.Equals(w, value, StringComparison.OrdinalIgnoreCase))
                        || string.Equals((string)entry[f], value, StringComparison.OrdinalIgnoreCase));
                if (!found)
                    return false;
            }
            return true;
        }

        /// <summary>The entries found, sorted by the field asked and cut at the number asked (100 unless told).</summary>
        JsonObject Results(IEnumerable<JsonNode> found, IDictionary<string, string> parameters, Func<JsonNode, JsonNode> describe)
        {
            var list = found.ToList();
            string sortField = Get(parameters, "sortField");
            if (sortField != null)
            {
                list = list.OrderBy(e => e[sortField]?.ToString(), StringComparer.OrdinalIgnoreCase).ToList();
                if (Get(parameters, "sortOrder") == "desc")
                    list.Reverse();
            }
            int number = int.TryParse(Get(parameters, "num"), out int asked) && asked > 0 ? asked : 100;
            return new JsonObject { ["total"] = list.Count, ["results"] = new JsonArray(list.Take(number).Select(describe).ToArray()) };
        }

        JsonNode Describe(JsonNode user)
        {
            return new JsonObject
            {
                ["username"] = (string)user["username"],
                ["fullName"] = (string)user["fullName"],
                ["email"] = (string)user["email"],
                ["groups"] = new JsonArray(Groups.Where(g => InGroup(user, g)).Select(DescribeGroup).ToArray())
            };
        }

        JsonNode DescribeGroup(JsonNode group)
        {
            return new JsonObject { ["id"] = (string)group["id"], ["title"] = (string)group["title"], ["description"] = (string)group["description"], ["owner"] = (string)group["owner"] };
        }

        JsonNode DescribeItem(JsonNode item)
        {
            var described = item.DeepClone().AsObject();
            described.Remove("groups");
            described.Remove("data");
            return described;
        }

        /// <summary>The item's data file; zipped under its own name when the item's name says zip and the file is not.</summary>
        void SendData(HttpListenerContext context, JsonNode item)
        {
            string file = Path.Combine(folder, (string)item["data"]);
            byte[] bytes = File.ReadAllBytes(file);
            if (((string)item["name"]).EndsWith(".zip") && !file.EndsWith(".zip"))
            {
                using (var zipped = new MemoryStream())
                {
                    using (var archive = new ZipArchive(zipped, ZipArchiveMode.Create, true))
                    using (var entry = archive.CreateEntry(Path.GetFileName(file)).Open())
                        entry.Write(bytes, 0, bytes.Length);
                    bytes = zipped.ToArray();
                }
            }
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        #endregion

        static string Get(IDictionary<string, string> parameters, string name)
        {
            return parameters.TryGetValue(name, out string value) && value.Length > 0 ? value : null;
        }

        internal static JsonObject Error(int code, string message)
        {
            return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
        }

        static void Send(HttpListenerContext context, JsonNode answer, HttpStatusCode status = HttpStatusCode.OK)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
