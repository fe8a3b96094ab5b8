/*
 * Command-line tool that finds SharePoint users with no matching user profile and removes them
 * from a site collection, or only reports them when -testmode is given. Main passes the arguments
 * to GetArgs, which sets the static flags. BeginCleaning then opens the site and a web and creates
 * one UserProfileManager that every check shares. ProcessWeb walks lists, folders, the web's users
 * and its groups; with -recursive, subwebs are walked too. Each object goes through a
 * GetOrphanedUsers overload, then a CleanOrphanedUsersFromObject or WriteTestModeData overload of
 * the same type, chosen by blnTestMode.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.Office.Server;
using Microsoft.Office.Server.UserProfiles;

namespace QUAMEDOR.SP.CleanOrphanedUsers
{
    class Program
    {
        #region private vars
        
        /// <summary>
        /// Site collection URL taken from the value after -site; if it stays empty, Main never
        /// starts cleaning.
        /// </summary>
        static string strSite = string.Empty;
        /// <summary>
        /// Set by -recursive; BeginCleaning reads it to decide whether to walk the subwebs of the
        /// opened web.
        /// </summary>
        static bool blnRecursive = false;
        /// <summary>
        /// Set by -cleanalerts; when it is true, removing or reporting a web user also covers that
        /// user's alerts in the web and in subwebs that inherit permissions.
        /// </summary>
        static bool blnCleanAlerts = false;
        /// <summary>
        /// Set by -testmode; every processing step checks it and reports instead of removing.
        /// </summary>
        static bool blnTestMode = false;
        /// <summary>
        /// Set when no arguments are given or an argument is not recognised; any error stops all
        /// processing, even if a valid -site was also parsed.
        /// </summary>
        static bool blnInputError = false;
        
        #endregion vars
        
        /// <summary>
        /// Cleaning runs only when parsing found no error and a site URL is set. For example, "-?"
        /// alone prints help, leaves strSite empty and exits without touching any site.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                GetArgs(args);
            }
            else
            {
                WriteHelp();
                blnInputError = true;
            }

            if (!blnInputError && strSite != string.Empty)
                BeginCleaning();
        }

        private static void WriteHelp()
        {
            Console.WriteLine("A utility used to clean up orphaned users from site collections");
            Console.WriteLine("-site            The URL for the site collection to check");
            Console.WriteLine("[-recursive]     Perform operations on subwebs also.");  
            Console.WriteLine("[-cleanalerts]   Delete user alerts that belong to any orphaned users also.");        
            Console.WriteLine("[-testmode]      Do nothing but report back which change will be made.");
            Console.WriteLine("[-?]             Help.");
        }

        /// <summary>
        /// Arguments are matched exactly and case-sensitively, so "-Site" falls to the default
        /// branch. Flags may come in any order. Later errors do not undo flags that were already
        /// set.
        /// </summary>
        private static void GetArgs(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-site":
                        // -site consumes the next argument as its value, so the loop skips over
                        // it.
                        i++;
                        // When -site is the last argument there is no value, so it is reported as
                        // an input error rather than reading past the end of the array.
                        if (i == args.Length) goto default;
                        strSite = args[i];
                        break;
                    case "-recursive":
                        blnRecursive = true;
                        break;
                    case "-cleanalerts":
                        blnCleanAlerts = true;
                        break;
                    case "-testmode":
                        blnTestMode = true;
                        break;
                    case "-?":
                        WriteHelp();
                        break;
                    case "/?":
                        WriteHelp();
                        break;
                    default:
                        Console.WriteLine("There was an error in the input arguments. Please check that you have input all values correctly.");
                        blnInputError = true;
                        break;
                }
            }
        }

        #region BeginCleaning
        /// <summary>
        /// SPSite and SPWeb are disposed by the using blocks. One ServerContext and one
        /// UserProfileManager are created per run and passed down to every check.
        /// </summary>
        private static void BeginCleaning()
        {
            try
            {
                using (SPSite site = new SPSite(strSite))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        ServerContext context = ServerContext.GetContext(site);
                        UserProfileManager profileManager = new UserProfileManager(context);
                        ProcessWeb(web, profileManager);
                        // Subwebs are walked only with -recursive; ProcessWeb itself never
                        // descends into child webs.
                        if (blnRecursive && web.Webs.Count > 0)
                        {
                            ProcessChildObjects(web, profileManager);       
                        }
                    }
                }
            }
            catch (System.UnauthorizedAccessException)
            {
                Console.WriteLine("You do not have sufficient permissions to access this object. Try using an account with higher permissions.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine();
                Console.WriteLine(ex.StackTrace);
            }
        }
        #endregion  BeginCleaning
        
        #region ProcessSiteObjects

        /// <summary>
        /// Order of steps: lists and their folders first, then the web's own user list, then its
        /// groups.
        /// </summary>
        private static void ProcessWeb(SPWeb web, UserProfileManager profileManager)
        {
            ProcessLists(web, profileManager);
            List<SPUser> OrphanedUsers = GetOrphanedUsers(web, profileManager);
            if (!blnTestMode)
                CleanOrphanedUsersFromObject(web, OrphanedUsers);
            else
                WriteTestModeData(web, OrphanedUsers);
            
            ProcessGroups(web, profileManager);
        }

        /// <summary>
        /// A list's own permissions are checked only when it breaks inheritance. Its folders are
        /// checked whether or not the list inherits.
        /// </summary>
        private static void ProcessLists(SPWeb web, UserProfileManager profileManager)
        {
            foreach (SPList list in web.Lists)
            {
                if (list.HasUniqueRoleAssignments)
                {
                    List<SPUser> OrphanedUsers = GetOrphanedUsers(list, profileManager);
                    if (!blnTestMode)
                        CleanOrphanedUsersFromObject(list, OrphanedUsers);
                    else
                        WriteTestModeData(list, OrphanedUsers);
                }
                if (list.Folders.Count > 0)
                {
                    ProcessFolders(list, profileManager);
                }
            }
        }

        /// <summary>
        /// Only non-catalog document libraries are searched for folders. For each folder, unique
        /// permissions are checked first, then its subfolders are walked recursively.
        /// </summary>
        private static void ProcessFolders(SPList list, UserProfileManager profileManager)
        {
            if (list.BaseType == SPBaseType.DocumentLibrary)
            {
                SPDocumentLibrary dlist = (SPDocumentLibrary)list;
                if (!dlist.IsCatalog && list.BaseTemplate != SPListTemplateType.WebTemplateCatalog)
                {
                    foreach (SPListItem folder in dlist.Folders)
                    {
                        if (folder.Folder.Item.HasUniqueRoleAssignments)
                        {
                            List<SPUser> OrphanedUsers = GetOrphanedUsers(folder.Folder, profileManager);
                            if (!blnTestMode)
                                CleanOrphanedUsersFromObject(folder.Folder, OrphanedUsers);
                            else
                                WriteTestModeData(folder.Folder, OrphanedUsers);
                        }
                        if (folder.Folder.SubFolders.Count > 0)
                        {
                            ProcessChildObjects(folder.Folder, profileManager);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every group in the web's Groups collection is checked, with no test for inheritance.
        /// </summary>
        private static void ProcessGroups(SPWeb web, UserProfileManager profileManager)
        {
            foreach (SPGroup group in web.Groups)
            {
                List<SPUser> OrphanedUsers = GetOrphanedUsers(group, profileManager);
                if (!blnTestMode)
                    CleanOrphanedUsersFromObject(group, OrphanedUsers);
                else
                    WriteTestModeData(group, OrphanedUsers);
            }
        }
        #endregion ProcessSiteObjects

        #region GetOrphanedUsers
        /// <summary>
        /// Candidates come from every user in the web's Users collection.
        /// </summary>
        private static List<SPUser> GetOrphanedUsers(SPWeb web, UserProfileManager profileManager)
        {
            List<SPUser> OrphanedUsers = new List<SPUser>();
            foreach (SPUser user in web.Users)
            {
                AddUserToOrphanedUsersList(profileManager, OrphanedUsers, user);
            }
            return OrphanedUsers;
        }

        /// <summary>
        /// Only role assignments whose member is an individual SPUser are checked; assignments held
        /// by SharePoint groups are skipped.
        /// </summary>
        private static List<SPUser> GetOrphanedUsers(SPList list, UserProfileManager profileManager)
        {
            List<SPUser> OrphanedUsers = new List<SPUser>();
            foreach (SPRoleAssignment role in list.RoleAssignments)
            {
                if (role.Member is SPUser)
                {
                    SPUser user = (SPUser)role.Member;
                    AddUserToOrphanedUsersList(profileManager, OrphanedUsers, user);
                }
            }
            return OrphanedUsers;
        }

        /// <summary>
        /// Same as the list version, but reads the role assignments of the folder's list item.
        /// </summary>
        private static List<SPUser> GetOrphanedUsers(SPFolder folder, UserProfileManager profileManager)
        {
            List<SPUser> OrphanedUsers = new List<SPUser>();
            foreach (SPRoleAssignment role in folder.Item.RoleAssignments)
            {
                if (role.Member is SPUser)
                {
                    SPUser user = (SPUser)role.Member;
                    AddUserToOrphanedUsersList(profileManager, OrphanedUsers, user);
                }
            }
            return OrphanedUsers;
        }

        private static List<SPUser> GetOrphanedUsers(SPGroup group, UserProfileManager profileManager)
        {
            List<SPUser> OrphanedUsers = new List<SPUser>();
            foreach (SPUser user in group.Users)
            {
                AddUserToOrphanedUsersList(profileManager, OrphanedUsers, user);
            }
            return OrphanedUsers;
        }

        /// <summary>
        /// The comparison is case-insensitive because the login name is lower-cased first. For
        /// example, "NT AUTHORITY\authenticated users" becomes "nt authority\authenticated users",
        /// matches the second prefix and is excluded. Any login starting with "system" is excluded
        /// the same way.
        /// </summary>
        private static bool IsValidUser(SPUser user)
        {
            if (user.LoginName.ToLower().StartsWith("system") || user.LoginName.ToLower().StartsWith("nt authority"))
                return false;
            else
                return true;
        }

        /// <summary>
        /// A user counts as orphaned only when all three tests pass: not a domain group, not an
        /// excluded built-in account, and the profile manager reports no profile for
        /// user.ToString(). Each profile check is one call to the profile service per candidate.
        /// </summary>
        private static void AddUserToOrphanedUsersList(UserProfileManager profileManager, List<SPUser> OrphanedUsers, SPUser user)
        {
            if (!user.IsDomainGroup && IsValidUser(user))
            {
                if (!profileManager.UserExists(user.ToString()))
                    OrphanedUsers.Add(user);
            }
        }
        #endregion GetOrphanedUsers

        #region CleanOrphanedUsersFromObject
        /// <summary>
        /// Removes each orphaned user from the web's Users collection. With -cleanalerts, it then
        /// deletes the user's alerts in this web and in the subwebs that inherit permissions.
        /// </summary>
        private static void CleanOrphanedUsersFromObject(SPWeb web, List<SPUser> OrphanedUsers)
        {
            Console.WriteLine("---------------------------------");
            Console.WriteLine("Site: " + web.Name);
            foreach (SPUser user in OrphanedUsers)
            {
                web.Users.Remove(user.LoginName);
                Console.WriteLine("Removed user: " + user.LoginName);
                if (blnCleanAlerts)
                {
                    if (user.Alerts.Count > 0) CleanAlerts(web, user);
                    // Alerts in subwebs are handled by the SPUser overload of ProcessChildObjects,
                    // which only visits subwebs without unique role assignments.
                    if (web.Webs.Count > 0) ProcessChildObjects(web, user);
                }
            }

        }

        /// <summary>
        /// Each orphan is looked up again in the parent web's Users by login name. The principal
        /// found there is the one whose role assignment is removed from the list.
        /// </summary>
        private static void CleanOrphanedUsersFromObject(SPList list, List<SPUser> OrphanedUsers)
        {
            Console.WriteLine("---------------------------------");
            Console.WriteLine("List: " + list.Title);

            foreach (SPUser roleUser in OrphanedUsers)
            {
                SPUser user = list.ParentWeb.Users[roleUser.LoginName];
                list.RoleAssignments.Remove(user);
                Console.WriteLine("Removed user: " + user.LoginName);
            }
        }
        
        /// <summary>
        /// Same lookup as for lists, but the role assignment is removed from the folder's list
        /// item.
        /// </summary>
        private static void CleanOrphanedUsersFromObject(SPFolder folder, List<SPUser> OrphanedUsers)
        {
            Console.WriteLine("---------------------------------");
            Console.WriteLine("Folder: " + folder.Name);

            foreach (SPUser roleUser in OrphanedUsers)
            {
                SPUser user = folder.ParentWeb.Users[roleUser.LoginName];
                folder.Item.RoleAssignments.Remove(user);
                Console.WriteLine("Removed user: " + user.LoginName);
            }
        }

        /// <summary>
        /// Removes the users from the group membership only, by login name.
        /// </summary>
        private static void CleanOrphanedUsersFromObject(SPGroup group, List<SPUser> OrphanedUsers)
        {
            Console.WriteLine("---------------------------------");
            Console.WriteLine("Group: " + group.Name);
            
            foreach (SPUser user in OrphanedUsers)
            {
                group.Users.Remove(user.LoginName);
                Console.WriteLine("Removed user: " + user.LoginName);
            }
        }
        #endregion CleanOrphanedUsers

        #region CleanAlerts
        /// <summary>
        /// Deletes each of the user's alerts through this web's alert collection, using the alert
        /// ID.
        /// </summary>
        private static void CleanAlerts(SPWeb web, SPUser user)
        {
            if (user.Alerts.Count > 0)
            {
                foreach (SPAlert alert in user.Alerts)
                {
                    // A failed delete is swallowed and logged nowhere, so the remaining alerts are
                    // still tried.
                    try
                    {
                        web.Alerts.Delete(alert.ID);
                        Console.WriteLine("      -Deleted alert: {0}", alert.Title);
                    }
                    catch
                    {

                    }
                }
            }
        }
        #endregion CleanAlerts

        #region ProcessChildObjects
        /// <summary>
        /// For each subweb, only its Users collection is checked before the method descends into
        /// its own subwebs. Its lists and groups are not visited on this path.
        /// </summary>
        private static void ProcessChildObjects(SPWeb parentWeb, UserProfileManager profileManager)
        {
            foreach (SPWeb web in parentWeb.Webs)
            {
                List<SPUser> OrphanedUsers = GetOrphanedUsers(web, profileManager);
                if (!blnTestMode)
                    CleanOrphanedUsersFromObject(web, OrphanedUsers);
                else
                    WriteTestModeData(web, OrphanedUsers);

                if (web.Webs.Count > 0)
                {
                    ProcessChildObjects(web, profileManager);
                }
                // SPWeb objects taken from the Webs collection have to be disposed by the caller.
                // This is done after the recursion, so a parent stays open while its children are
                // walked.
                web.Dispose();
            }
        }

        /// <summary>
        /// Walks nested folders depth-first and checks the permissions of every subfolder, with no
        /// test for unique role assignments.
        /// </summary>
        private static void ProcessChildObjects(SPFolder parentFolder, UserProfileManager profileManager)
        {
            foreach (SPFolder folder in parentFolder.SubFolders)
            {
                List<SPUser> OrphanedUsers = GetOrphanedUsers(folder, profileManager);
                if (!blnTestMode)
                    CleanOrphanedUsersFromObject(folder, OrphanedUsers);
                else
                    WriteTestModeData(folder, OrphanedUsers);

                if (folder.SubFolders.Count > 0)
                {
                    ProcessChildObjects(folder, profileManager);
                }
            }
        }

        /// <summary>
        /// Subwebs with unique permissions are skipped, together with everything below them. For
        /// example, if B inherits and its child C also inherits, alerts are cleaned in both. If B
        /// has unique permissions, neither B nor C is visited.
        /// </summary>
        private static void ProcessChildObjects(SPWeb parentWeb, SPUser user)
        {
            foreach (SPWeb web in parentWeb.Webs)
            {
                if (!web.HasUniqueRoleAssignments)
                {
                    CleanAlerts(web, user);
                    if (web.Webs.Count > 0)
                    {
                        ProcessChildObjects(web, user);
                    }
                }
                web.Dispose();
            }
        }
        #endregion ProcessChildObjects

        #region TestMode
        /// <summary>
        /// Test-mode counterpart of the web cleaning step. With -cleanalerts, it lists this web's
        /// alerts whose owner login equals the orphan's, then reports inherited-permission subwebs
        /// through the SPUser overload.
        /// </summary>
        private static void WriteTestModeData(SPWeb web, List<SPUser> OrphanedUsers)
        {
            Console.WriteLine("------------------------------------");
            Console.WriteLine("Site Name: " + web.Name);
            if (OrphanedUsers.Count > 0)
            {
                foreach (SPUser user in OrphanedUsers)
                {
                    Console.WriteLine("User to delete: " + user.LoginName);
                    if (blnCleanAlerts)
                    {
                        if (user.Alerts.Count > 0)
                        {
                            // All alerts in the web are scanned and filtered by owner login name,
                            // rather than read from user.Alerts as the delete path does.
                            foreach (SPAlert alert in web.Alerts)
                            {
                                if (alert.User.LoginName != user.LoginName) continue;
                                Console.WriteLine("    -delete alert: {0}", alert.Title);
                            }
                            
                        }
                        if (web.Webs.Count > 0)
                        {
                            WriteTestModeData(web, user);
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("No users to remove.");
            }
        }

        /// <summary>
        /// Reports the orphans found in a list's role assignments without changing anything.
        /// </summary>
        private static void WriteTestModeData(SPList list, List<SPUser> OrphanedUsers)
        {
            Console.WriteLine("------------------------------------");
            Console.WriteLine("List Name: " + list.Title);
            if (OrphanedUsers.Count > 0)
            {
                foreach (SPUser user in OrphanedUsers)
                {
                    Console.WriteLine("User to delete: " + user.LoginName);
                }
            }
            else
            {
                Console.WriteLine("No users to remove.");
            }
        }
        
        /// <summary>
        /// Reports the orphans found in a folder's role assignments without changing anything.
        /// </summary>
        private static void WriteTestModeData(SPFolder folder, List<SPUser> OrphanedUsers)
        {
            Console.WriteLine("------------------------------------");
            Console.WriteLine("Folder Name: " + folder.Name);
            if (OrphanedUsers.Count > 0)
            {
                foreach (SPUser user in OrphanedUsers)
                {
                    Console.WriteLine("User to delete: " + user.LoginName);
                }
            }
            else
            {
                Console.WriteLine("No users to remove.");
            }
        }

        /// <summary>
        /// Reports the orphans found among a group's members without changing anything.
        /// </summary>
        private static void WriteTestModeData(SPGroup group, List<SPUser> OrphanedUsers)
        {
            Console.WriteLine("------------------------------------");
            Console.WriteLine("Group Name: " + group.Name);
            if (OrphanedUsers.Count > 0)
            {
                foreach (SPUser user in OrphanedUsers)
                {
                    Console.WriteLine("User to delete: " + user.LoginName);
                }
            }
            else
            {
                Console.WriteLine("No users to remove.");
            }
        }

        /// <summary>
        /// Walks subwebs with the same inheritance rule as the alert-cleaning ProcessChildObjects.
        /// The subweb title is printed before every matching alert, so it repeats once per alert.
        /// </summary>
        private static void WriteTestModeData(SPWeb parentWeb, SPUser user)
        {
            foreach (SPWeb web in parentWeb.Webs)
            {
                if (!web.HasUniqueRoleAssignments)
                {
                    if(user.Alerts.Count > 0)
                    {
                        foreach (SPAlert alert in web.Alerts)
                        {
                            if (alert.User.LoginName != user.LoginName) continue;
                            Console.WriteLine("  Subweb with inherited permissions: {0}", web.Title);
                            Console.WriteLine("    -delete alert: {0}", alert.Title);
                        }
                    }
                    if (web.Webs.Count > 0)
                    {
                        WriteTestModeData(web, user);
                    }
                }
                // Each subweb from the Webs collection is disposed after its own subtree has been
                // reported.
                web.Dispose();
            }
        }
        #endregion
    }
}
