using System;
using System.Collections.Generic;
using DataMigration.Utilities.Helper;
using DMigration.NamedPipeProtocol;

namespace DataMigration.Model.CmdParam
{
    /// <summary>
    /// Asks the old PC for the children of ID in Category; an empty ID asks for the category list.
    /// </summary>
    public class FileListRequest
    {
        public string ID { get; set; }
        public CoreCategoryType Category { get; set; }

        public string ToJson()
        {
            return JsonHelper.ToJson(this);
        }

        public static FileListRequest FromJson(string json)
        {
            return CmdParamJson.TryFromJson<FileListRequest>(json);
        }
    }

    /// <summary>
    /// Code: 0 ok, 1 the old PC is not ready (the request is answered later), 2 ID not found, 3 ID is
    /// a file, 111 bad parameter or unknown category.
    /// </summary>
    public class FileListResponse
    {
        public string ID { get; set; }
        public CoreCategoryType Category { get; set; }
        public int Code { get; set; }
        public List<FileList_Item> Children { get; set; }

        public string ToJson()
        {
            return JsonHelper.ToJson(this);
        }
    }

    public class FileSelectRequest
    {
        public string ID { get; set; }
        public CoreCategoryType Category { get; set; }
        public bool Checked { get; set; }

        public string ToJson()
        {
            return JsonHelper.ToJson(this);
        }

        public static FileSelectRequest FromJson(string json)
        {
            return CmdParamJson.TryFromJson<FileSelectRequest>(json);
        }
    }

    /// <summary>
    /// Answer to a selection, with the sizes of the current selection.
    /// </summary>
    public class FileSelectResponse
    {
        public string ID { get; set; }
        public CoreCategoryType Category { get; set; }
        public bool Checked { get; set; }
        public int Code { get; set; }
        public long Size { get; set; }
        public long FileSelectSize { get; set; }
        public long QuickSelectSize { get; set; }
        public long SystemSettingsSize { get; set; }
        public long Count { get; set; }
        public string CheckSpaceInfo { get; set; }

        public string ToJson()
        {
            return JsonHelper.ToJson(this);
        }
    }

    internal static class CmdParamJson
    {
        /// <summary>
        /// Null when the text is not JSON of T.
        /// </summary>
        public static T TryFromJson<T>(string json) where T : class
        {
            try
            {
                return JsonHelper.FromJson<T>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
