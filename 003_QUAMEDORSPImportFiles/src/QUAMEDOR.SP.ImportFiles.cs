/*
 * Copies files from a local or UNC folder into a SharePoint document library from the command
 * line. Main parses flags into static fields with GetArgs, then uploads the files directly inside
 * the source to the cleaned destination URL through ProcessFileUploads and UploadFile. When
 * -recursive is set and the source has subfolders, it checks the destination with ValidFolderPath
 * and walks the local tree with BuildAndPopulateTree, creating a SharePoint folder for each local
 * folder and uploading its files. All methods share the static option flags and counters, and Main
 * prints the counters as a summary at the end. Failures on one file are caught and counted in
 * UploadFile, so the run continues with the next file.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace QUAMEDOR.SP.ImportFiles
{
    /// <summary>
    /// Holds all state in static fields, so the methods below pass options and tallies through
    /// these fields rather than through parameters or return values.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Local file system path, read with Directory and DirectoryInfo; GetArgs stores it exactly
        /// as given.
        /// </summary>
        static string strSource = string.Empty;
        /// <summary>
        /// Already URL-unescaped by GetArgs, so "My%20Docs" is held as "My Docs".
        /// </summary>
        static string strDestination = string.Empty;
        static bool blnRecursive = false;
        /// <summary>
        /// When set, folder and file names go through MakeNameWebSafe before they are created in
        /// SharePoint; local names are never changed.
        /// </summary>
        static bool blnReplaceName = false;
        static bool blnDebug = false;
        
        /// <summary>
        /// intTotalFiles counts every call to UploadFile, including ones that fail, while intErrors
        /// also counts failures outside UploadFile, so the four totals need not add up.
        /// </summary>
        static int intTotalFiles = 0;
        static int intUploadedFiles = 0;
        static int intNameChanges = 0;
        static int intErrors = 0;

        static void Main(string[] args)
        {
            string strFolders = string.Empty;

            // With no arguments the help text is shown; with arguments that lack a source or
            // destination, the message below is shown instead.
            if (args.Length > 0)
            {
                GetArgs(args);

                // The debug header is written before the paths are checked, so a run that stops
                // for missing paths still leaves a log entry.
                if(blnDebug)
                {
                    WriteDebug("------------- Starting debug at " + DateTime.Now.ToString() + " ------------");
                    WriteDebug("Source: " + strSource);
                    WriteDebug("Destination: " + strDestination);
                    WriteDebug("Recursive: " + blnRecursive.ToString());
                    WriteDebug("WebSafe: " + blnReplaceName.ToString());
                }

                // GetArgs leaves a field empty when its flag or the flag's value is absent, so
                // this one check covers both cases.
                if (strSource == string.Empty || strDestination == string.Empty)
                {
                    Console.WriteLine("The source (-source) and destination (-destination) paths must be supplied.");
                    return;
                }

                try
                {
                    if (blnDebug)
                    {
                        WriteDebug("Begin Processing File Uploads");
                    }

                    // This first pass uploads only the files directly in the source folder.
                    // CleanUriString strips a trailing view page or slash, so
                    // ".../Docs/Forms/AllItems.aspx" becomes ".../Docs".
                    ProcessFileUploads(strSource, CleanUriString(strDestination));

                    if (blnDebug)
                    {
                        WriteDebug("Finished Processing file uploads");
                    }

                    DirectoryInfo dirInfo = new DirectoryInfo(strSource);

                    // The recursive phase runs only with -recursive and at least one local
                    // subdirectory. With -recursive, a missing source folder makes GetDirectories
                    // throw, and the outer catch counts that error.
                    if (blnRecursive && FolderContainsOtherFolders(dirInfo))
                    {
                        if (blnDebug)
                        {
                            WriteDebug("Begin processing recursive folders");
                        }

                        // The site and web are opened from the raw destination URL;
                        // ValidFolderPath cleans the URL again itself.
                        using (SPSite site = new SPSite(strDestination))
                        using (SPWeb web = site.OpenWeb())
                        {
                            try
                            {
                                // ValidFolderPath fills strFolders through ref with the path
                                // relative to the web, such as "Docs/Sub", and the tree is built
                                // only when it returns true.
                                if (ValidFolderPath(strDestination, web, ref strFolders))
                                {
                                    if (blnDebug)
                                    {
                                        WriteDebug("Begin building and populating structure in SharePoint");
                                    }

                                    // The web-relative path resolves to the folder under which the
                                    // local subfolders are recreated.
                                    SPFolder parentFolder = web.GetFolder(strFolders);

                                    BuildAndPopulateTree(strSource, parentFolder);
                                }
                            }
                            catch (Exception ex)
                            {
                                // An error here is counted once and ends the recursive phase;
                                // files uploaded before it stay in place.
                                web.Dispose();
                                Console.WriteLine("ERROR: " + ex.Message);
                                intErrors++;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR: " + ex.Message);
                    intErrors++;
                }
                finally
                {
                    // Printed from finally, so the summary appears even after an uncaught error.
                    Console.WriteLine("---------------------------------------------------------------");
                    Console.WriteLine("Total Files Processed: {0}", intTotalFiles);
                    Console.WriteLine("Total Files Uploaded: {0}", intUploadedFiles);
                    Console.WriteLine("Total Name Changes: {0}", intNameChanges);
                    Console.WriteLine("Total Errors: {0}", intErrors);

                    
                    
                }

            }
            else
            {
                Console.WriteLine("No Args");
                WriteHelp();
            }
        }

        /// <summary>
        /// Loop through the commands that are passed in as arguments, and stored in a global field.
        /// </summary>
        /// <param name="args"></param>
        private static void GetArgs(string[] args)
        {   
            // A flag that takes a value uses the next argument; when the flag is the last
            // argument, it is left unset.
            for(int i = 0; i < args.Length; i++)
            {
                // Matching is exact and case-sensitive, so "-Source" or "--source" is ignored like
                // any unknown argument.
                switch (args[i])
                {
                    case "-source":
                        i++;
                        if (i < args.Length)
                            strSource = args[i];
                        break;
                    case "-destination":
                        i++;
                        if (i < args.Length)
                            strDestination = Uri.UnescapeDataString(args[i]);
                        break;
                    case "-recursive":
                        blnRecursive = true;        
                        break;
                    case "-replace":
                        blnReplaceName = true;
                        break;
                    case "-debug":
                        blnDebug = true;
                        break;
                    case "-?":
                        // Help is printed but parsing continues, so Main still runs with whatever
                        // other flags were given.
                        WriteHelp();
                        break;
                    case "/?":
                        WriteHelp();
                        break;
                    default:
                        // Acts like break here: an unrecognised argument is simply skipped.
                        continue;
                }
            }
        }

        /// <summary>
        /// Write some help documentation.
        /// </summary>
        private static void WriteHelp()
        {
            Console.WriteLine("A utility used for moving files from a UNC path, to a SharePoint document library.");
            Console.WriteLine("-source       The directory path for the source files.");
            Console.WriteLine("-destination  The SharePoint URL where the files will be imported to.");
            Console.WriteLine("[-recursive]  Import subfolders and files also.");
            Console.WriteLine("[-replace]    Replace any non-safe characters with an underscore.");
            Console.WriteLine("[-debug]      Writes debug information to a file called debug.txt, located the same place the .exe is at.");
            Console.WriteLine("-?            Help.");
        }

        /// <summary>
        /// Recursive method that builds and populates all the subfolders for the passed in source path.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="parentFolder"></param>
        private static void BuildAndPopulateTree(string sourcePath, SPFolder parentFolder)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(sourcePath);

            // Depth-first: at each level it creates a SharePoint folder for each local subfolder,
            // uploads that folder's files, then descends into it.
            if (FolderContainsOtherFolders(dirInfo))
            {
                List<DirectoryInfo> folders = GetSubfolders(sourcePath);

                foreach (DirectoryInfo folder in folders)
                {
                    string folderName = folder.Name;

                    if (blnReplaceName)
                    {
                        // Only the SharePoint folder gets the safe name; folder.FullName still
                        // points to the original local folder for reading files.
                        folderName = MakeNameWebSafe(folder.Name);
                    }

                    //Create the subfolder
                    SPFolder childFolder = CreateSubFolder(parentFolder, folderName);
                    //Upload all files in this subfolder
                    ProcessFileUploads(folder.FullName, childFolder.ParentFolder.ParentWeb.Url + "/" + childFolder.Url);
                    //Check if any more folders within this folder.
                    if (FolderContainsOtherFolders(folder))
                    {
                        // The new SharePoint folder becomes the parent for the next level, keeping
                        // both trees in step.
                        BuildAndPopulateTree(folder.FullName, childFolder);
                    }
                }
            }

        }

        /// <summary>
        /// Get all the filename paths for the passed in location.  They will be fully qualified.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static List<string> GetFileNames(string path)
        {
            List<string> filePaths = new List<string>();
            // A missing directory gives an empty list rather than an exception, so
            // ProcessFileUploads then uploads nothing.
            if (Directory.Exists(path))
            {
                // GetFiles returns only files directly in the folder; subfolders are handled by
                // BuildAndPopulateTree.
                foreach (string filepath in Directory.GetFiles(path))
                {
                    filePaths.Add(filepath);
                }
            }

            return filePaths;
        }

        /// <summary>
        /// Gets the subfolders of the passed in directory.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static List<DirectoryInfo> GetSubfolders(string path)
        {
            List<DirectoryInfo> folders = new List<DirectoryInfo>();
            // A missing directory yields an empty list, matching GetFileNames.
            if (Directory.Exists(path))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(path);
                foreach (DirectoryInfo folder in dirInfo.GetDirectories())
                {
                    folders.Add(folder);
                }
            }

            return folders;
        }

        /// <summary>
        /// Check for any non-valid characters in the name, and replace them with an underscore.
        /// Valid: Alphanumeric    Invalid: # % & * : < > ? / { } | = + , @ ~
        /// </summary>
        /// <param name="ItemName"></param>
        /// <returns></returns>
        private static string MakeNameWebSafe(string ItemName)
        {
            bool blnReplacedName = false;

            // Each listed character becomes one underscore, so the name keeps its length before
            // trimming.
            List<char> _invalidChars = new List<char> { '#', '%', '&', '*', ':', '<', '>', '?', '/', '{', '}', '|', '=', '+', ',', '@', '~' };

            StringBuilder sb = new StringBuilder();
            foreach (char c in ItemName)
            {
                if (_invalidChars.Contains(c))
                {
                    sb.Append("_");
                    blnReplacedName = true;
                }
                else
                {
                    sb.Append(c);
                }
            }

            // Trimming alone does not set blnReplacedName, so " x" becomes "x" with no log line
            // and no count.
            string safeName = sb.ToString().Trim();

            // Replace runs until no double dot is left, because one pass turns "..." into "..".
            while (safeName.Contains(".."))
            {
                // Example: "a#b...c " becomes "a_b...c", then "a_b..c", then "a_b.c", counted as
                // one name change.
                safeName = safeName.Replace("..", ".");
                blnReplacedName = true;
            }

            // The counter grows once per renamed name, not once per replaced character.
            if (blnReplacedName)
            {
                Console.WriteLine("Changing name: {0} to {1}", ItemName, safeName);
                intNameChanges++;
            }

            return safeName;
        }

        /// <summary>
        /// Upload all the files from the source to the destination location.
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="destinationPath"></param>
        private static void ProcessFileUploads(string sourcePath, string destinationPath)
        {
            List<string> srcFilenames = GetFileNames(sourcePath);

            // Each file is handled on its own; UploadFile catches its own errors, so one failure
            // doesn't stop the loop.
            foreach (string fullFilename in srcFilenames)
            {
                if (blnDebug)
                {
                    WriteDebug("Start uploading file: " + fullFilename);
                }
                UploadFile(fullFilename, destinationPath);                
            }
        }

        /// <summary>
        /// Upload the specified file, to the passed in directory.
        /// </summary>
        /// <param name="srcUrl"></param>
        /// <param name="destURL"></param>
        private static void UploadFile(string srcUrl, string destURL)
        {
            // Counted before the existence check, so a missing file counts both as processed and
            // as an error.
            intTotalFiles++;

            try
            {
                if (!File.Exists(srcUrl))
                {
                    if (blnDebug)
                    {
                        WriteDebug("ERROR: " + srcUrl + " does not exist");
                    }
                    intErrors++;
                    return;
                }

                // The text after the last directory separator is appended as the file name, with a
                // slash added only when the URL lacks one: "C:\in\a.txt" with ".../Docs" gives
                // ".../Docs/a.txt".
                if (destURL.LastIndexOf("/") == destURL.Length - 1)
                {
                    destURL += srcUrl.Substring(srcUrl.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                }
                else
                {
                    destURL = destURL + "/" + srcUrl.Substring(srcUrl.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                }

                // The site is opened from the full file URL for each file, and OpenWeb returns the
                // web that contains that URL.
                using (SPSite site = new SPSite(destURL))
                using (SPWeb web = site.OpenWeb())
                {

                    // The whole file is read into memory, and the byte array is what gets passed
                    // to Files.Add.
                    Stream fileStream = File.OpenRead(srcUrl);
                    Byte[] bfile = new byte[fileStream.Length];
                    fileStream.Read(bfile, 0, (int)fileStream.Length);
                    fileStream.Close();
                    string validUrl = destURL;

                    //Check if we want to replace the name on upload
                    if (blnReplaceName)
                    {
                        // Example: ".../Docs/a#b.txt" gives "a#b.txt", which becomes "a_b.txt"
                        // while the folder part of the URL stays as it was.
                        string origFilename = destURL.Substring(destURL.LastIndexOf("/") + 1);
                        string webSafeFilename = MakeNameWebSafe(origFilename);

                        // Only the last segment, the file name, is swapped for the web safe name.
                        validUrl = destURL.Substring(0, destURL.LastIndexOf("/") + 1) + webSafeFilename;

                        if (blnDebug)
                        {
                            WriteDebug("Changed filename to " + webSafeFilename);
                        }
                    }

                    if (blnDebug)
                    {
                        WriteDebug("Ensure parent folder");
                    }
                    // The returned folder path is not used; the call is made only to create
                    // missing folders before the add.
                    EnsureParentFolder(web, validUrl);

                    if (blnDebug)
                    {
                        WriteDebug("Adding file: " + srcUrl);
                    }
                    // The true argument overwrites a file already at the same URL, so rerunning an
                    // import replaces earlier copies.
                    web.Files.Add(validUrl, bfile, true);
                    intUploadedFiles++;

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                intErrors++;
            }
        } //UploadFile

        /// <summary>
        /// Check if the folder has any sub folders, return true or false
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        private static Boolean FolderContainsOtherFolders(SPFolder folder)
        {
            // Counts only direct subfolders of the SharePoint folder.
            if (folder.SubFolders.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if the folder has any sub folders, return true or false
        /// </summary>
        /// <param name="dirInfo"></param>
        /// <returns></returns>
        private static Boolean FolderContainsOtherFolders(DirectoryInfo dirInfo)
        {
            // Only direct subdirectories count; GetDirectories throws if the directory doesn't
            // exist.
            if (dirInfo.GetDirectories().Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Create a folder in SharePoint.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="newFolder"></param>
        /// <returns></returns>
        private static SPFolder CreateSubFolder(SPFolder folder, string newFolder)
        {
            if (blnDebug)
            {
                WriteDebug("Create subfolder: " + newFolder + " in " + folder.Name);
            }
            // The new folder is returned so that BuildAndPopulateTree can use it as the parent for
            // the next level and as the base of upload URLs.
            return folder.SubFolders.Add(newFolder);
        }

        /// <summary>
        /// Ensure to check that the passed in folder is created in SharePoint.
        /// </summary>
        /// <param name="parentSite"></param>
        /// <param name="destUrl"></param>
        /// <returns></returns>
        private static string EnsureParentFolder(SPWeb parentSite, string destUrl)
        {
            // The file's Url is relative to the web, for example "Docs/Sub/a.txt", even when the
            // file doesn't exist yet.
            destUrl = parentSite.GetFile(destUrl).Url;
            int ifinal;
            string sBuild; 
            ifinal = destUrl.LastIndexOf("/");
            sBuild = string.Empty;
            if (ifinal > -1)
            {

                // Everything before the last slash is the folder part, so "Docs/Sub/a.txt" gives
                // "Docs/Sub".
                sBuild = destUrl.Substring(0, ifinal);
                SPFolder folder = parentSite.GetFolder(sBuild);
                if (!folder.Exists)
                {
                    if (blnDebug)
                    {
                        WriteDebug("Folder does not exist so creating it in SharePoint");
                    }
                    // When the folder is missing, the walk starts at the web's root folder and
                    // adds each segment in turn, each new folder becoming the parent of the next.
                    SPFolder parentFolder = parentSite.RootFolder;
                    foreach (string FolderName in sBuild.Split('/'))
                    {
                        parentFolder = parentFolder.SubFolders.Add(FolderName);
                    }
                }
            }
            // Returns an empty string when the file URL has no slash, with no folder created.
            return sBuild;
        }

        /// <summary>
        /// Clean the passed in URI, so that it found valid folders.
        /// </summary>
        /// <param name="strUri"></param>
        /// <returns></returns>
        private static string CleanUriString(string strUri)
        {
            if (strUri.Contains("/Forms/AllItems.aspx"))
            {
                // Everything from the first "/Forms/AllItems.aspx" onward is cut, leaving the
                // library URL.
                return strUri.Remove(strUri.IndexOf("/Forms/AllItems.aspx"));
            }
            else if (strUri.LastIndexOf("/") == strUri.Length - 1)
            {
                // Only one trailing slash is removed, so ".../Docs/" becomes ".../Docs".
                return strUri.Remove(strUri.LastIndexOf("/"));
            }
            else
            {
                return strUri;
            }
        }

        /// <summary>
        /// Check if the set folders exist, and if not create them in SharePoint.
        /// </summary>
        /// <param name="_strSitePath"></param>
        /// <param name="web"></param>
        /// <param name="strFolders"></param>
        /// <returns></returns>
        private static Boolean ValidFolderPath(string _strSitePath, SPWeb web, ref string strFolders)
        {
            Boolean blnValid = false;

            strFolders = CleanUriString(_strSitePath);

            // A cleaned URL no longer than the web URL names the web itself with no library, so
            // the path is invalid.
            if (strFolders.Length > web.Url.Length)
            {
                // The +1 skips the slash after the web URL: web ".../site" with
                // ".../site/Docs/Sub" leaves "Docs/Sub".
                strFolders = strFolders.Substring(web.Url.Length + 1);

                string[] arrSubFolders = strFolders.Split('/');

                // Only the first segment, the library name, is unescaped; later segments are used
                // as they are.
                string strLibrary = Uri.UnescapeDataString(arrSubFolders[0]);

                if (LibraryExists(strLibrary, web))
                {
                    blnValid = true;
                    SPFolder parentFolder = web.Folders[strLibrary];

                    // Each later segment sets blnValid again and the walk descends only into
                    // folders it finds, so the returned value follows the last segment checked.
                    for (int i = 1; i < arrSubFolders.Length; i++)
                    {
                        if (FolderExists(arrSubFolders[i], parentFolder, web))
                        {
                            blnValid = true;
                            parentFolder = parentFolder.SubFolders[arrSubFolders[i]];
                        }
                        else
                        {
                            blnValid = false;
                        }
                    }
                }
                else
                {
                    blnValid = false;
                }
            }
            else
            {
                blnValid = false;
            }

            if(blnDebug)
            {
                // strFolders keeps the relative path through ref even when the result is false,
                // but Main uses it only when the result is true.
                WriteDebug("Valid folder path for " + strFolders + ": " + blnValid.ToString());
            }
            return blnValid;
        }

        /// <summary>
        /// Check if this library exists in SharePoint.
        /// </summary>
        /// <param name="strLibrary"></param>
        /// <param name="web"></param>
        /// <returns></returns>
        private static Boolean LibraryExists(string strLibrary, SPWeb web)
        {
            Boolean blnLibrary = false;

            try
            {
                // Any exception from the lookup or from the Exists check is turned into false by
                // the catch below.
                if (web.Folders[strLibrary].Exists)
                {
                    blnLibrary = true;
                }
            }
            catch
            {
                blnLibrary = false;
            }

            if (blnDebug)
            {
                WriteDebug("Library Exists: " + blnLibrary.ToString());
            }
            return blnLibrary;
        }

        /// <summary>
        /// Check if this folder exists in SharePoint.
        /// </summary>
        /// <param name="strFolder"></param>
        /// <param name="parentFolder"></param>
        /// <param name="web"></param>
        /// <returns></returns>
        private static Boolean FolderExists(string strFolder, SPFolder parentFolder, SPWeb web)
        {
            Boolean blnFolder = false;

            // An empty collection skips the lookup, so the method returns false without an indexer
            // call.
            if (parentFolder.SubFolders.Count > 0)
            {
                try
                {
                    if (parentFolder.SubFolders[strFolder].Exists)
                    {
                        blnFolder = true;
                    }
                }
                catch
                {
                    // Returns directly, so a failed lookup writes no debug line.
                    return false;
                }

            }

            if (blnDebug)
            {
                WriteDebug("Folder '" + strFolder + "' in '" + parentFolder.Name + "' exists: " + blnFolder);
            }
            return blnFolder;
        }

        private static void WriteDebug(string Message)
        {
            // Opened in append mode and closed after every message, so each line is flushed at
            // once; the relative name resolves against the process's current directory.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter("debug.txt", true))
            {
                sw.WriteLine(Message);
            }
        }
    }
}
