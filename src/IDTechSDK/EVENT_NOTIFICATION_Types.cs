// Unsolicited notifications of the reader.
namespace IDTechSDK
{
    public enum EVENT_NOTIFICATION_Types
    {
        empty = 0,
        /// <summary>
        /// checkNotification gives this for any event byte other than 01, 02 or 03.
        /// </summary>
        CARD_DETECTION,
        Event_Notification_Card_Removed,
        Event_Notification_Insert_Card,
        Event_Notification_Swipe_Card,
    }
}
