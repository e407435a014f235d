/*
 * Runs a mutual-TLS HTTPS endpoint from which pinned health agents fetch signed jobs and to which
 * they return results, while the hosting app proposes jobs through ProposeAsync, has them
 * confirmed, signs them and persists them. Jobs live in an in-memory dictionary guarded by one
 * lock and are mirrored as .job.json and .result.json files in the state directory, which the
 * constructor reloads. An agent is accepted only when its client certificate fingerprint matches a
 * configured target whose id equals the id in the request path. The app reads progress through
 * Jobs, Status and WaitAsync. Heartbeats and diagnostics are kept only in memory. StartAsync must
 * be called before agents are served, and DisposeAsync stops the host and releases the lock file,
 * key and certificate.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Logging;
using ALNOLIA.HealthAgent.Protocol;

namespace ALNOLIA.HealthAgent.Bridge;

/// <summary>Minimaler, versiegelter HTTPS-Server. Es gibt bewusst keine Webseite und keine Administrationsoberfläche außerhalb der App.</summary>
public sealed class AgentBridge : IAsyncDisposable
{
    /// <summary>
    /// Upper bound for a diagnostics body, 512 × 1024 = 524288 bytes, checked against
    /// Content-Length and again while the body is streamed.
    /// </summary>
    public const int MaxDiagnosticsBytes = 512 * 1024;
    /// <summary>
    /// In-memory view of one job: the stored envelope, the parsed job, and the payload hash that
    /// results must echo. Result stays null until the agent reports and is only changed under gate.
    /// </summary>
    private sealed class Entry
    {
        public required StoredJob Stored { get; init; }
        public required Job Job { get; init; }
        public required string Hash { get; init; }
        public JobResult? Result { get; set; }
    }

    private readonly BridgeSettings settings;
    private readonly RSA signingKey;
    private readonly X509Certificate2 serverCertificate;
    public Action<string>? Log { get; set; }
    /// <summary>
    /// Guards entries and every Entry.Result. lastSeen and diagnostics are concurrent dictionaries
    /// and are not taken under this lock.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Entry> entries = [];
    /// <summary>
    /// Keyed case-insensitively by agent id, so "Web01" and "web01" share one slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset Time, string Os)> lastSeen = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (DateTimeOffset Time, string Json)> diagnostics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Held open with FileShare.None for the bridge's lifetime, so a second bridge on the same
    /// state directory fails in its constructor.
    /// </summary>
    private readonly FileStream instanceLock;
    private WebApplication? host;

    /// <summary>
    /// All inputs are checked before any disk access. The bridge takes ownership of the key and the
    /// certificate and disposes both in DisposeAsync. The same RSA key signs new jobs and
    /// re-verifies journaled ones.
    /// </summary>
    public AgentBridge(BridgeSettings settings, RSA approvalKey, X509Certificate2 serverCertificate, Action<string>? log = null)
    {
        settings.Validate();
        if (approvalKey.KeySize < 3072) throw new InvalidDataException("Der Freigabeschlüssel muss mindestens RSA 3072 Bit haben.");
        if (!serverCertificate.HasPrivateKey) throw new InvalidDataException("Zum Bridge-Zertifikat fehlt der private Schlüssel.");
        this.settings = settings;
        signingKey = approvalKey;
        this.serverCertificate = serverCertificate;
        Log = log;
        Directory.CreateDirectory(settings.StateDirectory);
        // The lock is taken before LoadJournal, so only one instance deletes or quarantines
        // journal files.
        instanceLock = new FileStream(Path.Combine(settings.StateDirectory, "bridge.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        LoadJournal();
    }

    public AgentTarget[] Targets => settings.Targets;
    public int Port => settings.Port;
    public string CertificateSha256 => Codes.Sha256(serverCertificate);
    public bool Running => host != null;
    public DateTimeOffset? LastSeen(string id) => lastSeen.TryGetValue(id, out var item) ? item.Time : null;
    /// <summary>OS-Klasse des Agenten (macOS, Windows, Ubuntu …) – für die Vorauswahl im freigegebenen Heft.</summary>
    public string? LastOs(string id) => lastSeen.TryGetValue(id, out var item) ? item.Os : null;
    public (DateTimeOffset Time, string Json)? Diagnostics(string id) => diagnostics.TryGetValue(id, out var item) ? item : null;

    /// <summary>Die signierte Auftragsdatei und das dazugehörige Ergebnis liegen getrennt, sodass auch verpasste Ergebnisse abgeholt werden können.</summary>
    private string FileFor(Guid id, string suffix) => Path.Combine(settings.StateDirectory, $"{id:D}.{suffix}.json");

    private void LoadJournal()
    {
        // Example: with RetentionDays 7, a job approved 8 days ago that has a result is deleted. A
        // job without a result is kept at any age, so a late result can still be stored.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-settings.RetentionDays);
        foreach (var file in Directory.EnumerateFiles(settings.StateDirectory, "*.job.json"))
        {
            try
            {
                var stored = JsonSerializer.Deserialize<StoredJob>(File.ReadAllBytes(file), Wire.Json) ?? throw new InvalidDataException("leer");
                // Each journaled envelope is checked again with the key. One that fails raises a
                // caught exception type and is quarantined instead of loaded.
                var job = Approval.Verify(stored.Envelope, signingKey);
                var resultFile = FileFor(job.JobId, "result");
                var result = File.Exists(resultFile) ? JsonSerializer.Deserialize<JobResult>(File.ReadAllBytes(resultFile), Wire.Json) : null;
                if (result != null && stored.ApprovedAt < cutoff)
                {
                    File.Delete(resultFile); File.Delete(file); continue;
                }
                // The hash is recomputed from the stored payload. An agent's result must carry
                // this value in ApprovalSha256.
                entries[job.JobId] = new Entry { Stored = stored, Job = job, Hash = Approval.Hash(stored.Envelope.Payload), Result = result };
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or CryptographicException or FormatException or NotSupportedException)
            {
                // Only the listed exception types lead here; other errors, such as I/O failures,
                // leave the constructor. The job file and its result file are both moved, and any
                // file of the same name already in quarantine is overwritten.
                var quarantine = Directory.CreateDirectory(Path.Combine(settings.StateDirectory, "quarantaene")).FullName;
                foreach (var candidate in new[] { file, file.Replace(".job.json", ".result.json") })
                    if (File.Exists(candidate)) File.Move(candidate, Path.Combine(quarantine, Path.GetFileName(candidate)), overwrite: true);
                Log?.Invoke($"Health-Agent-Bridge: Auftragsdatei {Path.GetFileName(file)} nicht prüfbar ({ex.GetType().Name}) – in Quarantäne verschoben.");
            }
        }
    }

    /// <summary>
    /// The script hash is compared ignoring case, so upper- or lower-case hex in the settings both
    /// match.
    /// </summary>
    public bool Vetted(string script) => settings.VettedScriptHashes.Contains(Approval.Hash(script), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null when confirm declines and throws InvalidDataException on any rule violation.
    /// Otherwise the signed job is written to disk and becomes fetchable by the agent at once.
    /// </summary>
    public async Task<StoredJob?> ProposeAsync(Job proposed, string conversation, string? approvedBy,
        Func<ApprovalPreview, Task<bool>> confirm, Func<CredentialReference, SecretValue> resolveCredential, CancellationToken token)
    {
        var target = settings.Targets.SingleOrDefault(x => x.Id.Equals(proposed.AgentId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("Unbekannter Health Agent.");
        // AgentId is replaced by the target's configured spelling before the snapshot. The job is
        // then read back from the snapshot bytes, so every check below applies to exactly what
        // gets signed.
        var payload = Approval.Snapshot(proposed with { AgentId = target.Id });
        var job = JsonSerializer.Deserialize<Job>(payload, Wire.Json)!;
        // Limits: payload at most 900000, expiry later than now and at most one hour ahead,
        // timeout 1 to 900 seconds, script at most 262144 characters, and at most 128 arguments of
        // at most 8192 characters each, none containing NUL.
        if (payload.Length > 900_000 || job.JobId == Guid.Empty || job.ExpiresAt <= DateTimeOffset.UtcNow || job.ExpiresAt > DateTimeOffset.UtcNow.AddHours(1) ||
            !target.Interpreters.Contains(job.Interpreter) || job.TimeoutSeconds is < 1 or > 900 ||
            string.IsNullOrWhiteSpace(job.Script) || job.Script.Length > 262_144 ||
            job.Arguments is null || job.Arguments.Length > 128 || job.Arguments.Any(x => x is null || x.Length > 8192 || x.Contains('\0')))
            throw new InvalidDataException("Ungültiger Auftragsvorschlag (Interpreter, Zeitlimit, Skript oder Argumente).");
        // The agent's encryption key is loaded before confirmation, so its SHA-256 fingerprint can
        // be shown in the preview and a malformed PEM fails early.
        using var recipient = RSA.Create();
        recipient.ImportFromPem(target.EncryptionPublicKeyPem);
        if (job.Credential != null && (!target.CredentialReferences.Contains(job.Credential.Reference, StringComparer.Ordinal) ||
            !target.LoginTargets.Contains(job.Credential.LoginTarget, StringComparer.OrdinalIgnoreCase) ||
            job.Credential.Kind is not ("password" or "sshKey") || resolveCredential is null))
            throw new InvalidDataException("Zugang oder Anmeldeziel ist für diesen Health Agent nicht freigegeben.");
        // A job that uses a credential may return output only when its script hash is in the
        // vetted list.
        if (job.ReturnOutput && job.Credential != null && !Vetted(job.Script))
            throw new InvalidDataException("Ausgaben von Aufträgen mit Zugang gibt es nur für geprüfte Abfragen der App.");
        var preview = new ApprovalPreview(payload, job, Approval.Hash(payload), target.Name, target.ClientCertificateSha256, Convert.ToHexString(SHA256.HashData(recipient.ExportSubjectPublicKeyInfo())));
        token.ThrowIfCancellationRequested();
        // Confirmation can take arbitrarily long, so cancellation and expiry are checked again
        // afterwards.
        if (!await confirm(preview)) return null;
        token.ThrowIfCancellationRequested();
        if (job.ExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidDataException("Die Freigabe ist abgelaufen – bitte neu vorschlagen lassen.");
        SealedSecret? sealedSecret = null;
        if (job.Credential != null)
        {
            var secret = resolveCredential(job.Credential);
            // The combined length of user, password and private key may not exceed 128 × 1024 =
            // 131072 characters.
            if ((secret.User?.Length ?? 0) + (secret.Password?.Length ?? 0) + (secret.PrivateKey?.Length ?? 0) > 128 * 1024)
                throw new InvalidDataException("Der Zugang ist zu gross.");
            // The secret is sealed for the agent's public key together with the payload, and only
            // the sealed form enters the signed envelope.
            sealedSecret = SecretBox.Encrypt(secret, recipient, payload);
        }
        var signed = Approval.Sign(payload, signingKey, sealedSecret);
        lock (gate)
        {
            // The id is refused if it is known in memory or already has a job file in the state
            // directory.
            if (entries.ContainsKey(job.JobId) || File.Exists(FileFor(job.JobId, "job")))
                throw new InvalidDataException("Diese Auftrags-ID wurde bereits verwendet.");
            var stored = new StoredJob(signed, conversation, approvedBy, DateTimeOffset.UtcNow);
            // The 1 MiB limit applies to the serialized envelope including the sealed secret and
            // is checked before anything is written.
            if (JsonSerializer.SerializeToUtf8Bytes(stored.Envelope, Wire.Json).Length > 1024 * 1024)
                throw new InvalidDataException("Der signierte Auftrag ist zu gross.");
            // The file is written before the entry is added, so any job an agent can fetch already
            // has its journal file.
            DurableFile.WriteJson(FileFor(job.JobId, "job"), stored);
            entries[job.JobId] = new Entry { Stored = stored, Job = job, Hash = Approval.Hash(payload) };
            return stored;
        }
    }

    /// <summary>
    /// Returns at most the 50 most recently approved jobs of one conversation. Status comes from
    /// the result when present, otherwise from StateOf.
    /// </summary>
    public object[] Jobs(string conversation) { lock (gate) return entries.Values.Where(x => x.Stored.Conversation == conversation)
        .OrderByDescending(x => x.Stored.ApprovedAt).Take(50).Select(x => (object)new { x.Job.JobId, x.Job.AgentId, status = x.Result?.Status ?? StateOf(x), x.Hash, x.Stored.ApprovedAt }).ToArray(); }
    /// <summary>
    /// Without a result, a job past its expiry is reported as "awaiting_result_or_expired";
    /// jobs/next filters only on Result, so such a job is still handed out.
    /// </summary>
    private static string StateOf(Entry x) => x.Job.ExpiresAt <= DateTimeOffset.UtcNow ? "awaiting_result_or_expired" : "pending";
    public object Status(Guid id, string conversation) { lock (gate) {
        if (!entries.TryGetValue(id, out var item)) throw new InvalidDataException("Unbekannter Auftrag.");
        // Jobs are isolated per conversation. Another conversation gets
        // UnauthorizedAccessException rather than the job's data.
        if (item.Stored.Conversation != conversation) throw new UnauthorizedAccessException("Der Auftrag gehört zu einem anderen Gespräch.");
        return item.Result is { } result ? result : new { jobId = id, item.Job.AgentId, status = StateOf(item), item.Hash };
    } }
    /// <summary>
    /// Polls Status every 500 ms until a JobResult appears or the duration ends, and returns the
    /// last state. Status runs at least once even for a zero duration, and cancellation surfaces
    /// from Task.Delay.
    /// </summary>
    public async Task<object> WaitAsync(Guid id, string conversation, TimeSpan duration, CancellationToken token)
    { var until = DateTimeOffset.UtcNow + duration; object state;
      do { state = Status(id, conversation); if (state is JobResult) return state; await Task.Delay(500, token); }
      while (DateTimeOffset.UtcNow < until); return state; }

    /// <summary>
    /// Matches the certificate's SHA-256 against the configured client fingerprints ignoring case.
    /// The first matching target is returned.
    /// </summary>
    private bool Pinned(X509Certificate2? cert, out AgentTarget? target)
    {
        target = null;
        if (cert == null) return false;
        var hash = Codes.Sha256(cert);
        target = settings.Targets.FirstOrDefault(x => x.ClientCertificateSha256.Equals(hash, StringComparison.OrdinalIgnoreCase));
        return target != null;
    }

    public async Task StartAsync(CancellationToken token = default)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        // Logging providers are removed, so failures are reported only through the Log callback.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            // The 4 MiB request body limit applies to every endpoint.
            options.Limits.MaxRequestBodySize = 4 * 1024 * 1024;
            if (settings.LoopbackOnly) options.ListenLocalhost(settings.Port, ConfigureListen);
            else options.ListenAnyIP(settings.Port, ConfigureListen);
            void ConfigureListen(ListenOptions listen) => listen.UseHttps(https =>
            {
                https.ServerCertificate = serverCertificate;
                https.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                https.CheckCertificateRevocation = false;
                // Only the pinned fingerprint decides; the chain and policy-error arguments are
                // ignored.
                https.ClientCertificateValidation = (x, _, _) => Pinned(x, out _);
            });
        });
        host = builder.Build();
        // Every response gets Cache-Control no-store. Cancellations caused by the client
        // disconnecting are swallowed. Other exceptions are logged by type name only and become
        // status 500 if the response has not started.
        host.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            try { await next(context); }
            catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested) { }
            catch (Exception ex)
            {
                Log?.Invoke("Health-Agent-Bridge: Anfrage fehlgeschlagen (" + ex.GetType().Name + ").");
                if (!context.Response.HasStarted) context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            }
        });
        host.MapPost("/v1/agents/{id}/heartbeat", async (HttpContext ctx, string id) =>
        {
            // Every handler checks Authorized, because the handshake only proves that some pinned
            // certificate was used; the path id must belong to that certificate.
            if (!await Authorized(ctx, id)) return Results.Unauthorized();
            var os = "";
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
                // The os value is cut to at most 200 characters. A missing or unparseable body
                // leaves it empty.
                if (doc.RootElement.TryGetProperty("os", out var v)) os = (v.GetString() ?? "")[..Math.Min(200, (v.GetString() ?? "").Length)];
            }
            catch (JsonException) { }                            // alter Helfer schickt keinen Körper – das bleibt „unbekannt"
            lastSeen[id] = (DateTimeOffset.UtcNow, os);
            return Results.NoContent();
        });
        host.MapPost("/v1/agents/{id}/diagnostics", async (HttpContext ctx, string id) =>
        {
            if (!await Authorized(ctx, id)) return Results.Unauthorized();
            // Die HTTP-Ebene begrenzt jede Body-Art; hier wird zusätzlich die strukturierte Diagnosegröße geprüft.
            if (ctx.Request.ContentLength > MaxDiagnosticsBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            using var buffer = new MemoryStream(); var chunk = new byte[16 * 1024]; int read;
            while ((read = await ctx.Request.Body.ReadAsync(chunk, ctx.RequestAborted)) > 0)
            {
                if (buffer.Length + read > MaxDiagnosticsBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
                buffer.Write(chunk, 0, read);
            }
            try {
                using var document = JsonDocument.Parse(buffer.ToArray());
                if (document.RootElement.ValueKind != JsonValueKind.Object) return Results.BadRequest();
                // Only a JSON object is accepted. It is re-serialized and replaces the agent's
                // previous diagnostics.
                diagnostics[id] = (DateTimeOffset.UtcNow, JsonSerializer.Serialize(document.RootElement));
            } catch (JsonException) { return Results.BadRequest(); }
            return Results.NoContent(); });
        host.MapPost("/v1/agents/{id}/jobs/next", async (HttpContext ctx, string id) =>
        {
            if (!await Authorized(ctx, id)) return Results.Unauthorized();
            // Polling counts as contact and refreshes the time, but keeps the OS string last
            // reported by a heartbeat.
            lastSeen.AddOrUpdate(id, _ => (DateTimeOffset.UtcNow, ""), (_, old) => (DateTimeOffset.UtcNow, old.Os));
            // Long poll of up to 30 seconds. Every 250 ms it looks for the oldest-approved job of
            // this agent without a result, and the same job is returned on each poll until its
            // result arrives. With no job, the response is 204.
            var end = DateTimeOffset.UtcNow.AddSeconds(30);
            do
            {
                lock (gate)
                {
                    var next = entries.Values.Where(x => x.Result == null && x.Job.AgentId.Equals(id, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Stored.ApprovedAt).FirstOrDefault();
                    if (next != null) return Results.Json(next.Stored.Envelope, Wire.Json);
                }
                // The wait happens outside the lock. A client abort throws
                // OperationCanceledException, which the middleware swallows.
                await Task.Delay(250, ctx.RequestAborted);
            }
            while (DateTimeOffset.UtcNow < end);
            return Results.NoContent();
        });
        host.MapPut("/v1/agents/{id}/jobs/{jobId:guid}/result", async (HttpContext ctx, string id, Guid jobId) =>
        {
            if (!await Authorized(ctx, id)) return Results.Unauthorized();
            JobResult? r; try { r = await ctx.Request.ReadFromJsonAsync<JobResult>(Wire.Json, ctx.RequestAborted); }
            catch (JsonException) { return Results.BadRequest(); }
            lock (gate)
            {
                if (!entries.TryGetValue(jobId, out var item)) return Results.NotFound();
                // The path agent must own the job and match the result's AgentId. The job id and
                // approval hash must match, the status must be one of Wire.ResultStatus, and
                // stdout and stderr must be present and at most 262144 characters each.
                if (r is null || !item.Job.AgentId.Equals(id, StringComparison.OrdinalIgnoreCase) || !r.AgentId.Equals(id, StringComparison.OrdinalIgnoreCase) || r.JobId != jobId || r.ApprovalSha256 != item.Hash ||
                    !Wire.ResultStatus.Contains(r.Status) || r.Stdout is null || r.Stderr is null || r.Stdout.Length > 262144 || r.Stderr.Length > 262144)
                    return Results.BadRequest();
                // For credential jobs that are not both ReturnOutput and vetted, output is blanked
                // and marked truncated before it is compared or stored.
                if (item.Job.Credential != null && (!item.Job.ReturnOutput || !Vetted(item.Job.Script))) r = r with { Stdout = "", Stderr = "", Error = null, OutputTruncated = true };
                // A repeated identical upload returns 204, and a different one returns 409.
                // Comparison uses the record's value equality.
                if (item.Result != null) return item.Result == r ? Results.NoContent() : Results.Conflict();
                // The result file is written before the in-memory entry is updated, so a stored
                // result survives a restart.
                DurableFile.WriteJson(FileFor(jobId, "result"), r);
                item.Result = r;
                return Results.NoContent();
            }
        });
        await host.StartAsync(token);
    }

    /// <summary>
    /// Succeeds only when the client certificate is pinned and its target id equals the path id
    /// ignoring case.
    /// </summary>
    private async Task<bool> Authorized(HttpContext context, string id)
    {
        var cert = await context.Connection.GetClientCertificateAsync(context.RequestAborted);
        return Pinned(cert, out var target) && target!.Id.Equals(id, StringComparison.OrdinalIgnoreCase);
    }

    public async ValueTask DisposeAsync()
    {
        // The host is stopped before the lock file, signing key and certificate are disposed, so
        // no request is still running when they are released.
        if (host != null) { await host.StopAsync(); await host.DisposeAsync(); host = null; }
        instanceLock.Dispose(); signingKey.Dispose(); serverCertificate.Dispose();
    }
}
