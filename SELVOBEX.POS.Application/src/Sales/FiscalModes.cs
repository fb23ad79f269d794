/*
 * String constants for fiscal mode values. Their casing differs: Disabled and Phase1 against
 * simulation and production, so compare against these constants instead of retyping them.
 */
namespace SELVOBEX.POS.Application.Sales;

public static class FiscalModes
{
    public const string Disabled = "Disabled";
    public const string PhaseOne = "Phase1";
    public const string PhaseTwo = "Phase2";
    public const string Simulation = "simulation";
    public const string Production = "production";
    public const string Genesis =
        "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==";
}
