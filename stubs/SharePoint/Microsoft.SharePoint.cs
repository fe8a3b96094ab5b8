// Stand-in for SharePoint's server object model, which can't be had here: the types and members
// that CleanOrphanedUsers (002) and ImportFiles (003) call, over a farm of plain folders and files.
// The farm is the folder SHAREPOINT_ROOT (the current folder when unset); a folder that holds
// web.xml is a web, its other subfolders are libraries.
// Nothing is cached: every read loads web.xml and every change writes it at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class Farm
    {
        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SHAREPOINT_ROOT");
                return string.IsNullOrEmpty(root) ? Directory.GetCurrentDirectory() : root;
            }
        }

        internal static string Scheme(string url)
        {
            int i = url.IndexOf("://");
            return i < 0 ? "http" : url.Substring(0, i);
        }

        // The host and each path segment, unescaped.
        internal static string[] Segments(string url)
        {
            int i = url.IndexOf("://");
            string path = i < 0 ? url : url.Substring(i + 3);
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        }

        internal static string PathOf(IEnumerable<string> segments)
        {
            return Path.Combine(new[] { Root }.Concat(segments).ToArray());
        }

        internal static bool IsWeb(string dir)
        {
            return File.Exists(Path.Combine(dir, "web.xml"));
        }

        // The deepest web on the URL's path, or null when there is none.
        internal static SPWeb WebOf(string url)
        {
            string[] segments = Segments(url);
            for (int n = segments.Length; n > 0; n--)
            {
                if (IsWeb(PathOf(segments.Take(n))))
                    return new SPWeb(Scheme(url), segments.Take(n).ToArray());
            }
            return null;
        }
    }

    public class SPCollection<T> : IEnumerable<T>
    {
        internal List<T> Items;

        internal SPCollection(IEnumerable<T> items)
        {
            Items = items.ToList();
        }

        public int Count { get { return Items.Count; } }
        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
    }

    public class SPSite : IDisposable
    {
        string url;

        public SPSite(string url)
        {
            if (Farm.WebOf(url) == null)
                throw new FileNotFoundException("The Web application at " + url + " could not be found.");
            this.url = url;
        }

        public SPWeb OpenWeb()
        {
            return Farm.WebOf(url);
        }

        /// <summary>
        /// Does nothing here, whereas SharePoint's SPSite.Dispose frees the site's unmanaged
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        string scheme;
        string[] segments;
        internal string Dir;

        internal SPWeb(string scheme, string[] segments)
        {
            this.scheme = scheme;
            this.segments = segments;
            Dir = Farm.PathOf(segments);
        }

        internal XDocument Load()
        {
            return XDocument.Load(Path.Combine(Dir, "web.xml"));
        }

        internal void Save(XDocument doc)
        {
            doc.Save(Path.Combine(Dir, "web.xml"));
        }

        // A URL of this web's, absolute or relative to it, made relative to it.
        internal string Relative(string url)
        {
            if (url.Contains("://"))
                return string.Join("/", Farm.Segments(url).Skip(segments.Length));
            return url.Trim('/');
        }

        // The list or folder element with this URL, or null when it inherits.
        internal static XElement Element(XDocument doc, string kind, string url)
        {
            return doc.Root.Elements(kind).FirstOrDefault(e => (string)e.Attribute("url") == url);
        }

        internal static bool IsTrue(XElement e, string attribute)
        {
            return e != null && (string)e.Attribute(attribute) == "true";
        }

        public string Url { get { return scheme + "://" + string.Join("/", segments); } }
        public string Name { get { return segments.Last(); } }
        public string Title { get { return (string)Load().Root.Attribute("title"); } }
        public bool HasUniqueRoleAssignments { get { return IsTrue(Load().Root, "unique"); } }
        public SPUserCollection Users { get { return new SPUserCollection(this, null); } }
        public SPGroupCollection Groups { get { return new SPGroupCollection(Load().Root.Elements("group").Select(g => new SPGroup(this, (string)g.Attribute("name")))); } }
        public SPAlertCollection Alerts { get { return new SPAlertCollection(this, AlertsOf(null)); } }
        /// <summary>
        /// Every non-web subfolder of the web comes back as a document library here, while
        /// SharePoint's Lists holds only actual lists, of any kind.
        /// </summary>
        public SPListCollection Lists { get { return new SPListCollection(Folders.Select(f => new SPDocumentLibrary(this, f.Name))); } }
        public SPFolderCollection Folders { get { return RootFolder.SubFolders; } }
        public SPFolder RootFolder { get { return new SPFolder(this, ""); } }
        public SPFileCollection Files { get { return new SPFileCollection(this); } }

        public SPWebCollection Webs
        {
            get
            {
                return new SPWebCollection(Directory.GetDirectories(Dir).Where(Farm.IsWeb)
                    .Select(d => new SPWeb(scheme, segments.Concat(new[] { Path.GetFileName(d) }).ToArray())));
            }
        }

        // The alerts of this web, of one user when login is given.
        internal IEnumerable<SPAlert> AlertsOf(string login)
        {
            return Load().Root.Elements("alert")
                .Where(a => login == null || string.Equals((string)a.Attribute("user"), login, StringComparison.OrdinalIgnoreCase))
                .Select(a => new SPAlert(new Guid((string)a.Attribute("id")), (string)a.Attribute("title"), new SPUser(this, (string)a.Attribute("user"), false)));
        }

        public SPFolder GetFolder(string url)
        {
            return new SPFolder(this, Relative(url));
        }

        public SPFile GetFile(string url)
        {
            return new SPFile(Relative(url));
        }

        /// <summary>
        /// Does nothing here, whereas SharePoint's SPWeb.Dispose frees the web's resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWebCollection : SPCollection<SPWeb>
    {
        internal SPWebCollection(IEnumerable<SPWeb> webs) : base(webs) { }
    }

    public abstract class SPPrincipal
    {
        internal abstract string PrincipalName { get; }
    }

    public class SPUser : SPPrincipal
    {
        SPWeb web;

        internal SPUser(SPWeb web, string login, bool domainGroup)
        {
            this.web = web;
            LoginName = login;
            IsDomainGroup = domainGroup;
        }

        internal override string PrincipalName { get { return LoginName; } }
        public string LoginName { get; private set; }
        public bool IsDomainGroup { get; private set; }

        // The user's alerts in the web that it was read from and in every web below it.
        public SPAlertCollection Alerts { get { return new SPAlertCollection(web, AlertsBelow(web)); } }

        IEnumerable<SPAlert> AlertsBelow(SPWeb parent)
        {
            return parent.AlertsOf(LoginName).Concat(parent.Webs.SelectMany(AlertsBelow)).ToList();
        }

        public override string ToString()
        {
            return LoginName;
        }
    }

    public class SPUserCollection : SPCollection<SPUser>
    {
        SPWeb web;
        string group;

        // The web's users when group is null, else that group's members.
        internal SPUserCollection(SPWeb web, string group) : base(Users(web, Container(web.Load(), group)))
        {
            this.web = web;
            this.group = group;
        }

        static XElement Container(XDocument doc, string group)
        {
            return group == null ? doc.Root : doc.Root.Elements("group").First(g => (string)g.Attribute("name") == group);
        }

        static IEnumerable<SPUser> Users(SPWeb web, XElement container)
        {
            return container.Elements("user").Select(u => new SPUser(web, (string)u.Attribute("login"), SPWeb.IsTrue(u, "domainGroup")));
        }

        public SPUser this[string login]
        {
            get
            {
                // A missing login throws a plain Exception here, where SharePoint throws
                // SPException with this message.
                SPUser user = Items.FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                    throw new Exception("User cannot be found.");
                return user;
            }
        }

        public void Remove(string login)
        {
            XDocument doc = web.Load();
            Container(doc, group).Elements("user").Where(u => string.Equals((string)u.Attribute("login"), login, StringComparison.OrdinalIgnoreCase)).Remove();
            web.Save(doc);
        }
    }

    public class SPGroup : SPPrincipal
    {
        SPWeb web;

        internal SPGroup(SPWeb web, string name)
        {
            this.web = web;
            Name = name;
        }

        internal override string PrincipalName { get { return Name; } }
        public string Name { get; private set; }
        public SPUserCollection Users { get { return new SPUserCollection(web, Name); } }
    }

    public class SPGroupCollection : SPCollection<SPGroup>
    {
        internal SPGroupCollection(IEnumerable<SPGroup> groups) : base(groups) { }
    }

    public class SPAlert
    {
        internal SPAlert(Guid id, string title, SPUser user)
        {
            ID = id;
            Title = title;
            User = user;
        }

        public Guid ID { get; private set; }
        public string Title { get; private set; }
        public SPUser User { get; private set; }
    }

    public class SPAlertCollection : SPCollection<SPAlert>
    {
        SPWeb web;

        internal SPAlertCollection(SPWeb web, IEnumerable<SPAlert> alerts) : base(alerts)
        {
            this.web = web;
        }

        public void Delete(Guid id)
        {
            XDocument doc = web.Load();
            XElement alert = doc.Root.Elements("alert").FirstOrDefault(a => new Guid((string)a.Attribute("id")) == id);
            if (alert == null)
                throw new ArgumentException("The alert " + id + " is not in " + web.Url + ".");
            alert.Remove();
            web.Save(doc);
        }
    }

    public class SPRoleAssignment
    {
        internal SPRoleAssignment(SPPrincipal member)
        {
            Member = member;
        }

        public SPPrincipal Member { get; private set; }
    }

    // The role assignments of the list or folder element (kind) with this URL.
    public class SPRoleAssignmentCollection : SPCollection<SPRoleAssignment>
    {
        SPWeb web;
        string kind;
        string url;

        internal SPRoleAssignmentCollection(SPWeb web, string kind, string url) : base(Assignments(web, kind, url))
        {
            this.web = web;
            this.kind = kind;
            this.url = url;
        }

        static IEnumerable<SPRoleAssignment> Assignments(SPWeb web, string kind, string url)
        {
            XDocument doc = web.Load();
            XElement element = SPWeb.Element(doc, kind, url);
            if (element == null)
                return Enumerable.Empty<SPRoleAssignment>();
            return element.Elements("assign").Select(a => new SPRoleAssignment(Member(web, doc, (string)a.Attribute("login")))).ToList();
        }

        static SPPrincipal Member(SPWeb web, XDocument doc, string login)
        {
            if (doc.Root.Elements("group").Any(g => (string)g.Attribute("name") == login))
                return new SPGroup(web, login);
            XElement user = doc.Root.Elements("user").FirstOrDefault(u => string.Equals((string)u.Attribute("login"), login, StringComparison.OrdinalIgnoreCase));
            return new SPUser(web, login, SPWeb.IsTrue(user, "domainGroup"));
        }

        public void Remove(SPPrincipal principal)
        {
            XDocument doc = web.Load();
            XElement element = SPWeb.Element(doc, kind, url);
            if (element != null)
                element.Elements("assign").Where(a => string.Equals((string)a.Attribute("login"), principal.PrincipalName, StringComparison.OrdinalIgnoreCase)).Remove();
            web.Save(doc);
        }
    }

    public enum SPBaseType
    {
        DocumentLibrary
    }

    public enum SPListTemplateType
    {
        DocumentLibrary,
        WebTemplateCatalog
    }

    public class SPList
    {
        string url;

        internal SPList(SPWeb web, string url)
        {
            ParentWeb = web;
            this.url = url;
        }

        internal XElement Element { get { return SPWeb.Element(ParentWeb.Load(), "list", url); } }

        /// <summary>
        /// Here the title is the list's URL within the web, whereas in SharePoint a list's title is
        /// a separate display name that can differ from its URL.
        /// </summary>
        public string Title { get { return url; } }
        public SPWeb ParentWeb { get; private set; }
        /// <summary>
        /// Fixed to DocumentLibrary here, whatever the list, whereas SharePoint reports each list's
        /// own base type.
        /// </summary>
        public SPBaseType BaseType { get { return SPBaseType.DocumentLibrary; } }
        public bool HasUniqueRoleAssignments { get { return SPWeb.IsTrue(Element, "unique"); } }
        public SPRoleAssignmentCollection RoleAssignments { get { return new SPRoleAssignmentCollection(ParentWeb, "list", url); } }
        /// <summary>
        /// Only the folders directly under the list come back here, whereas SharePoint's
        /// SPList.Folders holds the list's folders at every depth.
        /// </summary>
        public SPListItemCollection Folders { get { return new SPListItemCollection(ParentWeb.GetFolder(url).SubFolders.Select(f => f.Item)); } }

        public SPListTemplateType BaseTemplate
        {
            get
            {
                string template = Element == null ? null : (string)Element.Attribute("template");
                return template == null ? SPListTemplateType.DocumentLibrary : (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), template);
            }
        }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, string url) : base(web, url) { }

        public bool IsCatalog { get { return SPWeb.IsTrue(Element, "catalog"); } }
    }

    public class SPListCollection : SPCollection<SPList>
    {
        internal SPListCollection(IEnumerable<SPList> lists) : base(lists) { }
    }

    public class SPListItem
    {
        internal SPListItem(SPFolder folder)
        {
            Folder = folder;
        }

        public SPFolder Folder { get; private set; }
        public bool HasUniqueRoleAssignments { get { return SPWeb.IsTrue(SPWeb.Element(Folder.ParentWeb.Load(), "folder", Folder.Url), "unique"); } }
        public SPRoleAssignmentCollection RoleAssignments { get { return new SPRoleAssignmentCollection(Folder.ParentWeb, "folder", Folder.Url); } }
    }

    public class SPListItemCollection : SPCollection<SPListItem>
    {
        internal SPListItemCollection(IEnumerable<SPListItem> items) : base(items) { }
    }

    public class SPFolder
    {
        internal SPFolder(SPWeb web, string url)
        {
            ParentWeb = web;
            Url = url;
        }

        internal string Dir { get { return Path.Combine(ParentWeb.Dir, Url.Replace('/', Path.DirectorySeparatorChar)); } }

        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }
        public string Url { get; private set; }
        public bool Exists { get { return Directory.Exists(Dir); } }
        public SPWeb ParentWeb { get; private set; }
        public SPListItem Item { get { return new SPListItem(this); } }
        public SPFolder ParentFolder { get { return new SPFolder(ParentWeb, Url.Substring(0, Math.Max(Url.LastIndexOf('/'), 0))); } }
        public SPFolderCollection SubFolders { get { return new SPFolderCollection(this); } }
    }

    // The subfolders of a folder that are not webs.
    public class SPFolderCollection : SPCollection<SPFolder>
    {
        SPFolder parent;

        internal SPFolderCollection(SPFolder parent) : base(Directory.Exists(parent.Dir)
            ? Directory.GetDirectories(parent.Dir).Where(d => !Farm.IsWeb(d)).Select(d => Child(parent, Path.GetFileName(d)))
            : Enumerable.Empty<SPFolder>())
        {
            this.parent = parent;
        }

        static SPFolder Child(SPFolder parent, string name)
        {
            return new SPFolder(parent.ParentWeb, parent.Url == "" ? name : parent.Url + "/" + name);
        }

        public SPFolder this[string name]
        {
            get
            {
                SPFolder folder = Items.FirstOrDefault(f => f.Name == name);
                if (folder == null)
                    throw new ArgumentException("There is no folder " + name + " in " + parent.ParentWeb.Url + "/" + parent.Url + ".");
                return folder;
            }
        }

        public SPFolder Add(string name)
        {
            SPFolder folder = Child(parent, name);
            Directory.CreateDirectory(folder.Dir);
            return folder;
        }
    }

    public class SPFile
    {
        internal SPFile(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    public class SPFileCollection
    {
        SPWeb web;

        internal SPFileCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPFile Add(string url, byte[] data, bool overwrite)
        {
            SPFile file = web.GetFile(url);
            string path = Path.Combine(web.Dir, file.Url.Replace('/', Path.DirectorySeparatorChar));
            // An existing file with overwrite false raises IOException here, where SharePoint
            // raises SPException.
            if (File.Exists(path) && !overwrite)
                throw new IOException("The file " + web.Url + "/" + file.Url + " already exists.");
            File.WriteAllBytes(path, data);
            return file;
        }
    }
}
