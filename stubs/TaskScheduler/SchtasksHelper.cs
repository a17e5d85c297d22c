// Stand-in for Windows' task scheduler, which is not on this platform: the task is recorded as a
// file in the service's data folder.
using System;
using System.IO;

namespace dmService.helper
{
    public class SchtasksHelper
    {
        public static string TaskFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Evritra", "MigrationAssistant", "Tasks", "dmService.task");
            }
        }

        /// <summary>
        /// Registers the task that starts the service.
        /// </summary>
        public void AddSchtask()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TaskFilePath));
            File.WriteAllText(TaskFilePath, typeof(SchtasksHelper).Assembly.Location);
        }
    }
}
