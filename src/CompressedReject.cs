/*
 * Declares ten reject reasons, with None first so it is the default value.
 */
namespace UwView.Core;

public enum CompressedReject {
    None,
    NotGzip,
    NotZip,
    TarArchive,
    NestedGzip,
    NotText,
    WrongFormat,
    NestedCompression,
    Corrupt,
    Unreadable
}
