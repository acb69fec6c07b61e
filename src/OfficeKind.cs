/*
 * Declares four office kinds, with None first so it is the default value.
 */
namespace UwView.Core;

public enum OfficeKind {
    None,
    Docx,
    Xlsx,
    Pdf
}
