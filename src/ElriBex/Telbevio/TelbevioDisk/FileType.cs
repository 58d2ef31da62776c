/*
 * Two file kinds, Real and Virtual; Real is zero, the default.
 */
namespace ElriBex.Telbevio.TelbevioDisk {
    public enum FileType {
        Real,
        Virtual
    }
}
