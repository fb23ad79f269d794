/*
 * The licence public keys built into the program. Current is the RSA key that the desktop, the web
 * service and password recovery embed; Retired lists earlier keys that codes already in the field
 * may still be signed with (none have been retired so far). Trusted is Current followed by Retired.
 * Only public keys live here: nothing in the program can sign a code.
 */
namespace SELVOBEX.POS.Licensing;

public static class PublicKey
{
    public const string Current = "-----BEGIN PUBLIC KEY-----\r\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAx75vmufZdBCGI0oq8H8M\r\nvbsJVTT9aVCUvu3BtVCp5hUj9dLj5nTFC1966l3Biu+CxfzQ3sL6AeD+pm9IPGYi\r\nJk1vzYXy54WZ+dSmOw5oGZakOPUAP5c/4jDQD6x6lURpvQp7oXOJ0pj3THuQKRg3\r\nExHYxIYveu9cZgHt2oKhcSgcVc+rT7DqJ9OhjBrGPNg9DYIGrFxn1KRT1OoFVtEw\r\n5V+g2MyHavXKA0UG8Ntef0lR0wMvdTZ5bF7akX/mTATi/0SWNZW2mOzc8hglIL6S\r\nvMYLSdxoL1B1QOnj41rVPRpM0Q81hhKseh0fvkF99b8/jhHXky1TNJyzE80rzIqG\r\nfXRKJmsSbrdVKJlTGDijehUzmCkk2Bw+pimylPAOmgVJH7kc5pzM0/0zYk2KkSCk\r\nkNAVVR5i03ec9gRghgXL2pGq7AjKw1DIQRWMtw3VnSEqKBqphy3HKbT/WFKE3/hU\r\niF8lRShJjzSeCIZ5I+g8ixrU98lOjpqW+JxRcibrWBbJAgMBAAE=\r\n-----END PUBLIC KEY-----";

    /// <summary>
    /// Keys replaced by Current but not revoked. A key is added here only by a release that
    /// retires it; a revoked key is removed.
    /// </summary>
    public static IReadOnlyList<string> Retired { get; } = [];

    public static IReadOnlyList<string> Trusted { get; } = [Current, .. Retired];
}
