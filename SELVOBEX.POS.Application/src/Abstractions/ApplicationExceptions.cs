/*
 * Exceptions the screens and services raise for user-facing refusals. A validation failure is an
 * ArgumentException, so hosts answer it as a bad request; a feature that a connected cashier
 * cannot run is an InvalidOperationException with a bilingual message.
 */
namespace SELVOBEX.POS.Application.Abstractions;

/// <summary>Input the user typed is out of range or incomplete; the message says what to fix.</summary>
public sealed class ValidationException(string message) : ArgumentException(message);

/// <summary>The feature runs only on the primary device, not on a connected cashier.</summary>
public sealed class RemoteFeatureUnavailableException(string? message = null) : InvalidOperationException(
    message ?? "هذه الميزة متاحة على الجهاز الرئيسي فقط / This feature is available on the primary device only");
