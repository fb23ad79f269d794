/*
 * STAND-IN for the tax authority's e-invoicing portal (see Portal.cs). Starts it on the address
 * given as the first argument, by default http://localhost:8280, the base the program uses when no
 * endpoint is set, and serves until Ctrl+C.
 */
using ZatcaAuthority;

await using var portal = await Portal.StartAsync(args.FirstOrDefault() ?? "http://localhost:8280");
Console.WriteLine($"Simulation: {portal.BaseUrl("simulation")}   Production: {portal.BaseUrl("production")}");
Console.WriteLine($"An OTP for a VAT number: curl -X POST '{portal.BaseUrl("simulation")}/otp?vat=399999999900003'");
await portal.WaitForShutdownAsync();
