/*
 * Groups a list of transfer items under one category, together with a random identifier and a
 * last-write time.
 */
using System;
using System.Collections.Generic;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;

namespace DataMigration.Model
{
    internal class FileCategoryInfo
    {
        public FileCategoryInfo(CoreCategoryType category)
        {
            Category = category;
            // The "N" format gives 32 hex digits without hyphens, distinct for each instance.
            ID = Guid.NewGuid().ToString("N");
        }

        public CoreCategoryType Category { get; set; }

        public string ID { get; set; }

        public DateTime LastWriteTime { get; set; }

        public IEnumerable<CoreItemInfo> FileList { get; set; }
    }
}
