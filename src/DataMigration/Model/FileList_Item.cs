using System;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;

namespace DataMigration.Model
{
    /// <summary>
    /// One node of the file-chooser tree, exchanged as JSON between the app, the service and the old PC.
    /// </summary>
    public class FileList_Item
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public CoreItemType Type { get; set; }
        public long Length { get; set; }
        public bool? Checked { get; set; }
        public CoreCategoryType Category { get; set; }
        public int SubFolderCount { get; set; }
        public int Count { get; set; }
        public DateTime LastWriteTime { get; set; }
    }
}
