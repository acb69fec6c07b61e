/*
 * Declares four search methods, with Bytes first so it is the default value.
 */
namespace UwView.Core;

public enum SearchMethod {
    Bytes,
    AsciiFold,
    CandidateLines,
    EveryLine
}
