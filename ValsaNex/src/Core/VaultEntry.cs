using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValsaNex.Core;

/// <summary>
/// Plain settable data shape, serialized with System.Text.Json; Title is derived from the other
/// fields and excluded from serialization by JsonIgnore.
/// </summary>
public sealed class VaultEntry
{
    /// <summary>
    /// Key drives Title: KindOf classifies it, and it is the last fallback when Area is null.
    /// </summary>
    public string Key { get; set; }
    /// <summary>Legacy free-text area; the card title prefers Name.</summary>
    public string Area { get; set; }
    public string Target { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    /// <summary>
    /// When true, certificate checks are skipped for Target.
    /// </summary>
    public bool IgnoreCert { get; set; }
    public DateTime Saved { get; set; }
    public string Profile { get; set; }
    /// <summary>
    /// Null when the entry has never been used.
    /// </summary>
    public DateTime? LastUsed { get; set; }
    public string LastResult { get; set; }

    /// <summary>Short human name for the entry.</summary>
    public string Label { get; set; }
    /// <summary>What the saved login can reach.</summary>
    public string Scope { get; set; }
    /// <summary>Last-captured public key fingerprint, paired with Target.</summary>
    public string PublicKey { get; set; }
    /// <summary>Last push time, paired with Target.</summary>
    public string Deployed { get; set; }

    /// <summary>What a card calls this secret: the Name when set; otherwise the Label for
    /// entries KindOf classifies as ssh or bmc; otherwise Area, or Key when Area is null.</summary>
    [JsonIgnore]
    public string Title => !string.IsNullOrWhiteSpace(Name)
        ? Name.Trim()
        : (CredentialVault.KindOf(Key) is "ssh" or "bmc" && !string.IsNullOrWhiteSpace(Label)
            ? Label.Trim()
            : (Area ?? Key));

    /// <summary>Optional card name shown as the title.</summary>
    public string Name { get; set; }
}
