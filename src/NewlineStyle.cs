/*
 * Declares three newline styles, with Lf first so it is the default value.
 */
namespace UwView.Core;

public enum NewlineStyle {
    Lf,
    CrLf,
    Cr
}
