/*
 * Submits a fiscal unit's open documents to the tax authority one per call, lowest invoice counter
 * first, behind three locks: a per-database in-process semaphore, a cross-process file lock that
 * makes other processes answer BUSY, and the central write gate, which is held only around
 * database work. SendNextAsync moves a document from pending (or retry-authorized) to Sending and
 * saves that before the network call, so after a crash the next call finds Sending and turns it
 * into Unknown instead of resending. Every step is logged as a FiscalSubmissionAttempt row, and
 * those rows later set the backoff count and the check of a rejection that follows a 500/504.
 * AuthorizeRetryAsync is the only way out of Unknown.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using SELVOBEX.POS.Application.Sales;
using SELVOBEX.POS.Domain.Sales;
using SELVOBEX.POS.Zatca;

namespace SELVOBEX.POS.Persistence.Services;

/// <summary>
/// Сдаёт в ЗАТКА подписанные документы. Сдаёт строго в
/// порядке счётчика. Неизвестный исход (обрыв связи) не считается
/// отказом — документ стоит «UNKNOWN» до ручной сверки.
/// </summary>
public sealed class FiscalDispatcher
{
    private readonly PosDbContext db;
    private readonly IFiscalUnitSource units;
    private readonly IFiscalReportingTransport http;
    /// <summary>
    /// Checked just before the network call; false returns OFFLINE and leaves the document
    /// unchanged.
    /// </summary>
    private readonly Func<bool> online;
    /// <summary>
    /// Optional clock for the deferral check and backoff scheduling; when null, Now() uses
    /// DateTime.UtcNow.
    /// </summary>
    private readonly Func<DateTime>? utcNow;

    public FiscalDispatcher(PosDbContext db, IFiscalUnitSource units,
        IFiscalReportingTransport transport, Func<bool> online, Func<DateTime>? utcNow = null)
    {
        this.db = db;
        this.units = units;
        this.http = transport;
        this.online = online;
        this.utcNow = utcNow;
    }

    /// <summary>
    /// Keyed by the database key of the connection's data source, so all dispatchers on the same
    /// database in this process share one semaphore.
    /// </summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> SenderGates = new();

    /// <summary>Сдаёт первый открытый документ блока. Одна попытка
    /// за вызов.</summary>
    public async Task<string> SendNextAsync(string unitId, CancellationToken ct = default)
    {
        // Serialises calls inside this process before the cross-process lock is tried, so two
        // dispatchers in one process never compete for the lock file.
        var gate = SenderGates.GetOrAdd(CrossProcessLock.DatabaseKey(
            db.Database.GetDbConnection().DataSource), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // Сдаёт только один процесс на базу: остальные получают BUSY.
            var path = CrossProcessLock.FileFor(
                db.Database.GetDbConnection().DataSource, "fiscal-sender");
            // A null path means no lock file applies and sending goes on without a cross-process
            // lock; a lock that cannot be taken returns BUSY, which also stops SendPendingAsync.
            using var sender = path == null ? null
                : CrossProcessLock.TryAcquire(path);
            if (path != null && sender == null) return "BUSY";

            // The returned guard is disposed only when the method ends, so it also spans the
            // network wait.
            using var _readGuard = db.SettlementIfEnded();

            // Запись — только через центральный гейт; сама сдача идёт вне
            // него, чтобы не держать гейт на время работы сети.
            var writes = CentralDatabaseGate.For(
                db.Database.GetDbConnection().DataSource);
            await writes.WaitAsync(ct);
            // Tracks whether this call holds the write gate right now, so the finally below
            // releases it exactly once on every exit path.
            var writing = true;
            try
            {
                var document = await FirstOpenAsync(unitId, ct);
                if (document is null) return "EMPTY";
                // Reloading discards any copy this context already tracks, so the state checks
                // below see what another dispatcher or an interrupted run left in the database.
                await db.Entry(document).ReloadAsync(ct);

                // Документ остался в отправке — программа прервалась посреди
                // сдачи: не повторять, ответ потерян, состояние неизвестно.
                if (document.State is FiscalSubmissionState.Sending)
                {
                    document.State = FiscalSubmissionState.Unknown;
                    Event(document, "UNKNOWN", 0,
                        new { interrupted = "توقف البرنامج أثناء الإرسال؛ تحقق من بوابة الهيئة ثم سجّل المراجعة / Stopped mid-send; check the portal and record a review" });
                    await db.SaveChangesAsync(ct);
                    return "UNKNOWN";
                }
                // Another writer may have moved the document on after it was selected; any other
                // state is left untouched and reported as UNKNOWN, which stops the queue.
                if (document.State is not (FiscalSubmissionState.PendingClearance
                    or FiscalSubmissionState.PendingReporting or FiscalSubmissionState.RetryPending
                    or FiscalSubmissionState.RetryAuthorized))
                    return "UNKNOWN";
                // A deferred document stays first in counter order, so an unexpired wait also
                // holds back every later document and strict counter order is kept.
                if (document.NextAttemptUtc is { } wait && wait > Now()) return "DEFERRED";
                if (!online()) return "OFFLINE";

                using var unit = units.Open(document.Environment);
                // The unit opened for the document's environment must be the requested one;
                // otherwise the document would be checked and sent with another unit's seller data
                // and authorization.
                if (unit.UnitId != unitId) throw new InvalidOperationException("Unit differs");
                // В ЗАТКА уходит ровно то, что подписано: данные берём из
                // подписанного XML.
                var envelope = ZatcaXml.ReadEnvelope(document.SignedXml, unit.Seller.Vat);
                // Подписанный XML должен совпадать с записью документа.
                if (envelope.Uuid != document.Uuid.ToString()
                    || envelope.Hash != document.InvoiceHash
                    || envelope.Icv != document.InvoiceCounter)
                    throw new InvalidOperationException(
                        "Sealed document differs from its record / المستند المختوم لا يطابق سجله");
                var certificate = ZatcaXml.EmbeddedCertificate(document.SignedXml);
                // Сертификат в документе должен принадлежать продавцу,
                // а подпись — сходиться.
                ZatcaCertificates.RequireVat(certificate, unit.Seller.Vat);
                ZatcaXml.VerifySignature(envelope, certificate);
                var environment = ZatcaEnvironment.Parse(document.Environment);
                var standard = document.InvoiceType == TaxInvoiceType.Standard;
                // The signed envelope's own type must match the stored invoice type, because that
                // type selects the clearance or the reporting URL below.
                if (envelope.Standard != standard)
                    throw new InvalidOperationException("Document type differs");
                // Keeps the pending or retry-authorized state, so that a not-sent or deferred try can put the
                // document back into the same state.
                var waiting = document.State;
                // Sending is saved while the gate is still held and before the request goes out;
                // if the process dies during the request, the next call finds Sending and marks
                // the document UNKNOWN instead of sending it twice.
                document.State = FiscalSubmissionState.Sending;
                document.Attempts++;
                document.NextAttemptUtc = null;
                Event(document, "SENDING", 0, new { icv = document.InvoiceCounter });
                await db.SaveChangesAsync(ct);
                writes.Release();
                writing = false;
                FiscalTransportReply reply;
                try
                {
                    reply = await http.SendWithMetadataAsync(standard
                        ? environment.ClearanceUrl : environment.ReportingUrl,
                        envelope.Body(), unit.Authorization(), ct);
                }
                catch (FiscalNotSentException)
                {
                    // Не ушло: документ вернётся в очередь позже.
                    await writes.WaitAsync(CancellationToken.None);
                    writing = true;
                    await ScheduleAsync(document, waiting, "NOT_SENT", 0,
                        new { network = "لا اتصال بالهيئة؛ لم يُرسل المستند وسيعاد إرساله تلقائيًا / No connection to the authority; not sent, retried automatically" },
                        null);
                    return "OFFLINE";
                }
                catch (Exception ex) when (ex is not OperationCanceledException
                    || !ct.IsCancellationRequested)
                {
                    // Неизвестно, дошло ли: повторять нельзя до проверки.
                    await writes.WaitAsync(CancellationToken.None);
                    writing = true;
                    document.State = FiscalSubmissionState.Unknown;
                    Event(document, "UNKNOWN", 0, new { network = "انقطع الاتصال قبل وصول الرد / Connection lost before a reply" });
                    await db.SaveChangesAsync(CancellationToken.None);
                    return "UNKNOWN";
                }
                // A reply arrived, so the write gate is taken back to record it.
                await writes.WaitAsync(CancellationToken.None);
                writing = true;
                // Statuses 408, 429 and 503 always defer. Statuses 500 and 504 defer only when the
                // reply is flagged as coming from the authority; otherwise they go on to Parse
                // like any other status.
                if (Deferred(reply))
                {
                    await ScheduleAsync(document, waiting, "DEFERRED", reply.Status,
                        ZatcaResponses.Issues(reply.Body, unit.Seller.Vat, unit.Seller.LegalName),
                        reply.RetryAfterUtc);
                    return "DEFERRED";
                }
                // Parse is given the UUID, counter, hash, type and seller VAT from the signed
                // envelope, not from the record, to compare the reply with.
                var outcome = ZatcaResponses.Parse(new ZatcaExpected(
                    envelope.Uuid, envelope.Icv, envelope.Hash, standard, unit.Seller.Vat),
                    reply.Status, reply.Body);
                var issues = ZatcaResponses.Issues(reply.Body, unit.Seller.Vat, unit.Seller.LegalName);
                // Stored before any branch below, so it is kept whatever state the document ends
                // in.
                document.AuthorityResponseJson = issues.ToJsonString();
                // Отказ после прежнего ответа 500/504 — не решение: документ
                // мог быть уже принят. Пока администратор не проверил портал
                // после того ответа, исход считается неизвестным.
                var serverError = await db.FiscalSubmissionAttempts
                    .Where(x => x.FiscalDocumentId == document.Id && x.Action == "DEFERRED"
                        && (x.HttpStatus == 500 || x.HttpStatus == 504))
                    .MaxAsync(x => (DateTime?)x.CreatedAtUtc);
                // Example: a DEFERRED 504 row at 10:00 followed by a REJECTED reply at 10:30 gives
                // UNKNOWN unless a REVIEWED row from 10:00 or later exists; a review at 09:00 does
                // not count. MaxAsync over a nullable projection gives null when no row matches,
                // so a document without an earlier 500/504 goes straight to the switch.
                var reviewed = await db.FiscalSubmissionAttempts
                    .Where(x => x.FiscalDocumentId == document.Id && x.Action == "REVIEWED")
                    .MaxAsync(x => (DateTime?)x.CreatedAtUtc);
                if (outcome.State == "REJECTED" && serverError.HasValue
                    && !(reviewed.HasValue && reviewed >= serverError))
                {
                    document.State = FiscalSubmissionState.Unknown;
                    Event(document, "UNKNOWN", reply.Status, new
                    {
                        review = "رُفض بعد رد 500/504 سابق من الهيئة؛ قد يكون مقبولًا من قبل. تحقق من بوابة فاتورة قبل أي إجراء / Refused after an earlier 500/504; it may already be accepted. Check the portal first",
                        issues,
                    });
                    await db.SaveChangesAsync(CancellationToken.None);
                    return "UNKNOWN";
                }
                // A parsed state other than the three known ones leaves the document Unknown and
                // is returned as UNKNOWN, while the event row keeps the parsed state name.
                switch (outcome.State)
                {
                    case "REPORTED":
                        document.State = FiscalSubmissionState.Reported;
                        document.AcceptedUtc = DateTime.UtcNow;
                        break;
                    case "CLEARED":
                        document.State = FiscalSubmissionState.Cleared;
                        document.AuthorityXml = outcome.ClearedXml;
                        document.AcceptedUtc = DateTime.UtcNow;
                        break;
                    case "REJECTED":
                        document.State = FiscalSubmissionState.Rejected;
                        break;
                    default:
                        document.State = FiscalSubmissionState.Unknown;
                        break;
                }
                Event(document, outcome.State, reply.Status, issues);
                await db.SaveChangesAsync(CancellationToken.None);
                return outcome.State is "REPORTED" or "CLEARED" or "REJECTED"
                    ? outcome.State : "UNKNOWN";
            }
            finally
            {
                if (writing) writes.Release();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Сдаёт очередь до первой причины остановки: нет открытых,
    /// неизвестный исход, нет сети, сдача отложена или её ведёт
    /// другой процесс.</summary>
    public async Task<int> SendPendingAsync(string unitId, int limit = 200,
        CancellationToken ct = default)
    {
        // Every call that does not stop the loop adds one, so REPORTED, CLEARED and REJECTED all
        // count; a rejected document leaves the open set and the next counter is tried. A limit of
        // zero or less sends nothing, and an exception from SendNextAsync propagates and ends the
        // loop.
        var sent = 0;
        for (var i = 0; i < limit; i++)
        {
            var next = await SendNextAsync(unitId, ct);
            if (next is "EMPTY" or "UNKNOWN" or "OFFLINE" or "DEFERRED"
                or "BUSY") break;
            sent++;
        }
        return sent;
    }

    /// <summary>
    /// Первый открытый документ блока по счётчику. Если у открытого
    /// документа нет сохранённой копии, сдача не начинается.
    /// </summary>
    async Task<FiscalDocument?> FirstOpenAsync(string unitId, CancellationToken ct)
    {
        // Any open document of the unit that lacks either copy field stops sending with an
        // exception, not only the lowest-counter one; the ordering only decides which one is
        // found.
        var document = await db.FiscalDocuments
            .Where(x => x.EgsId == unitId
                && (x.State == FiscalSubmissionState.PendingClearance
                    || x.State == FiscalSubmissionState.PendingReporting
                    || x.State == FiscalSubmissionState.RetryPending
                    || x.State == FiscalSubmissionState.Sending
                    || x.State == FiscalSubmissionState.RetryAuthorized)
                && (x.SignedXml == null || x.QrPayload == ""))
            .OrderBy(x => x.InvoiceCounter)
            .FirstOrDefaultAsync(ct);
        if (document is not null)
            throw new InvalidOperationException(
                "أقدم فاتورة غير مرسلة ما زالت بلا نسختها. راجع البيع والإعداد قبل الإرسال / " +
                "The oldest unsent invoice still has no saved copy. Review sale and settings before sending.");
        // Runs only when every open document has both copy fields; a null result becomes EMPTY in
        // SendNextAsync.
        return await db.FiscalDocuments
            .Where(x => x.EgsId == unitId
                && (x.State == FiscalSubmissionState.PendingClearance
                    || x.State == FiscalSubmissionState.PendingReporting
                    || x.State == FiscalSubmissionState.RetryPending
                    || x.State == FiscalSubmissionState.Sending
                    || x.State == FiscalSubmissionState.RetryAuthorized))
            .OrderBy(x => x.InvoiceCounter)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Only adds the row to the context; the caller's next SaveChangesAsync writes it together with
    /// the document change, so the log row and the state change are saved in one go.
    /// </summary>
    void Event(FiscalDocument document, string action, int http, object detail, Guid? userId = null)
        => db.FiscalSubmissionAttempts.Add(new FiscalSubmissionAttempt
        {
            FiscalDocumentId = document.Id,
            Action = action,
            HttpStatus = http,
            ResponseJson = JsonSerializer.Serialize(detail),
            CreatedById = userId,
        });

    /// <summary>Решение перевыпустить сдачу: только администратор.
    /// Действие записывается в журнал попыток. Неизвестный исход
    /// перед возвратом проверяем в личном кабинете: если ЗАТКА
    /// приняла документ, его нельзя выдавать второй раз.</summary>
    public async Task AuthorizeRetryAsync(Guid documentId, string reason, Guid userId,
        CancellationToken ct = default)
    {
        // The central write gate keeps this change from interleaving with SendNextAsync's writes.
        // During a send's network phase no gate is held, but the document is then in Sending, not
        // Unknown, so it is refused below.
        var gate = CentralDatabaseGate.For(
            db.Database.GetDbConnection().DataSource);
        await gate.WaitAsync(ct);
        try
        {
        // The length is measured after trimming and must be five to three hundred characters; the
        // same trimmed text goes into the REVIEWED row, whose time later clears the 500/504 check.
        if (reason.Trim().Length < 5 || reason.Trim().Length > 300)
            throw new ArgumentException("اكتب ما تحققت منه في بوابة الهيئة / Write what you checked in the portal");
        await RequireAdminAsync(userId, ct);
        var document = await db.FiscalDocuments.SingleAsync(x => x.Id == documentId, ct);
        if (document.State != FiscalSubmissionState.Unknown)
            throw new InvalidOperationException(
                "المراجعة للمستند مجهول النتيجة فقط / Review applies to unknown results only");
        // RetryAuthorized puts the document back into the open set at its counter position with no
        // wait, so the next SendNextAsync sends it at once.
        document.State = FiscalSubmissionState.RetryAuthorized;
        document.NextAttemptUtc = null;
        Event(document, "REVIEWED", 0, new { review = reason.Trim() }, userId);
        await db.SaveChangesAsync(ct);
        }
        finally { gate.Release(); }
    }

    async Task RequireAdminAsync(Guid userId, CancellationToken ct)
    {
        if (!await PermissionQueries.HasPermissionAsync(db, userId, "settings.manage", ct))
            throw new UnauthorizedAccessException(
                "صلاحية المدير مطلوبة / Admin permission required");
    }

    static readonly FiscalSubmissionState[] Final =
        { FiscalSubmissionState.Reported, FiscalSubmissionState.Cleared,
          FiscalSubmissionState.Rejected };

    /// <summary>Временный отказ: сдачу повторяют позже. Остальные
    /// коды решает разбор ответа ниже.</summary>
    static bool Deferred(FiscalTransportReply reply)
        => reply.Status is 408 or 429 or 503
            || (reply.AuthorityResponse && reply.Status is 500 or 504);

    DateTime Now() => utcNow?.Invoke() ?? DateTime.UtcNow;

    async Task ScheduleAsync(FiscalDocument document, FiscalSubmissionState waiting,
        string action, int status, object detail, DateTimeOffset? retryAfter)
    {
        // Counts the earlier DEFERRED and NOT_SENT rows of this document; the new row is added
        // only after the count, so the first failure counts as zero.
        var failures = await db.FiscalSubmissionAttempts.CountAsync(x => x.FiscalDocumentId == document.Id
            && (x.Action == "DEFERRED" || x.Action == "NOT_SENT"), default);
        // The delay in minutes is two to the power of the count, with the count capped at six and
        // the result at sixty: zero gives 1, three gives 8, five gives 32, six or more give 60.
        var delay = TimeSpan.FromMinutes(Math.Min(60, Math.Pow(2, Math.Min(failures, 6))));
        var next = Now() + delay;
        // A retry time from the authority can only lengthen the wait, never shorten it.
        if (retryAfter is { } desired && desired.UtcDateTime > next)
            next = desired.UtcDateTime;
        document.State = waiting;
        // Undoes the increment made before sending, so NOT_SENT and DEFERRED tries do not add to
        // Attempts.
        document.Attempts--;
        document.NextAttemptUtc = next;
        Event(document, action, status, new { issues = detail, nextAttemptUtc = next });
        await db.SaveChangesAsync(CancellationToken.None);
    }

}
