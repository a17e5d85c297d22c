using System;

namespace dmService.Model
{
    /// <summary>
    /// Service-wide events.
    /// </summary>
    public class GlobalEvents
    {
        private static readonly GlobalEvents instance = new GlobalEvents();

        public static GlobalEvents Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The desktop app went away.
        /// </summary>
        public event Action PipeDisconnected;

        public void FirePipeDisconnectedEvent()
        {
            PipeDisconnected?.Invoke();
        }
    }
}
