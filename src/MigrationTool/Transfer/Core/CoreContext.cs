using System;
using System.Collections.Generic;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Channels;
using MigrationTool.Transfer.Download;

namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// A peer device.
    /// </summary>
    public class CoreDevice
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string RemoteAddress { get; set; }
        public string DeviceSN { get; set; }
    }

    /// <summary>
    /// One connection to a peer and the transfers over it.
    /// </summary>
    public class CoreContext
    {
        public CoreContextStatus Status { get; set; }
        public bool IsRecovery { get; set; }
        public bool IsConnectionInitiator { get; set; }
        public CoreDevice TargetDevice { get; set; }
        public CommandChannel CommandChannel { get; set; }
        public DownloadManager DownloadManager { get; set; }
        public CoreIncomingSessionsHelper IncomingSessionsHelper { get; set; }
        public CoreOutGoingSessionHelper OutGoingSessionHelper { get; set; }

        public Func<bool> IsCustomizeDelegate { get; set; }
        public Func<bool> IsSystemFolderFilesChosenDelegate { get; set; }
        public Func<bool> IsRecentFilesChosenDelegate { get; set; }
        public Func<bool> IsCustomFilesChosenDelegate { get; set; }
        public Func<bool> IsSystemSettingsChosenDelegate { get; set; }

        public bool IsCustomizeMigration
        {
            get { return IsCustomizeDelegate != null && IsCustomizeDelegate(); }
        }

        public bool FilesChosenInCustomMigration
        {
            get { return IsCustomFilesChosenDelegate != null && IsCustomFilesChosenDelegate(); }
        }

        public bool RecentFilesChosenInFastMigration
        {
            get { return IsRecentFilesChosenDelegate != null && IsRecentFilesChosenDelegate(); }
        }

        public bool SystemFolderFilesChosenInFastMigration
        {
            get { return IsSystemFolderFilesChosenDelegate != null && IsSystemFolderFilesChosenDelegate(); }
        }

        public bool SystemSettingsChosenInFastMigration
        {
            get { return IsSystemSettingsChosenDelegate != null && IsSystemSettingsChosenDelegate(); }
        }

        public event Action<CoreFileInfo> BeforeTransferSpecialFileItem;
        public event Action<string> OnDiskFullEvent;
        public event Action<CoreContext, CoreContextStatus> ContextStatusChanged;
        public event Action<CoreContext, string, IEnumerable<CoreItemInfo>> ItemListReceived;
        public event Action<CoreContext, string, int, string> CmdReceived;

        public void CreateRetryFolderMessageSession(List<CoreItemInfo> items)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
        }
    }

    /// <summary>
    /// A transfer session.
    /// </summary>
    public class CoreSession
    {
        public string ID { get; set; }
        public IEnumerable<CoreItemInfo> TopItems { get; set; }
    }

    /// <summary>
    /// A compressed chunk of a retry.
    /// </summary>
    public class CoreCompressionItem
    {
        public string ID { get; set; }
        public CompressionStrategy CompressionStrategy { get; set; }
    }

    /// <summary>
    /// Sessions received on the new PC.
    /// </summary>
    public class CoreIncomingSessionsHelper
    {
        public CoreSession GetSession(string sessionId)
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }
    }

    /// <summary>
    /// Sessions sent by the old PC.
    /// </summary>
    public class CoreOutGoingSessionHelper
    {
        public void Reset()
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }

        public CoreSession GetSession(string sessionId)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
        }

        public CoreCompressionItem GetCompressionItemByID(string id)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
        }
    }

    /// <summary>
    /// Makes and ends the connections to peers.
    /// </summary>
    public class CoreSharable
    {
        private const string PairingIssue = "Old PC ready and pairing: capture, search with the pin, connect with the key, PC info, disconnect";

        public CoreContext Initialize(CoreDevice device)
        {
            throw new NotImplementedException(PairingIssue);
        }

        public IAsyncResult BeginConnect(CoreContext context, AsyncCallback callback, object state)
        {
            throw new NotImplementedException(PairingIssue);
        }

        public IAsyncResult BeginDisconnect(CoreContext context, AsyncCallback callback, object state)
        {
            throw new NotImplementedException(PairingIssue);
        }

        public IAsyncResult BeginReject(CoreContext context, AsyncCallback callback, object state)
        {
            throw new NotImplementedException(PairingIssue);
        }

        public void AcceptSync(CoreContext context, bool retry)
        {
            throw new NotImplementedException(PairingIssue);
        }
    }
}
