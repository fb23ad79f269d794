/*
 * How serious an operational health issue is: informational, a warning to look at, or an error
 * that stops normal work.
 */
namespace SELVOBEX.WebManager;

public enum OperationalSeverity { Info, Warning, Error }
