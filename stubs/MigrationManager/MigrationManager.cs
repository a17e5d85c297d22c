// Stand-in for Windows' native settings engine, which is not on this platform. The machine's
// settings are files in a per-user folder; capture copies them out and apply copies them in.
using System;

namespace MigrationManager
{
    /// <summary>
    /// Setting modules of the engine.
    /// </summary>
    public enum MigrationType
    {
        Account,
        Taskbar,
        VPN,
        Desktop,
        AssociateRecentLinks,
        ApplicationList
    }
}

namespace dmService
{
    public class MigrationManager
    {
        private string m_Key;

        public void Init(string key)
        {
            m_Key = key;
        }
    }
}
