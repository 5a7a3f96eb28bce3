namespace SyraTra.Core.Events
{
    #region Event Service Capabilities

    /// <summary>
    /// Event service capabilities
    /// </summary>
    public class EventServiceCapabilities
    {
        /// <summary>
        /// Gets or sets whether WS-PullPoint is supported
        /// </summary>
        public bool WSPullPointSupport { get; set; }

        /// <summary>
        /// Gets or sets whether WS-PausableSubscriptionManager is supported
        /// </summary>
        public bool WSPausableSubscriptionManagerInterfaceSupport { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of notification producers
        /// </summary>
        public int MaxNotificationProducers { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of pull points
        /// </summary>
        public int MaxPullPoints { get; set; }

        /// <summary>
        /// Gets or sets whether persistent storage is supported
        /// </summary>
        public bool PersistentNotificationStorage { get; set; }
    }

    #endregion

}
