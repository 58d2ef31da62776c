/*
 * Three states; Normal is zero and therefore the default value.
 */
namespace ElriBex.Telbevio.TelbevioDisk.Launcher {
    public enum NotifyStatus {
        Normal,
        Read,
        Write
    }
}
