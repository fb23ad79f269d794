/*
 * The kinds of owner licence change: new, renewal, features, replacement, subscription.
 */
namespace SELVOBEX.POS.Licensing;

public enum OwnerLicenseChange { New, Renew, Features, Replacement, Subscribe }
