/*
 * Records and shows signed follow-ups on one closing cash difference, stored as audit log rows
 * keyed by shift and line. OpenAsync checks the current user, loads that key's history newest
 * first and builds a dialog listing past entries above a form for a new one. Saving passes the
 * newest entry id seen when the dialog opened to RecordAsync as a baseline. RecordAsync rechecks
 * permissions from the database and rejects the write if a newer entry exists. The dialog closes
 * only after a successful save.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Shifts;
using SELVOBEX.POS.Domain.Auditing;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;

namespace SELVOBEX.POS.Desktop;

internal static class ClosingFollowup
{
    /// <summary>
    /// Both ids use the "N" format, 32 hex digits without hyphens, so every key is 65 characters:
    /// 32, a slash, then 32.
    /// </summary>
    internal static string Key(Guid shift, Guid line) => shift.ToString("N") + "/" + line.ToString("N");

    /// <summary>
    /// Newest first, with Id breaking timestamp ties so the first row is always the same one; both
    /// OpenAsync and the baseline check rely on this order.
    /// </summary>
    private static IQueryable<AuditLog> History(PosDbContext db, string key) =>
        db.AuditLogs.AsNoTracking()
            .Where(a => a.Action == "ClosingVarianceReview" && a.EntityId == key)
            .OrderByDescending(a => a.CreatedAtUtc).ThenByDescending(a => a.Id);

    internal static async Task RecordAsync(PosDbContext db, string key,
        Guid actor, Guid? baseline, Entry entry)
    {
        // The permission check, the baseline check and the insert share this transaction; any
        // throw disposes it uncommitted, so nothing is written.
        await using var transaction = await db.Database.BeginTransactionAsync();
        // A stale permission snapshot must not append to audit history.
        if (await db.UserRoles.Where(r => r.UserId == actor && r.User.IsActive && !r.User.IsDeleted)
                .SelectMany(r => r.Role.RolePermissions).Select(p => p.Permission.Code).Distinct()
                .CountAsync(code => code == "shifts.closingBalances" || code == "shifts.manage") != 2)
            throw new UnauthorizedAccessException();
        // Null when the key has no history yet.
        var latest = await History(db, key).Select(a => (Guid?)a.Id).FirstOrDefaultAsync();
        // The baseline is the newest id the caller saw. Null matches only while history is still
        // empty, so an entry added after the dialog opened makes them differ and the save is
        // refused.
        if (baseline != latest)
            throw new InvalidOperationException(UiLanguage.T(
                "حدثت مراجعة أخرى؛ افتح السجل مجددًا",
                "Another review was recorded; reopen the history"));
        db.AuditLogs.Add(new AuditLog
        {
            UserId = actor,
            CreatedById = actor,
            EntityId = key,
            Action = "ClosingVarianceReview",
            EntityName = "CashShift",
            NewValuesJson = JsonSerializer.Serialize(entry)
        });
        // Saving inside the transaction and committing afterwards keeps the checked state and the
        // new row together.
        await db.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Needs both permissions and a local client, and the signed-in user must be the actor passed
    /// in.
    /// </summary>
    internal static async Task OpenAsync(Window owner, Guid shift, ClosingLine line,
        Guid actor)
    {
        var user = AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>();
        if (user.UserId != actor || !user.HasPermission("shifts.closingBalances")
                || !user.HasPermission("shifts.manage") || CentralClientRuntime.IsRemote)
            throw new UnauthorizedAccessException();
        // This context is only read here; saving uses a fresh scoped context.
        var db = AppServices.Get<PosDbContext>();
        var key = Key(shift, line.Id);
        var entries = await History(db, key).ToListAsync();
        var body = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        var dialog = new Window
        {
            Title = UiLanguage.T("متابعة فرق الإقفال", "Closing variance review"),
            Owner = owner,
            Width = 520,
            MaxHeight = SystemParameters.WorkArea.Height - 60.0,
            SizeToContent = SizeToContent.Height,
            Content = new System.Windows.Controls.ScrollViewer { Content = body },
            FlowDirection = owner.FlowDirection,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The difference is nullable; when it is null, the amount part of the heading is empty.
        // With Actual 95 and Expected 100 it shows -5.00 under N2.
        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = line.Name + "   " + (line.Actual - line.Expected)?.ToString("N2"),
            FontWeight = FontWeights.Bold
        });
        if (entries.Count == 0)
            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = UiLanguage.T("بانتظار المراجعة", "Awaiting review")
            });
        // Display names are loaded in one query for every distinct author.
        var ids = entries.Select(a => a.UserId).Distinct().ToList();
        // Ignoring query filters keeps names of authors that the context's filters would otherwise
        // hide.
        var users = await db.Users.IgnoreQueryFilters()
            .Where(u => ids.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.DisplayName);
        foreach (var audit in entries)
        {
            var record = JsonSerializer.Deserialize<Entry>(audit.NewValuesJson!)!;
            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = RiyadhTime.InRiyadh(audit.CreatedAtUtc).ToString("g") + " · " +
                       users.GetValueOrDefault(audit.UserId ?? Guid.Empty) + " · " +
                       StateLabel(record.State) + " · " + record.Reason + " · " + record.Reference
            });
        }
        // Index 0 maps to "working" and 1 to "resolved", matching the state chosen at save.
        var state = new System.Windows.Controls.ComboBox
        {
            ItemsSource = new[] { StateLabel("working"), StateLabel("resolved") },
            SelectedIndex = 0
        };
        body.Children.Add(state);
        var reason = new System.Windows.Controls.TextBox { MaxLength = 500 };
        var reference = new System.Windows.Controls.TextBox { MaxLength = 150 };
        body.Children.Add(new System.Windows.Controls.TextBlock
            { Text = UiLanguage.T("سبب المتابعة أو المعالجة", "Review or resolution reason") });
        body.Children.Add(reason);
        body.Children.Add(new System.Windows.Controls.TextBlock
            { Text = UiLanguage.T("مرجع المستند أو كشف المزود (مطلوب عند المعالجة)", "Document or statement reference (required for resolution)") });
        body.Children.Add(reference);
        var save = new System.Windows.Controls.Button
        {
            Content = UiLanguage.T("تسجيل المتابعة باسمي", "Record review under my name")
        };
        body.Children.Add(save);
        save.Click += async (_, _) =>
        {
            // A reason is always required; a reference only when "resolved" is chosen.
            if (string.IsNullOrWhiteSpace(reason.Text) ||
                    (state.SelectedIndex == 1 && string.IsNullOrWhiteSpace(reference.Text)))
            {
                MessageBox.Show(dialog, UiLanguage.T("أكمل السبب ومرجع المعالجة", "Complete the reason and resolution reference"));
                return;
            }
            // Disabled while saving so a second click cannot send a duplicate entry; finally
            // enables it again.
            save.IsEnabled = false;
            try
            {
                if (user.UserId != actor) throw new UnauthorizedAccessException();
                using var scope = AppServices.Provider.CreateScope();
                // The first entry is the newest, because History sorts descending.
                await RecordAsync(scope.ServiceProvider.GetRequiredService<PosDbContext>(),
                    key, actor, entries.FirstOrDefault()?.Id,
                    new Entry(state.SelectedIndex == 1 ? "resolved" : "working",
                        reason.Text.Trim(), reference.Text.Trim()));
                dialog.DialogResult = true;
            }
            catch (Exception ex) { MessageBox.Show(dialog, UiLanguage.Pick(ex.Message)); }
            finally { save.IsEnabled = true; }
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Any value other than "resolved" shows as in progress.
    /// </summary>
    internal static string StateLabel(string state) =>
        state == "resolved" ? UiLanguage.T("تمت المعالجة", "Resolved")
            : UiLanguage.T("قيد المتابعة", "In progress");

    /// <summary>
    /// Serialized as the audit row's new-values JSON and read back when the history is listed.
    /// </summary>
    internal sealed record Entry(string State, string Reason, string Reference);
}
