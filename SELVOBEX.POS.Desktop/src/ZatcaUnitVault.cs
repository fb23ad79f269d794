/*
 * Forwards existence checks, reads and writes by id to one ZatcaProtectedVault built at
 * construction, adding no logic, so behaviour on missing ids and failures is that vault's.
 */
using System.Text.Json.Nodes;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Desktop;

/// <summary>
/// Per-unit <see cref="IZatcaVault"/> that delegates to <see cref="ZatcaProtectedVault"/>
/// for the given environment, rooted at <see cref="BackupManager.Root"/> unless another
/// root is passed.
/// </summary>
internal sealed class ZatcaUnitVault : IZatcaVault
{
    private readonly ZatcaProtectedVault _vault;

    internal ZatcaUnitVault(ZatcaEnvironment environment, string? root = null)
    {
        // Environment and root are fixed here; Environment reports the inner vault's value, so the
        // two always agree.
        _vault = new ZatcaProtectedVault(environment, root ?? BackupManager.Root);
    }

    public ZatcaEnvironment Environment => _vault.Environment;

    public bool Exists(string id) => _vault.Exists(id);

    public JsonObject? Get(string id) => _vault.Get(id);

    public void Put(string id, JsonObject value) => _vault.Put(id, value);
}
