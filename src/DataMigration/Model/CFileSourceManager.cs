/*
 * Keeps one scanned file tree per category in a dictionary and serves it to callers as JSON
 * summaries, directory listings and check-state changes. GetRecentDocuments fills the dictionary
 * from RecentDocuments scan callbacks, and the last callback to finish raises RecentFilesReady.
 * The app-list and system-settings captures run through the migration manager singleton; its
 * status callback OnStatus tells the two apart by the user-data value they pass and raises the
 * matching event. Every read and write of the dictionary goes through one static
 * ReaderWriterLockSlim, and Clear empties it before a new scan can add the same categories again.
 */
using DataMigration.Model.CmdParam;
using DataMigration.OSSettings;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;
using Evritra.CertificateValidation;
using MigrationManager;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MRecentDocuments;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;


namespace DataMigration.Model
{
    public class CFileSourceManager
    {
        /// <summary>
        /// Singleton caller whose StatusChanged event the constructor wires to OnStatus, so
        /// completion of every capture started below arrives at OnStatus.
        /// </summary>
        private MigrationManagerCaller m_migrationManager = MigrationManagerCaller.Instance();
        /// <summary>
        /// One entry per scanned category; each value's FileList holds that category's top-level
        /// items, whose nullable Checked flag is read below so that only an explicit false leaves
        /// an item out of the totals.
        /// </summary>
        private Dictionary<CoreCategoryType, FileCategoryInfo> m_files = new Dictionary<CoreCategoryType, FileCategoryInfo>();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so it serializes access for every instance of this class, even though each
        /// instance has its own dictionary.
        /// </summary>
        private static readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

        public event EventHandler ApplistReady;
        public event EventHandler SystemSettingsReady;
        public event EventHandler RecentFilesReady;

        public CFileSourceManager()
        {
            m_migrationManager.StatusChanged += new MigrationManagerCaller.MigrationStatusChangedHandler(OnStatus);
        }

        /// <summary>
        /// Set by OnStatus when the app-list capture finishes; Clear resets it to null.
        /// </summary>
        public String AppListFilePath { get; set; } = null;

        /// <summary>
        /// Set true by OnStatus when a non-app-list capture finishes; Clear resets it.
        /// </summary>
        public bool IsSettingCaptured { get; set; } = false;

        /// <summary>
        /// Counts top-level items in every category except Settings, whatever their checked state;
        /// for example 3 Desktop items and 5 Documents items give 8. An exception is swallowed and
        /// the count gathered so far is returned.
        /// </summary>
        public long RecentFilesCount
        {
            get
            {
                long count = 0;
                locker.EnterReadLock();
                try
                {
                    //filter the category "Settings".
                    foreach (var cate in m_files)
                    {
                        if (cate.Key != CoreCategoryType.Settings && cate.Value.FileList != null)
                        {
                            count += cate.Value.FileList.Count();
                        }
                    }
                }
                catch { }
                finally
                {
                    locker.ExitReadLock();
                }
                return count;
            }
        }

        /// <summary>
        /// Builds one JSON object per category, ordered by the category enum value rather than by
        /// the order scans finished.
        /// </summary>
        public string RecentFilesInfo
        {
            get
            {
                JArray fileInfos = new JArray();
                locker.EnterReadLock();
                try
                {
                    //According to https://docs.microsoft.com/zh-cn/dotnet/framework/migration-guide/mapping-of-exceptions-from-earlier-versions-of-the-.net-framework,
                    //the InvalidOperationException is no longer thrown when enumerating a dictionary and modifying the Dictionary.Value.
                    foreach (var x in m_files.OrderBy((item) => item.Key).ToList())
                    {
                        string typeStr = x.Key.ToString();
                        FileCategoryInfo value = x.Value;
                        long totalCount = 0;
                        int childrenCount = 0;
                        if (value.FileList != null)
                        {
                            foreach (var it in value.FileList)
                            {
                                // Only an explicit false skips the item; true and null both count.
                                // For items with SelectedLength 100 (true), 50 (null) and 30
                                // (false), size becomes 150.
                                if (it.Checked != null && it.Checked == false)
                                {
                                    continue;
                                }
                                totalCount += it.SelectedLength;
                                childrenCount += it.SelectedCount;
                            }
                        }
                        JObject temp = new JObject
                                {
                                    { "type", typeStr},
                                    { "size", totalCount},
                                    { "id", value.ID },
                                    { "childcount", childrenCount}
                                };
                        fileInfos.Add(temp);

                    }
                }
                catch (Exception ex)
                {
                    // On failure the array still holds the entries built before the exception, so
                    // a partial list is returned.
                    LogHelper.LogError(LogHelper.Logger, "RecentFilesInfo: Caught unexpected exception:{0}.", ex.Message);
                }
                finally
                {
                    locker.ExitReadLock();
                }
                return fileInfos.ToString();
            }
        }

        /// <summary>
        /// Two passes build the JSON: every category except RecentItem first, then the directories
        /// of RecentItem, so RecentItem entries always come last.
        /// </summary>
        public string RootDrivesSelectedFilesInfo
        {
            get
            {
                JArray fileInfos = new JArray();
                locker.EnterReadLock();
                try
                {
                    //According to https://docs.microsoft.com/zh-cn/dotnet/framework/migration-guide/mapping-of-exceptions-from-earlier-versions-of-the-.net-framework,
                    //the InvalidOperationException is no longer thrown when enumerating a dictionary and modifying the Dictionary.Value.
                    foreach (var x in m_files.OrderBy((item) => item.Key).ToList())
                    {
                        // Skipped here so the second pass can emit it with per-directory IDs and
                        // full names.
                        if (x.Key == CoreCategoryType.RecentItem)
                        {
                            continue;
                        }
                        FileCategoryInfo categoryInfo = x.Value;
                        long totalCnt = 0;
                        if (categoryInfo != null && categoryInfo.FileList != null && categoryInfo.FileList.Count() > 0)
                        {
                            foreach (var y in categoryInfo.FileList)
                            {
                                if (y.Checked != null && y.Checked == false)
                                {
                                    continue;
                                }
                                totalCnt += y.SelectedLength;
                                // Entries from this pass carry the category's ID and leave
                                // fullname empty, giving the length of the category's path from
                                // RecentDocuments instead.
                                var tmpInfo = new JObject
                                {
                                    { "type", (int)x.Key},
                                    { "size", totalCnt },
                                    { "id", categoryInfo.ID},
                                    { "category_path_len", MRecentDocuments.RecentDocuments.GetCategoryPath(x.Key).Length},
                                    { "fullname", string.Empty }
                                };
                                fileInfos.Add(tmpInfo);
                            }
                        }
                    }

                    // Dictionary keys are unique, so this list has at most one element.
                    var list = m_files.Where((item) => item.Key == CoreCategoryType.RecentItem).ToList();
                    if (list.Count > 0)
                    {
                        var x = list.ElementAt(0);
                        {
                            FileCategoryInfo categoryInfo = x.Value;
                            if (categoryInfo != null && categoryInfo.FileList != null && categoryInfo.FileList.Count() > 0)
                            {
                                foreach (var y in categoryInfo.FileList)
                                {
                                    // Only directory items of RecentItem produce entries;
                                    // top-level files in that list are not reported here.
                                    if (y.Type == CoreItemType.COREDIR)
                                    {
                                        if (y.Checked != null && y.Checked == false)
                                        {
                                            continue;
                                        }
                                        long totalCnt = y.SelectedLength;
                                        // Each directory entry uses its own ID and full name, with
                                        // category_path_len 0, so a caller can tell these apart
                                        // from category-based entries.
                                        var tmpInfo = new JObject
                                        {
                                            { "type", (int)x.Key},
                                            { "size", totalCnt },
                                            { "id", y.ID},
                                            { "category_path_len", 0},
                                            { "fullname", y.FullName }
                                        };
                                        fileInfos.Add(tmpInfo);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(LogHelper.Logger, "RecentFilesInfo: Caught unexpected exception:{0}.", ex.Message);
                }
                finally
                {
                    locker.ExitReadLock();
                }
                return fileInfos.ToString();
            }
        }

        protected void OnApplistReady(EventArgs e)
        {
            // Events are raised with null arguments by every caller in this class.
            if (ApplistReady != null)
            {
                ApplistReady(this, e);
            }
        }

        protected void OnSystemSettingsReady(EventArgs e)
        {
            // Called from OnStatus for every finished capture whose user data is not the app-list
            // value.
            LogHelper.LogInfo("Scanning of settings finish.");

            if (SystemSettingsReady != null)
            {
                SystemSettingsReady(this, e);
            }
        }

        protected void OnRecentFilesReady(EventArgs e)
        {
            // Raised only by the scan callback that completes the last requested category.
            LogHelper.LogInfo("Scanning of Recent File finish.");

            if(RecentFilesReady != null)
            {
                RecentFilesReady(this, e);
            }
        }

        /// <summary>
        /// Must run before GetRecentDocuments is called again, since that method adds categories
        /// with Dictionary.Add.
        /// </summary>
        public void Clear()
        {
            locker.EnterWriteLock();

            try
            {
                m_files.Clear();
            }
            finally
            {
                locker.ExitWriteLock();
            }
            // The two flags are reset after the lock is released; they are not guarded by it.
            IsSettingCaptured = false;
            AppListFilePath = null;
        }

        /// <summary>
        /// Completion is not returned here; OnStatus sets AppListFilePath and raises ApplistReady
        /// when the manager reports Finished.
        /// </summary>
        public void CaptureAppList()
        {
            try
            {
                List<MigrationType> migrationTypes = new List<MigrationType> { MigrationType.ApplicationList };
                Logger.Debug("start GetAppList");
                string strFile = PublicData.Instance.CaptureFilePath;
                // The ApplicationList value passed as user data comes back in OnStatus and selects
                // the app-list branch there.
                m_migrationManager.Capture(strFile, migrationTypes, (int)MigrationType.ApplicationList);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a caller waiting for ApplistReady gets no signal
                // from this path.
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when capturing app list: {0}", ex.Message);
            }
        }

        public void AbortCapture()
        {
            try
            {
                Logger.Debug("start AbortCapture");
                // Both the migration manager and the RecentDocuments scan are asked to stop; an
                // exception from the first call skips the second.
                m_migrationManager.Abort();
                RecentDocuments.AbortCapture();
            }
            catch(Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr aborting setting capture: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Captures a fixed set of five setting types into CaptureSettingsPath; the result is
        /// reported through OnStatus.
        /// </summary>
        public void CaptureSystemSettings()
        {
            try
            {
                Logger.Debug("start GetSystemSettings");
                List<MigrationType> migrationTypes = new List<MigrationType>
                {
                    MigrationType.Account,
                    MigrationType.Taskbar,
                    MigrationType.VPN,
                    MigrationType.Desktop,
                    MigrationType.AssociateRecentLinks
                };

                // User data 0 is not the ApplicationList value, so OnStatus treats its completion
                // as a settings capture.
                m_migrationManager.Capture(PublicData.Instance.CaptureSettingsPath, migrationTypes, 0);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when capturing system settings: {0}", ex.Message);
            }
        }

        //Capture in the same thread.
        public void CaptureSystemSettingsSync()
        {
            try
            {
                Logger.Debug("start GetSystemSettings");
                // Takes the setting types from PublicData.SystemSettings rather than the fixed
                // list used by CaptureSystemSettings, also with user data 0.
                m_migrationManager.CaptureSync(PublicData.Instance.CaptureSettingsPath, PublicData.Instance.SystemSettings, 0);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when capturing system settings: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Running is only logged; Finished is routed by nUserData to the app-list or settings
        /// path; any other status is logged as a failure of moduleID.
        /// </summary>
        public void OnStatus(string moduleID, MigrationStatus status, int nErrorCode, string strMessage, int nUserData)
        {
            // Exceptions here, including ones thrown by event subscribers, are caught and logged
            // and do not reach the migration manager.
            try
            {
                Logger.Debug("Capture settings OnStatus, status == {0}", status);
                if (status == MigrationStatus.Running)
                {
                    LogHelper.LogInfo("Settings Item start capture: {0}", moduleID);
                }
                else if (status == MigrationStatus.Finished) //All type finished
                {
                    if (nUserData == (int)MigrationType.ApplicationList)
                    {
                        // Plain string concatenation, so the path is exactly CaptureFilePath
                        // followed by "applications"; GetApplistInfo reads the same prefix with
                        // ".gz" appended.
                        AppListFilePath = PublicData.Instance.CaptureFilePath + "applications";
                        Logger.Debug("Capture applist, applistfilepath is {0}", AppListFilePath);
                        OnApplistReady(null);
                    }
                    else
                    {
                        // Set before the event fires so SystemSettingsReady handlers already see
                        // the flag as true.
                        IsSettingCaptured = true;
                        OnSystemSettingsReady(null);
                    }
                }
                else
                {
                    Logger.Error("LDMSystemSettings item failed: {0}", moduleID);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur during setting capture:{0}", ex.Message);
            }
        }

        /**
         * in case of GetFileListByID without recursive calls, set all files checked status false when a new file system scan is launched.
         */
        public void UncheckAll()
        {
            // Only top-level items of each category are set to false; items nested inside
            // directories keep their flags.
            locker.EnterReadLock();
            try
            {
                foreach (var category in m_files)
                {
                    FileCategoryInfo categoryInfo = category.Value;
                    if (categoryInfo.FileList != null)
                    {
                        foreach (var file in categoryInfo.FileList)
                        {
                            file.Checked = false;
                        }
                    }
                }
            }
            catch { }
            finally
            {
                locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Get the file specified by id.
        /// </summary>
        /// <param name="item">top level file.</param>
        /// <param name="id">The file's id of this file.</param>
        /// <returns>
        /// null if not found.
        /// </returns>
        public static CoreItemInfo GetCoreItemInfoByID(CoreItemInfo item, String id)
        {
            if (item.ID == id)
            {
                return item;
            }
            if (item.Type == CoreItemType.COREFILE)
            {
                return null;
            }
            CoreDirectoryInfo dir = item as CoreDirectoryInfo;
            if (dir == null)
            {
                return null;
            }

            CoreItemInfo file = null;
            // Children are searched in order and the loop stops at the first subtree that returns
            // a match, so an earlier branch wins over a later one holding the same ID.
            foreach (var child in dir.Children)
            {
                file = GetCoreItemInfoByID(child, id);
                if (file != null)
                {
                    break;
                }
            }
            return file;
        }

        /// <summary>
        /// Builds one summary row per category with the total Length, the top-level item count and
        /// the number of top-level directories, all regardless of checked state.
        /// </summary>
        private void GetCategoryList(FileListResponse resp)
        {
            locker.EnterReadLock();
            // Code is set to 0 before the loop; there is no catch, so an exception propagates to
            // the caller after the lock is released.
            resp.Code = 0;
            try
            {
                var children = new List<FileList_Item>();
                // Rows follow the dictionary's enumeration order, not the category order used by
                // the JSON properties.
                foreach (var category in m_files)
                {
                    FileCategoryInfo categoryInfo = category.Value;
                    FileList_Item temp = new FileList_Item()
                    {
                        ID = categoryInfo.ID,
                        Category = categoryInfo.Category,
                        LastWriteTime = categoryInfo.LastWriteTime
                    };
                    long totalCount = 0;
                    int itemCount = 0, subFolderCount = 0;
                    if (categoryInfo.FileList != null)
                    {
                        int cCount = 0, nCount = 0;
                        foreach (var file in categoryInfo.FileList)
                        {
                            totalCount += file.Length;
                            if (file.Type == CoreItemType.COREDIR)
                            {
                                subFolderCount++;
                            }
                            if (file.Checked == true)
                            {
                                cCount++;
                            }
                            else
                            {
                                // Anything not exactly true, including null, counts as unchecked
                                // here.
                                nCount++;
                            }
                        }
                        itemCount = categoryInfo.FileList.Count();
                        // Example: no items gives false; 3 true gives true; 3 items that are false
                        // or null give false; 2 true and 1 null leave Checked null.
                        if (itemCount == 0)
                        {
                            temp.Checked = false;
                        }
                        else if (cCount == itemCount)
                        {
                            temp.Checked = true;
                        }
                        else if (nCount == itemCount)
                        {
                            temp.Checked = false;
                        } //all the other cases returns null leaving the Checked property null
                    }
                    temp.Length = totalCount;
                    temp.Count = itemCount;
                    temp.SubFolderCount = subFolderCount;
                    children.Add(temp);
                }
                resp.Children = children;
            }
            finally
            {
                locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Get the file specified by id.
        /// </summary>
        /// <param name="id">The file's id of this file.</param>
        /// <returns>
        /// null if not found.
        /// </returns>
        private FileCategoryInfo GetCategoryInfoByID(String id)
        {
            locker.EnterReadLock();
            FileCategoryInfo categoryInfo = null;
            try
            {
                foreach (var category in m_files)
                {
                    FileCategoryInfo tempCategoryInfo = category.Value;
                    if (tempCategoryInfo.ID == id)
                    {
                        categoryInfo = tempCategoryInfo;
                        break;
                    }
                }
            }
            catch { }
            finally
            {
                locker.ExitReadLock();
            }
            return categoryInfo;
        }

        /// <summary>
        /// Get the file specified by type.
        /// </summary>
        /// <param name="type">The file's type of this file.</param>
        /// <returns>
        /// null if not found.
        /// </returns>
        internal FileCategoryInfo GetCategoryInfoByType(CoreCategoryType type)
        {
            FileCategoryInfo categoryInfo = null;
            locker.EnterReadLock();
            try
            {
                foreach (var category in m_files)
                {
                    FileCategoryInfo tempCategoryInfo = category.Value;
                    if (tempCategoryInfo.Category == type)
                    {
                        categoryInfo = tempCategoryInfo;
                        break;
                    }
                }
            }
            catch { }
            finally
            {
                locker.ExitReadLock();
            }
            return categoryInfo;
        }

        /// <summary>
        /// Three modes: an empty id lists the category summaries; the category's own ID lists its
        /// top-level items; any other id is looked up in the tree and, if it is a directory, its
        /// immediate children are listed.
        /// </summary>
        public void GetFileListByID(CoreCategoryType categoryType, String id, FileListResponse resp)
        {
            if (string.IsNullOrEmpty(id))
            {
                GetCategoryList(resp);
                return;
            }

            FileCategoryInfo categoryInfo = GetCategoryInfoByType(categoryType);
            if (categoryInfo == null)
            {
                // Set when no category of the requested type has been scanned, for example before
                // GetRecentDocuments finishes or after Clear.
                resp.Code = 111;
                return;
            }
            if (categoryInfo.FileList == null)
            {
                // A category with no list returns with resp left as it was, without children or a
                // code.
                return;
            }
            
            if (categoryInfo.ID == id)
            {
                List<FileList_Item> files = new List<FileList_Item>();
                foreach (var child in categoryInfo.FileList)
                {
                    FileList_Item temp = new FileList_Item()
                    {
                        ID = child.ID,
                        Name = (child.Name == "") ? child.FullName : child.Name,
                        DisplayName = child.DisplayName,
                        Type = child.Type,
                        Length = child.Length,
                        Checked = child.Checked,
                        Category = categoryType,
                        SubFolderCount = child.SubFolderCount
                    };
                    if (child.Type == CoreItemType.COREFILE)
                    {
                        // A file counts as one item; a directory reports its FileCount, cast from
                        // its stored type to int.
                        temp.Count = 1;
                        CoreFileInfo tempInfo = child as CoreFileInfo;
                        if (tempInfo == null)
                        {
                            return;
                        }
                        temp.LastWriteTime = tempInfo.LastWriteTime;
                    }
                    else
                    {
                        CoreDirectoryInfo tempInfo = child as CoreDirectoryInfo;
                        if (tempInfo == null)
                        {
                            return;
                        }
                        temp.Count = (int)tempInfo.FileCount;
                        temp.LastWriteTime = tempInfo.LastWriteTime;
                    }

                    files.Add(temp);
                }

                resp.Children = files;
                return;
            } //id correct, get children, id wrong find file.
            else
            {
                CoreItemInfo file = null;
                // Each top-level item is searched in turn, and the first one holding the ID
                // supplies the result.
                foreach (var child in categoryInfo.FileList)
                {
                    file = GetCoreItemInfoByID(child, id);
                    if (file != null)
                    {
                        break;
                    }
                }

                if (file == null)
                {
                    // Code 2 is used when the ID is found in no top-level subtree of the category.
                    resp.Code = 2;
                    return;
                }

                if (file.Type == CoreItemType.COREFILE)
                {
                    // Code 3 is used when the ID names a file, which has no children to list.
                    resp.Code = 3;
                    return;
                }

                CoreDirectoryInfo tempFile = file as CoreDirectoryInfo;
                if (tempFile == null)
                {
                    return;
                }

                List<FileList_Item> files = new List<FileList_Item>();
                // Only one level is listed; deeper items are reached by a further call with a
                // child directory's ID.
                foreach (var child in tempFile.Children)
                {

                    FileList_Item temp = new FileList_Item()
                    {
                        ID = child.ID,
                        Name = child.Name,
                        DisplayName = child.DisplayName,
                        Type = child.Type,
                        Length = child.Length,
                        Checked = child.Checked,
                        Category = categoryType,
                        SubFolderCount = child.SubFolderCount
                    };
                    if (child.Type == CoreItemType.COREFILE)
                    {
                        temp.Count = 1;
                        CoreFileInfo tempInfo = child as CoreFileInfo;
                        if (tempInfo == null)
                        {
                            return;
                        }
                        temp.LastWriteTime = tempInfo.LastWriteTime;
                    }
                    else
                    {
                        CoreDirectoryInfo tempInfo = child as CoreDirectoryInfo;
                        if (tempInfo == null)
                        {
                            return;
                        }
                        temp.Count = (int)tempInfo.FileCount;
                        temp.LastWriteTime = tempInfo.LastWriteTime;
                    }

                    files.Add(temp);
                }
                resp.Children = files;
            }
        }

        /// <summary>
        /// Sets the check flag either on every top-level item of a category, when id is the
        /// category's ID, or on the one item found by ID in its tree.
        /// </summary>
        public void SelectFile(CoreCategoryType categoryType, String id, bool isChecked, FileSelectResponse resp)
        {
            FileCategoryInfo categoryInfo = GetCategoryInfoByType(categoryType);
            if (categoryInfo == null)
            {
                resp.Code = 111;
                return;
            }
            // A category whose scan produced no list holds no item to select.
            if (categoryInfo.FileList == null)
            {
                resp.Code = 2;
                return;
            }

            if (categoryInfo.ID == id)
            {
                // Only the top-level flags change; nested items keep theirs, and resp.Checked is
                // not set on this path.
                foreach (var topFile in categoryInfo.FileList)
                {
                    topFile.Checked = isChecked;
                }

                return;
            } //id correct, get children, id wrong find file.
            CoreItemInfo file = null;
            foreach (var child in categoryInfo.FileList)
            {
                file = GetCoreItemInfoByID(child, id);
                if (file != null)
                {
                    break;
                }
            }

            if (file == null)
            {
                resp.Code = 2;
                return;
            }

            // Only the found item's own flag changes; its descendants are not updated here.
            // resp.Code is not touched on success.
            file.Checked = isChecked;
            resp.Checked = isChecked;
        }

        /// <summary>
        /// Runs only when either fast-migration flag is set and works on Desktop, Documents,
        /// Downloads, Favorites and Pictures.
        /// </summary>
        public void SelectAllSystemFolderFiles(int days)
        {
            if (PublicData.Instance.RecentFilesChosenInFastMigration || PublicData.Instance.SystemFolderFilesChosenInFastMigration)
            {
                var SystemIds = new CoreCategoryType[] { CoreCategoryType.Desktop,
                                    CoreCategoryType.Documents, CoreCategoryType.Downloads, CoreCategoryType.Favorites, CoreCategoryType.Pictures };
                foreach (CoreCategoryType type in SystemIds)
                {
                    FileCategoryInfo categoryInfo = GetCategoryInfoByType(type);

                    // A category that was not captured is skipped; the system folders after it in
                    // the array are still processed.
                    if (categoryInfo == null || categoryInfo.FileList == null) continue;
                    // The system-folder flag takes precedence: every top-level item is checked.
                    // Otherwise only the recent-files flag can be set, and RecentDocuments marks
                    // items by age.
                    if (PublicData.Instance.SystemFolderFilesChosenInFastMigration)
                    {
                        foreach (var child in categoryInfo.FileList)
                        {
                            child.Checked = true;
                        }
                    }
                    else
                    {
                        // days becomes a window of whole days; days = 7 gives a TimeSpan of 7
                        // days.
                        RecentDocuments.CheckRecentFiles(categoryInfo.FileList, new TimeSpan(days, 0, 0, 0));
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same age-based selection to the RecentItem category, only when the
        /// recent-files flag is set; a missing or empty list returns at once.
        /// </summary>
        public void SelectRecentFilesExceptThoseInSysFolders(int days)
        {
            FileCategoryInfo categoryInfo = GetCategoryInfoByType(CoreCategoryType.RecentItem);
            if (categoryInfo == null || categoryInfo.FileList == null || categoryInfo.FileList.Count() <= 0) return;
            if (PublicData.Instance.RecentFilesChosenInFastMigration)
            {
                RecentDocuments.CheckRecentFiles(categoryInfo.FileList, new TimeSpan(days, 0, 0, 0));
            }
        }

        /// <summary>
        /// Starts one scan per requested category; each completion callback stores its list under
        /// the write lock and bumps the shared counter nCount. The callback that brings nCount to
        /// types.Count() raises RecentFilesReady, whatever order the scans finish in; with 3 types
        /// the third completion fires it. An empty array starts no scan, so the event is not
        /// raised.
        /// </summary>
        public void GetRecentDocuments(CoreCategoryType[] types)
        {
            // Timestamp written at trace level to mark when the scan began.
            Logger.Trace("--Begin Scan--:{0}", DateTime.Now.ToString("yyyy-MM-dd-HH:mm:ss.ffffff"));

            var nCount = 0;
            foreach (var item in types)
            {
                if (item != CoreCategoryType.RecentItem)
                {
                    // Every category except RecentItem is scanned on its own; the lambda captures
                    // item and nCount, so each callback writes its own category into the
                    // dictionary.
                    RecentDocuments.GetItems(item, (itemList) =>
                    {
                        bool bCount = false;
                        locker.EnterWriteLock();
                        try
                        {
                            FileCategoryInfo tempCategoryInfo = new FileCategoryInfo(item);
                            tempCategoryInfo.FileList = itemList;

                            tempCategoryInfo.LastWriteTime = RecentDocuments.GetLastWriteTime(item);

                            // Add throws if the category is already present, as when Clear was not
                            // called first or types lists a category twice; the exception is
                            // logged, nCount is not advanced, and the ready event is not raised.
                            m_files.Add(item, tempCategoryInfo);
                            // nCount changes only while the write lock is held, so two callbacks
                            // cannot both see the final value.
                            if (++nCount == types.Count())
                            {
                                bCount = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.LogError(LogHelper.Logger, "Capture Item Completed: {0},{1}.", item, ex.Message);
                        }
                        finally
                        {
                            locker.ExitWriteLock();
                        }
                        Logger.Debug("current finished items: {0}, total items:{1}, current finished item: {2}", nCount, types.Count(), item);
                        // The event is raised after the write lock is released; with the lock's
                        // default no-recursion policy, handlers that read the properties above
                        // would otherwise fail when entering the read lock.
                        if (bCount)
                        {
                            OnRecentFilesReady(null);
                            //File system scan finished.
                        }
                    });
                    continue;
                }

                //item = CoreCategoryType.RecentItem
                RecentDocuments.GetItemsEx(DmKnownFolders.GetDriveList(DriveType.Fixed).ToArray(), item, (itemList) =>
                {
                    bool bCount = false;
                    locker.EnterWriteLock();
                    try
                    {
                        FileCategoryInfo tempCategoryInfo = new FileCategoryInfo(item);
                        tempCategoryInfo.FileList = itemList;

                        tempCategoryInfo.LastWriteTime = RecentDocuments.GetLastWriteTime(item);

                        // Same Add and counter rules as the per-category callback, so RecentItem
                        // counts toward the same total.
                        m_files.Add(item, tempCategoryInfo);
                        if (++nCount == types.Count())
                        {
                            bCount = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.LogError(LogHelper.Logger, "Capture Item Completed: {0}, {1}", item, ex.Message);
                    }
                    finally
                    {
                        locker.ExitWriteLock();
                    }
                    Logger.Debug("current finished items: {0}, total items:{1}, current finished item: {2}", nCount, types.Count(), item);
                    if (bCount)
                    {
                        OnRecentFilesReady(null);
                        //File system scan finished.
                    }
                });
            }
        }

        /// <summary>
        /// Parses applications.gz under CaptureFilePath and tags every item as Applications. On
        /// success the list is replaced, not appended to; a null parse result leaves files
        /// unchanged.
        /// </summary>
        public void GetApplistInfo(ref List<CoreItemInfo> files)
        {
            var items = StringConverterToCoreItemInfo.ConverterToCoreItemInfo(new string[] { PublicData.Instance.CaptureFilePath + "applications.gz" }, null);
            if (items == null)
                return;
            foreach (CoreItemInfo info in items)
            {
                info.Category = CoreCategoryType.Applications;
            }
            files = items.ToList();
        }

        /// <summary>
        /// Parses settings.gz under CaptureFilePath. Only the first parsed item is tagged Settings;
        /// the results are appended to files, or become files when it is null. A null parse result
        /// leaves files unchanged.
        /// </summary>
        public void GetSystemSettingsInfo(ref List<CoreItemInfo> files)
        {
            IEnumerable<CoreItemInfo> settings = StringConverterToCoreItemInfo.ConverterToCoreItemInfo(new string[] { PublicData.Instance.CaptureFilePath + "settings.gz" }, null);
            if (settings != null && settings.Count() > 0)
            {
                settings.First().Category = CoreCategoryType.Settings;
            }
            else if (settings == null)
            {
                return;
            }
            
            // A non-null but empty result still replaces a null list with an empty one.
            if (files == null)
            {
                files = settings.ToList();
                return;
            }
            files.AddRange(settings);
        }

        /// <summary>
        /// Same flow as GetSystemSettingsInfo but reads settingsForCountSize.gz.
        /// </summary>
        public void GetSystemSettingsInfoForCountSize(ref List<CoreItemInfo> files)
        {
            IEnumerable<CoreItemInfo> settings = StringConverterToCoreItemInfo.ConverterToCoreItemInfo(new string[] { PublicData.Instance.CaptureFilePath + "settingsForCountSize.gz" }, null);
            if (settings != null && settings.Count() > 0)
            {
                settings.First().Category = CoreCategoryType.Settings;
            }
            else if (settings == null)
            {
                return;
            }

            if (files == null)
            {
                files = settings.ToList();
                return;
            }
            files.AddRange(settings);
        }

        /// <summary>
        /// Appends every top-level item not explicitly unchecked across all categories, creating
        /// the list when files is null. Items checked true are added as the stored objects, so
        /// later changes to them show in the list.
        /// </summary>
        public void GetFilesInfo(ref List<CoreItemInfo> files)
        {
            if (files == null)
            {
                files = new List<CoreItemInfo>();
            }
            locker.EnterReadLock();
            try
            {
                foreach (var item in m_files)
                {
                    FileCategoryInfo categoryInfo = item.Value;
                    // Categories without a list or with an empty list add nothing.
                    if (categoryInfo.FileList == null || categoryInfo.FileList.Count() == 0)
                    {
                        continue;
                    }
                    foreach (var externalInfo in categoryInfo.FileList)
                    {
                        if (externalInfo.Checked != null && externalInfo.Checked == false)
                        {
                            continue;
                        }
                        if (externalInfo.Checked != null && externalInfo.Checked == true)
                        {
                            files.Add(externalInfo);
                        }
                        else//Ignore null, this means the dir is not recursive
                        {
                            files.Add(externalInfo.Clone(null));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Errors are logged at debug level only; items appended before the failure stay in
                // files.
                Logger.Debug(ex, "FileSourceManager.GetFilesInfo");
            }
            finally
            {
                locker.ExitReadLock();
            }
        }
    }
}
