namespace TelreRix.Core;

/// <summary>
/// A Windows account held on this PC, from the local account database.
/// </summary>
public sealed record LocalAccount(
    string SamName,              // login name
    bool HasInternetIdentity,    // Microsoft account linked to the PC
    string InternetPrincipalName, // e.g. "user@example.org" (empty if not linked)
    string InternetProvider);    // provider of the linked identity (empty if not linked)
