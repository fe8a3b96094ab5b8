// Stand-in for SharePoint's user profile service: <farm>/profiles.txt holds one account name a line.
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server
{
    public class ServerContext
    {
        /// <summary>
        /// The site is ignored here, whereas in SharePoint the context comes from the site.
        /// </summary>
        public static ServerContext GetContext(SPSite site)
        {
            return new ServerContext();
        }
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserProfileManager
    {
        public UserProfileManager(ServerContext context) { }

        public bool UserExists(string name)
        {
            return File.ReadAllLines(Path.Combine(Farm.Root, "profiles.txt")).Any(line => string.Equals(line.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
