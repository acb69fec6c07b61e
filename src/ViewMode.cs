/*
 * Declares two view modes, with Page first so it is the default value.
 */
namespace UwView.Core;

public enum ViewMode {
    Page,

    Line
}
