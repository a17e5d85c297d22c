using System;
using GalaSoft.MvvmLight.Messaging;

namespace DataMigration.Utilities.Helper
{
    public static class MvvmLightHelper
    {
        /// <summary>
        /// Registers the handler for the token once, however often it is called.
        /// </summary>
        public static void RegisterUniqueMessageHandler<T>(IMessenger messenger, object recipient, string token, Action<T> action)
        {
            messenger.Unregister<T>(recipient, token, action);
            messenger.Register<T>(recipient, token, action);
        }

        public static void UnRegisterUniqueMessageHandler<T>(IMessenger messenger, object recipient, string token, Action<T> action)
        {
            messenger.Unregister<T>(recipient, token, action);
        }
    }
}
