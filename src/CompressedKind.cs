/*
 * Declares nine compression kinds, with None first so it is the default value.
 */
namespace UwView.Core;

public enum CompressedKind {
    None,
    Gzip,
    Zip,
    Bzip2,
    Xz,
    Lzma,
    Zstd,
    Lz4,
    Brotli,
}
