/*
 * Declares five reject reasons, with None first so it is the default value.
 */
namespace UwView.Core;

public enum OfficeReject {
    None,
    LegacyWord,
    LegacyExcel,
    Encrypted,
    Corrupt
}
