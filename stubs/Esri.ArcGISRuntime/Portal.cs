// Stand-in for ArcGIS Runtime's portal API: a portal, its users, groups and items, read from the
// portal's REST API (sharing/rest) with the signed-in user's token. PortalInfo.LicenseInfo is the
// licence the portal sends, unset when it sends none (the launcher's portal hands out none).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Internal;
using Esri.ArcGISRuntime.Security;

namespace Esri.ArcGISRuntime.Portal
{
    public enum PortalItemType
    {
        FeatureService
    }

    public enum PortalQuerySortOrder
    {
        Ascending
    }

    public class PortalQueryParameters
    {
        public PortalQueryParameters(string query)
        {
            Query = query;
        }

        internal string Query { get; }

        public int Limit { get; set; }

        public string SortField { get; set; }

        public PortalQuerySortOrder SortOrder { get; set; }

        /// <summary>A query for the items of a type shared with a group, narrowed by search text when there is some.</summary>
        public static PortalQueryParameters CreateForItemsOfTypeInGroup(PortalItemType type, string groupId, string search)
        {
            // The portal names a type in words: FeatureService is "Feature Service".
            string typeName = string.Concat(type.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
            string query = $"type:\"{typeName}\" group:{groupId}";
            return new PortalQueryParameters(string.IsNullOrEmpty(search) ? query : $"{search} {query}");
        }
    }

    public sealed class PortalQueryResultSet<T>
    {
        internal PortalQueryResultSet(IReadOnlyList<T> results, int totalResultsCount)
        {
            Results = results;
            TotalResultsCount = totalResultsCount;
        }

        public IEnumerable<T> Results { get; }

        public int TotalResultsCount { get; }
    }

    public sealed class PortalInfo
    {
        internal PortalInfo(LicenseInfo licenseInfo)
        {
            LicenseInfo = licenseInfo;
        }

        public LicenseInfo LicenseInfo { get; }
    }

    /// <summary>A portal; it loads by reading the portal's description and its signed-in user.</summary>
    public sealed class ArcGISPortal : Loadable
    {
        ArcGISPortal(Uri uri)
        {
            Uri = uri;
        }

        internal Uri Uri { get; }

        /// <summary>The signed-in user, read on load; unset when no credential covers the portal.</summary>
        public PortalUser User { get; private set; }

        /// <summary>The portal's description, read on load.</summary>
        public PortalInfo PortalInfo { get; private set; }

        public static async Task<ArcGISPortal> CreateAsync(Uri uri)
        {
            var portal = new ArcGISPortal(uri);
            await portal.LoadAsync().ConfigureAwait(false);
            return portal;
        }

        /// <summary>An address of the portal's REST API.</summary>
        internal Uri Endpoint(string path)
        {
            return ArcGISRest.Sharing(Uri, path);
        }

        /// <summary>
        /// Reads the portal's description and its signed-in user. A user signed in with a network
        /// credential also gets a token from the portal, for the services that take tokens.
        /// </summary>
        protected override async Task OnLoadAsync()
        {
            var self = await ArcGISRest.GetAsync(Endpoint("portals/self")).ConfigureAwait(false);
            PortalInfo = new PortalInfo(self.TryGetProperty("licenseInfo", out var license) ? new LicenseInfo(license.GetRawText()) : null);
            User = self.TryGetProperty("user", out var user) ? PortalUser.FromJson(this, user) : null;
            if (User != null && AuthenticationManager.Current.FindCredential(Uri, AuthenticationType.NetworkCredential) != null && !(AuthenticationManager.Current.FindCredential(Uri, AuthenticationType.Token) is ArcGISTokenCredential))
            {
                var token = await ArcGISRest.PostAsync(Endpoint("generateToken"), ("expiration", ((int)AuthenticationManager.Current.TokenExpirationInterval.TotalMinutes).ToString())).ConfigureAwait(false);
                AuthenticationManager.Current.AddCredential(new ArcGISTokenCredential { ServiceUri = Uri, Token = token.GetProperty("token").GetString(), ExpirationDate = DateTimeOffset.FromUnixTimeMilliseconds(token.GetProperty("expires").GetInt64()) });
            }
        }

        public Task<PortalQueryResultSet<PortalItem>> FindItemsAsync(PortalQueryParameters queryParameters)
        {
            return FindAsync("search", queryParameters, item => PortalItem.FromJson(this, item));
        }

        public Task<PortalQueryResultSet<PortalUser>> FindUsersAsync(PortalQueryParameters queryParameters)
        {
            return FindAsync("community/users", queryParameters, user => PortalUser.FromJson(this, user));
        }

        async Task<PortalQueryResultSet<T>> FindAsync<T>(string path, PortalQueryParameters query, Func<JsonElement, T> read)
        {
            var found = await ArcGISRest.GetAsync(Endpoint(path), ("q", query.Query), ("num", query.Limit > 0 ? query.Limit.ToString() : null),
                ("sortField", query.SortField), ("sortOrder", query.SortField == null ? null : query.SortOrder == PortalQuerySortOrder.Ascending ? "asc" : "desc")).ConfigureAwait(false);
            return new PortalQueryResultSet<T>(found.GetProperty("results").EnumerateArray().Select(read).ToList(), found.GetProperty("total").GetInt32());
        }
    }

    public sealed class PortalUser
    {
        internal PortalUser(ArcGISPortal portal, string userName, string fullName, string email, IReadOnlyList<PortalGroup> groups)
        {
            Portal = portal;
            UserName = userName;
            FullName = fullName;
            Email = email;
            Groups = groups;
        }

        public ArcGISPortal Portal { get; }

        public string UserName { get; }

        public string FullName { get; }

        public string Email { get; }

        public IEnumerable<PortalGroup> Groups { get; }

        internal static PortalUser FromJson(ArcGISPortal portal, JsonElement user)
        {
            var groups = user.TryGetProperty("groups", out var list) ? list.EnumerateArray().Select(g => PortalGroup.FromJson(portal, g)).ToList() : new List<PortalGroup>();
            return new PortalUser(portal, ArcGISRest.Text(user, "username"), ArcGISRest.Text(user, "fullName"), ArcGISRest.Text(user, "email"), groups);
        }

        /// <summary>The items the user owns.</summary>
        public async Task<PortalUserContent> GetContentAsync()
        {
            var content = await ArcGISRest.GetAsync(Portal.Endpoint("content/users/" + Uri.EscapeDataString(UserName))).ConfigureAwait(false);
            // Only the user's items are read here, so the content has no folders, unlike ArcGIS
            // Runtime's PortalUserContent, which also lists the user's folders.
            return new PortalUserContent(content.GetProperty("items").EnumerateArray().Select(i => PortalItem.FromJson(Portal, i)).ToList());
        }
    }

    public sealed class PortalUserContent
    {
        internal PortalUserContent(IReadOnlyList<PortalItem> items)
        {
            Items = items;
        }

        public IEnumerable<PortalItem> Items { get; }
    }

    public sealed class PortalGroup
    {
        readonly ArcGISPortal portal;

        internal PortalGroup(ArcGISPortal portal, string groupId, string title, string groupDescription, string owner)
        {
            this.portal = portal;
            GroupId = groupId;
            Title = title;
            GroupDescription = groupDescription;
            Owner = owner;
        }

        public string GroupId { get; }

        public string Title { get; }

        public string GroupDescription { get; }

        public string Owner { get; }

        internal static PortalGroup FromJson(ArcGISPortal portal, JsonElement group)
        {
            return new PortalGroup(portal, ArcGISRest.Text(group, "id"), ArcGISRest.Text(group, "title"), ArcGISRest.Text(group, "description"), ArcGISRest.Text(group, "owner"));
        }

        public async Task<PortalGroupUsers> GetGroupUsersAsync()
        {
            var users = await ArcGISRest.GetAsync(portal.Endpoint("community/groups/" + Uri.EscapeDataString(GroupId) + "/users")).ConfigureAwait(false);
            return new PortalGroupUsers(Names(users, "admins"), Names(users, "users"));
        }

        static IReadOnlyList<string> Names(JsonElement answer, string name)
        {
            return answer.GetProperty(name).EnumerateArray().Select(n => n.GetString()).ToList();
        }
    }

    public sealed class PortalGroupUsers
    {
        internal PortalGroupUsers(IReadOnlyList<string> admins, IReadOnlyList<string> users)
        {
            Admins = admins;
            Users = users;
        }

        public IEnumerable<string> Admins { get; }

        public IEnumerable<string> Users { get; }
    }

    public sealed class PortalItemGroups
    {
        internal PortalItemGroups(IReadOnlyList<PortalGroup> admins, IReadOnlyList<PortalGroup> members, IReadOnlyList<PortalGroup> others)
        {
            Admins = admins;
            Members = members;
            Others = others;
        }

        public IEnumerable<PortalGroup> Admins { get; }

        public IEnumerable<PortalGroup> Members { get; }

        public IEnumerable<PortalGroup> Others { get; }
    }

    public sealed class PortalItem
    {
        readonly ArcGISPortal portal;

        internal PortalItem(ArcGISPortal portal, string itemId, string title, string name, DateTimeOffset modified, Uri serviceUrl)
        {
            this.portal = portal;
            ItemId = itemId;
            Title = title;
            Name = name;
            Modified = modified;
            ServiceUrl = serviceUrl;
        }

        public string ItemId { get; }

        public string Title { get; }

        public string Name { get; }

        public DateTimeOffset Modified { get; }

        public Uri ServiceUrl { get; }

        internal static PortalItem FromJson(ArcGISPortal portal, JsonElement item)
        {
            string url = ArcGISRest.Text(item, "url");
            DateTimeOffset.TryParse(ArcGISRest.Text(item, "modified"), out var modified);
            return new PortalItem(portal, ArcGISRest.Text(item, "id"), ArcGISRest.Text(item, "title"), ArcGISRest.Text(item, "name"), modified, string.IsNullOrEmpty(url) ? null : new Uri(url));
        }

        /// <summary>The item as the portal describes it.</summary>
        public static async Task<PortalItem> CreateAsync(ArcGISPortal portal, string itemId)
        {
            return FromJson(portal, await ArcGISRest.GetAsync(portal.Endpoint("content/items/" + Uri.EscapeDataString(itemId))).ConfigureAwait(false));
        }

        public Task<Stream> GetDataAsync()
        {
            return ArcGISRest.GetStreamAsync(portal.Endpoint("content/items/" + Uri.EscapeDataString(ItemId) + "/data"));
        }

        /// <summary>The groups the item is shared with: those the user administers, those the user is a member of, and the others.</summary>
        public async Task<PortalItemGroups> GetGroupsAsync()
        {
            var groups = await ArcGISRest.GetAsync(portal.Endpoint("content/items/" + Uri.EscapeDataString(ItemId) + "/groups")).ConfigureAwait(false);
            IReadOnlyList<PortalGroup> Read(string name) => groups.GetProperty(name).EnumerateArray().Select(g => PortalGroup.FromJson(portal, g)).ToList();
            return new PortalItemGroups(Read("admin"), Read("member"), Read("other"));
        }
    }
}
