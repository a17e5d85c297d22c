/*
 * Drives ServiceMain's private pipe callback through reflection, with no pipe or second process,
 * and checks the singletons each message changes: PublicData.Instance, PublicData.Settings and
 * CoreManager.Instance. That state is static and outlives a test, so a test that leaves a value
 * the others could trip on resets it itself, as the side and peer-type test does at its end.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using Xunit;

namespace dmService.Tests
{
    /// <summary>
    /// Messages that only set the service's state, handed to ServiceMain's pipe handler in this process.
    /// </summary>
    public class DispatchTests
    {
        /// <summary>
        /// A fresh ServiceMain is built for every call, so only static state carries from one
        /// message to the next. The message type is passed as its int value, beside the raw
        /// argument string.
        /// </summary>
        private static void Dispatch(TransDataType type, string args)
        {
            typeof(ServiceMain).GetMethod("NamedPipeServerPort_callbackToService", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new ServiceMain(), new object[] { (int)type, args });
        }

        [Fact]
        public void SideAndPeerTypeFollowTheirMessages()
        {
            Dispatch(TransDataType.INITIALIZE_SELECTED_SIDE, "old");
            Assert.Equal(MIGRATE_MODE.kMigrateModeBackup, PublicData.Instance.PCType_Current);
            Dispatch(TransDataType.INITIALIZE_SELECTED_SIDE, "other");
            Assert.Equal(MIGRATE_MODE.kMigrateModeRestore, PublicData.Instance.PCType_Current);

            Dispatch(TransDataType.TRANSFER_TYPE_INIT_RESPONSE, "pc");
            Assert.Equal(MIGRATE_PEER_TYPE.PC, PublicData.Instance.PeerType_Current);
            Dispatch(TransDataType.TRANSFER_TYPE_INIT_RESPONSE, "session");
            Assert.Equal(MIGRATE_PEER_TYPE.BACKUP_SESSION, PublicData.Instance.PeerType_Current);
            // Puts the peer type back to PEER_OLD so the BACKUP_SESSION value set above does not
            // reach later tests that read the same singleton.
            PublicData.Instance.PeerType_Current = MIGRATE_PEER_TYPE.PEER_OLD;
        }

        [Fact]
        public void ChosenSettingsBecomeTheListToCaptureAndApply()
        {
            Dispatch(TransDataType.MIGRATION_METHOD_CHOSEN, "5");
            // "5" is read as flags: it gives Wallpaper and TimeZone, and the list below holds them
            // in that order. "0" leaves the list empty.
            Assert.Equal(SettingsType.Wallpaper | SettingsType.TimeZone, PublicData.Settings);
            Assert.Equal(new[] { SettingsType.Wallpaper, SettingsType.TimeZone }, PublicData.Instance.SystemSettings.ToArray());
            Dispatch(TransDataType.MIGRATION_METHOD_CHOSEN, "0");
            Assert.Empty(PublicData.Instance.SystemSettings);
        }

        [Fact]
        public void ChooseFinishSetsCustomMigration()
        {
            PublicData.Instance.IsCustomizeMigration = false;
            Dispatch(TransDataType.CLICK_CHOOSEFILE_FINISH, "");
            Assert.True(PublicData.Instance.IsCustomizeMigration);
            Assert.True(PublicData.Instance.FilesChosenInCustomMigration);
        }

        [Fact]
        public void KeysAreKeptAsReadOnlySecureStrings()
        {
            // Set to true first, so the last assertion shows that the key messages clear it.
            PublicData.Instance.CryptoKeyUpdated = true;
            Dispatch(TransDataType.DATA_DISCOVERY_KEY, "4321");
            Dispatch(TransDataType.DATA_TRANSFER_KEY, "share-key");
            // Each length is the character count of its argument: 4 for "4321" and 9 for
            // "share-key".
            Assert.Equal(4, CoreManager.Instance.SecureShareKeyForDiscovery.Length);
            Assert.True(CoreManager.Instance.SecureShareKeyForDiscovery.IsReadOnly());
            Assert.Equal(9, CoreManager.Instance.SecureShareKey.Length);
            Assert.False(PublicData.Instance.CryptoKeyUpdated);
        }
    }
}
