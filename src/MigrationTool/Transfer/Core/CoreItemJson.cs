/*
 * Converts trees of CoreItemInfo to and from JSON arrays. ToJson writes each item's shared fields
 * and, for directories, FileCount, LastWriteTime and a nested Children array built by recursion.
 * FromJson reverses this, linking each rebuilt item to its parent and marking it Checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DMigration.NamedPipeProtocol;
using Newtonsoft.Json.Linq;

namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// Item trees as JSON, for the item lists sent to the peer.
    /// </summary>
    public static class CoreItemJson
    {
        public static JArray ToJson(IEnumerable<CoreItemInfo> items)
        {
            return new JArray(items.Select(ToJson));
        }

        public static List<CoreItemInfo> FromJson(JArray items)
        {
            return items.Select(item => FromJson((JObject)item, null)).ToList();
        }

        private static JObject ToJson(CoreItemInfo item)
        {
            var json = new JObject
            {
                { "ID", item.ID }, { "Name", item.Name }, { "FullName", item.FullName }, { "DisplayName", item.DisplayName },
                { "Type", (int)item.Type }, { "Length", item.Length }, { "Category", (int)item.Category },
                { "SubFolderCount", item.SubFolderCount }, { "Status", (int)item.Status }
            };
            var directory = item as CoreDirectoryInfo;
            if (directory != null)
            {
                json["FileCount"] = directory.FileCount;
                json["LastWriteTime"] = directory.LastWriteTime;
                // A null Children list is written as an empty array, so the key is still present
                // and FromJson rebuilds the item as a directory.
                json["Children"] = ToJson(directory.Children ?? new CoreItemInfo[0]);
            }
            else
            {
                // Items that are neither directory nor file get DateTime.MinValue, so every object
                // carries the LastWriteTime key that FromJson reads. On reading, such items come
                // back as CoreFileInfo.
                json["LastWriteTime"] = item is CoreFileInfo ? ((CoreFileInfo)item).LastWriteTime : DateTime.MinValue;
            }
            return json;
        }

        private static CoreItemInfo FromJson(JObject json, CoreItemInfo parent)
        {
            CoreItemInfo item;
            // Only the presence of "Children" decides the type, so an empty array still yields a
            // directory.
            if (json["Children"] != null)
            {
                var directory = new CoreDirectoryInfo { FileCount = (long)json["FileCount"], LastWriteTime = (DateTime)json["LastWriteTime"] };
                // Children are rebuilt with this directory as their Parent; top-level items get a
                // null Parent.
                directory.Children = json["Children"].Select(child => FromJson((JObject)child, directory)).ToList();
                item = directory;
            }
            else
            {
                item = new CoreFileInfo { LastWriteTime = (DateTime)json["LastWriteTime"] };
            }
            item.ID = (string)json["ID"];
            item.Name = (string)json["Name"];
            item.FullName = (string)json["FullName"];
            item.DisplayName = (string)json["DisplayName"];
            // Enums travel as their int values and are cast straight back.
            item.Type = (CoreItemType)(int)json["Type"];
            item.Length = (long)json["Length"];
            item.Category = (CoreCategoryType)(int)json["Category"];
            item.SubFolderCount = (int)json["SubFolderCount"];
            item.Status = (CoreItemStatus)(int)json["Status"];
            item.Parent = parent;
            // Checked is not serialized, so every rebuilt item starts checked.
            item.Checked = true;
            return item;
        }
    }
}
