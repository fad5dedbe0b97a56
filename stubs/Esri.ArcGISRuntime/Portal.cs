// Stand-in for ArcGIS Runtime's portal API. The portal is a sign-in service and is not rebuilt:
// it cannot be reached, so a portal fails to load and every request to it fails; it hands out no
// licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Internal;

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

        /// <summary>The signed-in user, read on load; the portal cannot be reached, so it stays unset.</summary>
        public PortalUser User { get; }

        /// <summary>The portal's description, read on load; the portal cannot be reached, so it stays unset.</summary>
        public PortalInfo PortalInfo { get; }

        public static async Task<ArcGISPortal> CreateAsync(Uri uri)
        {
            var portal = new ArcGISPortal(uri);
            await portal.LoadAsync().ConfigureAwait(false);
            return portal;
        }

        protected override Task OnLoadAsync()
        {
            return Task.FromException(Unreachable.Service(Uri));
        }

        public Task<PortalQueryResultSet<PortalItem>> FindItemsAsync(PortalQueryParameters queryParameters)
        {
            return Task.FromException<PortalQueryResultSet<PortalItem>>(Unreachable.Service(Uri));
        }

        public Task<PortalQueryResultSet<PortalUser>> FindUsersAsync(PortalQueryParameters queryParameters)
        {
            return Task.FromException<PortalQueryResultSet<PortalUser>>(Unreachable.Service(Uri));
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

        public Task<PortalUserContent> GetContentAsync()
        {
            return Task.FromException<PortalUserContent>(Unreachable.Service(Portal.Uri));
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

        public Task<PortalGroupUsers> GetGroupUsersAsync()
        {
            return Task.FromException<PortalGroupUsers>(Unreachable.Service(portal.Uri));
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

        /// <summary>The item as the portal describes it; the portal cannot be reached.</summary>
        public static Task<PortalItem> CreateAsync(ArcGISPortal portal, string itemId)
        {
            return Task.FromException<PortalItem>(Unreachable.Service(portal.Uri));
        }

        public Task<Stream> GetDataAsync()
        {
            return Task.FromException<Stream>(Unreachable.Service(portal.Uri));
        }

        public Task<PortalItemGroups> GetGroupsAsync()
        {
            return Task.FromException<PortalItemGroups>(Unreachable.Service(portal.Uri));
        }
    }
}
