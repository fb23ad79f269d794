/*
 * Image exchange between a connected cashier and the primary. A read names the image kind
 * (product, category, companyLogo or footerLogo), the product or category id and the hash the
 * cashier already holds; the answer carries the hash, file extension and Base64 bytes, or only
 * Known when the cached copy is current. An upload sends a PNG as Base64 and gets back the
 * company-relative path it was stored under and its SHA-256.
 */
namespace SELVOBEX.POS.Application.Identity;

public sealed record CentralAssetRequest(string Kind, Guid? Id = null, string? KnownSha256 = null);

/// <summary>
/// All fields are null with Known false when the primary has no usable image.
/// </summary>
public sealed record CentralAsset(string? Sha256, string? Extension, string? Base64, bool Known);

public sealed record CentralImageUpload(string Base64);

public sealed record CentralImageUploaded(string Path, string Sha256);
