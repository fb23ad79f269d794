/*
 * Immutable records carry users, counts, jobs and catalog proposals, and FollowupWork bundles
 * lists of them with a pairing flag into one request.
 */
using System.Collections.Generic;
using System.Text.Json;
namespace SELVOBEX.WebManager.Followup;

public sealed record FollowupRemoteUser(string UserId, string Stamp, string Rights);
public sealed record FollowupCount(string Id, string UserId, JsonElement Data);
public sealed record FollowupJob(string Id, string UserId, string Stamp, string Kind, string Parameters);
/// <summary>
/// Record equality compares these List fields by reference, so two FollowupWork values holding
/// equal contents in separate lists are not equal.
/// </summary>
public sealed record FollowupWork(List<FollowupRemoteUser> Users, List<FollowupJob> Jobs,
    List<FollowupCount> Counts, bool ContinuePairing);
public sealed record FollowupCatalogProposal(string Id, string UserId, string Stamp, JsonElement Data);
