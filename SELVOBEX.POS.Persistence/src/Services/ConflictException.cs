/*
 * Refusal of a request that conflicts with the current data or limits, such as a report range that
 * holds more rows than one screen may load. It is an InvalidOperationException, so callers that
 * show operation errors show it too.
 */
namespace SELVOBEX.POS.Persistence.Services;

public sealed class ConflictException(string message) : InvalidOperationException(message);
