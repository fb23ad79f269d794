/*
 * Formats report results as text and delivers them by e-mail or to a Telegram chat, either
 * directly or through an on-disk outbox whose job files are encrypted for the current Windows
 * user. Shift closing, ad hoc Telegram calls and fiscal summaries all queue jobs.
 * ProcessOutboxAsync reads up to ten due jobs, rechecks each purpose's gate, sends the job, and on
 * failure reschedules it with doubling delays for at most eight attempts. PollBotAsync is the
 * long-running loop that ties this together. Each pass runs due scheduled summaries, drains the
 * outbox, then long-polls Telegram and answers commands from approved senders. It keeps the update
 * offset in a file so that a restart does not reprocess updates.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Application.Reports;
using SELVOBEX.POS.Domain.Shifts;
using SELVOBEX.POS.Infrastructure.Delivery;
using SELVOBEX.POS.Licensing.Services;
using SELVOBEX.POS.Persistence;
using SELVOBEX.POS.Persistence.Services;
namespace SELVOBEX.POS.Desktop;
internal static class ReportDelivery
{
 /// <summary>
 /// Lists only the first 50 rows, but the count and total always cover every row, and a notice line
 /// is added when rows were cut, so 72 rows give 50 lines plus a count of 72. Each row shows only
 /// the part of the type before " / ", and gross profit appears only where the row marks it
 /// available.
 /// </summary>
 internal static string Format(string title, ReportResult report){var b=new StringBuilder(title+"\n"); foreach(var r in report.Rows.Take(50)) b.AppendLine($"{BusinessPeriod.Local(r.Date):yyyy-MM-dd} | {r.Number} | {r.Type.Split(" / ")[0]} | {r.Amount:N2} ر.س | الضريبة {r.Tax:N2}"+(r.ProfitAvailable?$" | مجمل الربح {r.GrossProfit:N2}":"")); b.AppendLine($"النتائج: {report.Rows.Count}؛ الإجمالي: {report.Total:N2} ر.س"); if(report.Rows.Count>50)b.AppendLine("أول50نتيجة؛ افتح البرنامج للتقرير الكامل."); b.AppendLine(report.Notice);return b.ToString();} 
 /// <summary>
 /// Sends the text without a reply keyboard.
 /// </summary>
 internal static Task SendTelegramAsync(DeliverySettings config,string text,CancellationToken ct=default)=>SendTelegramAsync(config,text,null,ct);
 internal static async Task SendTelegramAsync(DeliverySettings config,string text,JsonObject? keyboard,CancellationToken ct)
 {
  // The chat ID must parse as a long. This check runs before any request, so nothing is sent with
  // incomplete settings.
  if(string.IsNullOrWhiteSpace(config.BotToken)||!long.TryParse(config.ChatId,out _))throw new InvalidOperationException("Configure Telegram token and chat ID / أكمل إعدادات تلجرام");
  // Telegram's text limit is 4096 characters. Stay below it and preserve Arabic text rather than truncating reports silently.
  for(int offset=0;offset<text.Length;offset+=3500)
  {
   // Only the last chunk carries the keyboard. For 8000 characters the chunks start at 0, 3500 and
   // 7000, and only 7000+3500>=8000 holds. The keyboard is deep-cloned because a System.Text.Json
   // node can belong to just one parent.
   using var response=await Http.PostAsJsonAsync("https://api.telegram.org/bot"+config.BotToken+"/sendMessage",new JsonObject{["chat_id"]=config.ChatId,["text"]=text.Substring(offset,Math.Min(3500,text.Length-offset)),["reply_markup"]= offset+3500>=text.Length?keyboard?.DeepClone():null},ct);
   // A failure part-way leaves earlier chunks already delivered. HTTP success is not enough on its
   // own; the body's "ok" flag must also be true.
   if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Telegram delivery failed: "+(int)response.StatusCode);
   using var json=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
   if(!json.RootElement.GetProperty("ok").GetBoolean())throw new InvalidOperationException("Telegram did not accept the report");
  }
 }
 internal static async Task SendEmailAsync(DeliverySettings config,string subject,string text,CancellationToken ct=default)
 {
  // Rejects a blank host or a port outside 1–65535 before any message is built.
  if(string.IsNullOrWhiteSpace(config.SmtpHost)||config.SmtpPort is <1 or >65535)throw new InvalidOperationException("Configure SMTP settings / أكمل إعدادات البريد");
  using var mail=new MailMessage(new MailAddress(config.FromEmail),new MailAddress(config.RecipientEmail)){Subject=subject,Body=text,BodyEncoding=Encoding.UTF8,SubjectEncoding=Encoding.UTF8};
  // Always uses SSL and explicit credentials, with a 30-second timeout.
  using var smtp=new SmtpClient(config.SmtpHost,config.SmtpPort){EnableSsl=true,UseDefaultCredentials=false,Credentials=new System.Net.NetworkCredential(config.SmtpUser,config.SmtpPassword),Timeout=30_000};
  await smtp.SendMailAsync(mail,ct);
 }
 /// <summary>
 /// Returns a new context on every call, which the caller must dispose. With pooling off, disposing
 /// it really closes the SQLite connection.
 /// </summary>
 internal static PosDbContext OpenDatabase()=>new(new DbContextOptionsBuilder<PosDbContext>().UseSqlite("Data Source="+AppPaths.Database(BackupManager.Root)+";Pooling=False").Options);
 internal static async Task<string> CommandAsync(string command,CancellationToken ct=default)
 {
  // Structured report commands go to the bot handler first. Only the simple commands below reach
  // this method's own parsing.
  if(TelegramReportCommand.Recognizes(command))return await TelegramBot.ReportCommandAsync(command,ct);
  // حافظ على أوامر التقارير القديمة والبسيطة دون جعل التنسيق من عشرة رموز شرطاً للرد.
  var parts=command.Split(' ',StringSplitOptions.RemoveEmptyEntries);var name=parts.FirstOrDefault()?.Split('@')[0]??"/help";
  var date=BusinessPeriod.Local(DateTime.UtcNow).Date;
  // The date defaults to today's local business date. A month-only value parses to day 1 of that
  // month, and an unparsable second word stops the command here.
  if(parts.Length>1 && !DateTime.TryParseExact(parts[1],["yyyy-MM-dd","yyyy-MM"],CultureInfo.InvariantCulture,DateTimeStyles.None,out date))return "Date format: yyyy-MM-dd or yyyy-MM";
  // Help is answered before the database is opened and before any permission check.
  if(name is "/help" or "/start")return "تقارير SELVOBEX — التاريخان اختياريان، بصيغة yyyy-MM-dd:\n/employees [اسم المستخدم] [من] [إلى]\n/employeeprofit [اسم المستخدم] [من] [إلى]\n/productprofit [من] [إلى]\n/losses [من] [إلى]\n/item رقم الصنف أو اسمه [من] [إلى]\n/variance [من] [إلى]\n/cashiers — قائمة الكاشيرات\n/branches — قائمة الفروع\n/cashier الاسم أو المرجع [من] [إلى]\n/branch الرمز أو الاسم [من] [إلى]\n/cashierbalances الاسم أو المرجع\n/branchbalances الرمز أو الاسم\n/today [yyyy-MM-dd]\n/month [yyyy-MM]\n/quarter [yyyy-MM]\n/shift\n/profit [yyyy-MM]\n/vouchers [yyyy-MM-dd]\n/vat [yyyy-MM]\nالتقارير محصورة بالمستخدم والمحادثة المحددين وبصلاحيات حساب SELVOBEX المرتبط.";
  await using var db=OpenDatabase();var rights=await TelegramAccess.PermissionsAsync(db,DeliveryConfiguration.Load().ReportUserId,ct);
  if(!rights.Contains("reports.view"))return "ليست لديك صلاحية التقارير؛ أعد حفظ إعدادات تيليجرام بحساب مخول.";
  // Needs an extra right. Refreshes the ten most recently opened shifts one after another on the
  // same context, so the figures are recomputed rather than read as stored.
  if(name=="/shift"){if(!rights.Contains("shifts.closingBalances"))return "ليست لديك صلاحية مبالغ المطابقة."; var ids=await db.CashShifts.AsNoTracking().OrderByDescending(x=>x.OpenedAtUtc).Take(10).Select(x=>x.Id).ToListAsync(ct);var shifts=new List<Application.Shifts.ShiftSummary>();foreach(var id in ids)shifts.Add(await new ShiftService(db).RefreshAsync(id,ct));return "Shifts / المناوبات\n"+string.Join("\n",shifts.Select(x=>$"{x.Number} {(x.IsOpen?"Open":"Closed")} | Cash {x.ExpectedCash:N2} | Card {x.ExpectedCard:N2} | Transfer {x.ExpectedTransfer:N2} | Cash difference {x.Difference:N2}"));}
  // /today and /vouchers fall through to "day".
  var scope=name is "/month" or "/profit" or "/vat" ? "month" : name=="/quarter" ? "quarter" : "day";
  if(name is "/profit" && !rights.Contains("reports.profit"))return "ليست لديك صلاحية عرض الأرباح.";
  // Reached only after the profit right check, so any other name is rejected here.
  if(name is not ("/today" or "/month" or "/quarter" or "/profit" or "/vouchers" or "/vat"))return "Unknown command. /help";
  var dates=BusinessPeriod.Dates(date,scope);
  var kind=name=="/vouchers"?ReportKind.Operations:name=="/vat"?ReportKind.Vat:ReportKind.Sales;
  var report=await new ReportService(db).RunAsync(new(kind,dates.from,dates.to,null,null,null),ct);
  // Without the profit right, profit is removed from the report before formatting.
  return Format($"SELVOBEX {name} {dates.from:yyyy-MM-dd} — {dates.to:yyyy-MM-dd}",rights.Contains("reports.profit")?report:ReportVisibility.WithoutProfit(report));
 }
 /// <summary>
 /// Returns early when neither channel is enabled, and throws if the shift does not exist. Job
 /// names are built from the shift ID, so queuing the same shift again reuses the same name. The
 /// Telegram copy is skipped whenever ServiceBackgroundControl.Handles reports that Telegram shift
 /// delivery is handled there.
 /// </summary>
 internal static async Task QueueShiftAsync(Guid shiftId)
 {var s=DeliveryConfiguration.Load(); if(!s.ShiftEmail&&!s.ShiftTelegram)return; await using var db=OpenDatabase(); var shift=await db.CashShifts.AsNoTracking().SingleAsync(x=>x.Id==shiftId); var lines=await ClosingReport.LinesAsync(shiftId,false,true); var text=ClosingReport.Text(lines); var folder=Path.Combine(BackupManager.Root,"report-outbox");Directory.CreateDirectory(folder);if(s.ShiftEmail)await WriteOutbox(folder,new("email","Shift "+shift.Number,text,0),shiftId+"-email");if(s.ShiftTelegram){if(!ServiceBackgroundControl.Handles(x=>x.Telegram&&x.ShiftTelegram))await WriteOutbox(folder,new("telegram","Shift "+shift.Number,text,0),shiftId+"-telegram");}}
 /// <summary>
 /// Attempts counts failed sends. A null NextUtc means the job is due now. The author, destination,
 /// purpose, expiry and scope fields are checked by the delivery gates at send time.
 /// </summary>
 internal sealed record DeliveryJob(string Channel,string Title,string Text,int Attempts,DateTime? NextUtc=null,Guid? AuthorId=null,string? DestinationHash=null,string? Purpose=null,DateTime? ExpiresUtc=null,string? ScopeHash=null);
 /// <summary>
 /// The hash changes when either the token or the chat ID changes. Jobs bound to an older
 /// destination are therefore blocked after the settings are changed.
 /// </summary>
 internal static string Destination(DeliverySettings settings)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settings.BotToken+"\n"+settings.ChatId)));
 /// <summary>
 /// The validator accepts only the two known channels, 0–8 attempts, a non-null title and a text of
 /// at most 1,000,000 characters.
 /// </summary>
 private static ProtectedDeliveryOutbox<DeliveryJob> Outbox(string folder)=>new(folder,bytes=>ProtectedData.Protect(bytes,null,DataProtectionScope.CurrentUser),bytes=>ProtectedData.Unprotect(bytes,null,DataProtectionScope.CurrentUser),job=>(job.Channel is "email" or "telegram")&&job.Attempts is >=0 and <=8&&job.Title!=null&&job.Text!=null&&job.Text.Length<=1_000_000);
 /// <summary>
 /// Needs the flag plus a non-blank token and chat ID.
 /// </summary>
 internal static bool FiscalAlertsToTelegram{get{var s=DeliveryConfiguration.Load();return s.FiscalAlertsTelegram&&!string.IsNullOrWhiteSpace(s.BotToken)&&!string.IsNullOrWhiteSpace(s.ChatId);}}
 /// <summary>
 /// Purpose is "consistency" when consistencyAccess is set, "consistency-notice" when only an
 /// author is given, and otherwise null. The consistency gate applies only to IDs starting with
 /// "consistency-".
 /// </summary>
 internal static async Task QueueTelegramAsync(string title,string text,string id,Guid? author=null,string? destinationHash=null,bool consistencyAccess=false)
 {var folder=Path.Combine(BackupManager.Root,"report-outbox");Directory.CreateDirectory(folder);await WriteOutbox(folder,new("telegram",title,text,0,null,author,destinationHash,consistencyAccess?"consistency":author==null?null:"consistency-notice"),id);}
 /// <summary>
 /// Binds the job to the report user, the destination hash, an expiry time and a scope hash. All of
 /// these must still match when the job is sent.
 /// </summary>
 internal static Task QueueFiscalSummaryAsync(string root,string id,string text,DeliverySettings config,DateTime expiresUtc,string scopeHash)
  =>WriteOutbox(Path.Combine(root,"report-outbox"),new("telegram","SELVOBEX — متابعة الفوترة",text,0,AuthorId:config.ReportUserId,DestinationHash:Destination(config),Purpose:"fiscal-summary",ExpiresUtc:expiresUtc,ScopeHash:scopeHash),id);
 private static async Task WriteOutbox(string folder,DeliveryJob job,string name)=>await Outbox(folder).QueueAsync(name,job);
 /// <summary>
 /// A substitute sender is allowed only during visual checks.
 /// </summary>
 internal static async Task ProcessOutboxAsync(CancellationToken ct,Func<DeliverySettings,DeliveryJob,CancellationToken,Task>? testSender=null)
 {if(testSender!=null&&!App.IsVisualCheck)throw new InvalidOperationException("Synthetic delivery transport is restricted to visual checks");
  var folder=Path.Combine(BackupManager.Root,"report-outbox");if(!Directory.Exists(folder))return;var config=DeliveryConfiguration.Load();var outbox=Outbox(folder);
  // Takes the current time once to select due jobs, and receives corrupt files separately as
  // quarantined.
  var now=DateTime.UtcNow;var batch=await outbox.ReadBatchAsync(10,ct,job=>job.NextUtc is not {} scheduled||scheduled<=now);
  foreach(var corrupt in batch.Quarantined)App.Log(new InvalidDataException("عُزل ملف تقرير تالف؛ راجع سجل التسليم / Corrupt delivery job isolated: "+corrupt));
  var processed=0;foreach(var item in batch.Items)
 {ct.ThrowIfCancellationRequested();var job=item.Job;if(job.NextUtc is {} scheduled&&scheduled>DateTime.UtcNow)continue;if(processed++>=10)break;
  // Blocked jobs are finished, not retried.
  if(job.Purpose=="fiscal-summary"&&!await FiscalSummaryDeliveryAllowedAsync(job,config,ct)){await outbox.FinishAsync(item.Id,"blocked",ct);continue;}
  if(item.Id.StartsWith("consistency-",StringComparison.Ordinal)&&!await AuditDeliveryAllowedAsync(job,config,ct)){await outbox.FinishAsync(item.Id,"blocked",ct);continue;}
  // Telegram jobs send the text only, while e-mail uses the title as the subject. Cancellation is
  // rethrown without counting as a failure. Each failure waits min(3600, 30·2^previous attempts)
  // seconds, so 30, 60, 120… seconds. The eighth failure finishes the job as failed.
  try
  {if(testSender!=null)await testSender(config,job,ct);else if(job.Channel=="email")await SendEmailAsync(config,job.Title,job.Text,ct);else await SendTelegramAsync(config,job.Text,ct);await outbox.FinishAsync(item.Id,"sent",ct);}
  catch(OperationCanceledException){throw;} catch{job=job with{Attempts=job.Attempts+1,NextUtc=DateTime.UtcNow.AddSeconds(Math.Min(3600,30*Math.Pow(2,job.Attempts)))};await outbox.RetryAsync(item.Id,job,ct);if(job.Attempts>=8)await outbox.FinishAsync(item.Id,"failed",ct);}
 }}
 // الملخص الاستباقي هو الاستثناء الوحيد من فصل الصلاحيات: لا تُضف تقارير أو تصدير أي أعمال أخرى
 // من خلال هذا المسار. تبقى الوجهة، العميل المرتبط، التهيئة والتحكم بالفوترة مستقلة.
 private static async Task<bool> FiscalSummaryDeliveryAllowedAsync(DeliveryJob job,DeliverySettings config,CancellationToken ct)
 {if(!FiscalSummaryTelegram.Enabled(config)||job.AuthorId!=config.ReportUserId||job.DestinationHash!=Destination(config)||job.ExpiresUtc is not {} expires||expires<=DateTime.UtcNow)return false;
  // The fiscal mode must be Phase2 and a unit ID must exist. The scope hash must match the
  // identity for that unit, and the report user must still hold reports.view.
  await using var db=OpenDatabase();var unit=await db.AppSettings.AsNoTracking().Where(x=>x.Key=="Fiscal.UnitId").Select(x=>x.Value).SingleOrDefaultAsync(ct);
  return await db.AppSettings.AsNoTracking().Where(x=>x.Key=="Fiscal.Mode").Select(x=>x.Value).SingleOrDefaultAsync(ct)=="Phase2"
   &&unit!=null&&job.ScopeHash==FiscalSummaryTelegram.Identity(config,unit)&&(await TelegramAccess.PermissionsAsync(db,config.ReportUserId,ct)).Contains("reports.view");}
 /// <summary>
 /// Destination and author are compared only when the job sets them. A plain notice needs nothing
 /// more. Other consistency jobs need accounts.manage or settings.manage on the author or, failing
 /// that, the report user.
 /// </summary>
 private static async Task<bool> AuditDeliveryAllowedAsync(DeliveryJob job,DeliverySettings config,CancellationToken ct)
 {if(!config.ConsistencyTelegram||(job.DestinationHash!=null&&job.DestinationHash!=Destination(config))||(job.AuthorId!=null&&job.AuthorId!=config.ReportUserId))return false;
  if(job.Purpose=="consistency-notice")return true;
  await using var db=OpenDatabase();var rights=await TelegramAccess.PermissionsAsync(db,job.AuthorId??config.ReportUserId,ct);
  return rights.Contains("accounts.manage")||rights.Contains("settings.manage");
 }
 internal static async Task PollBotAsync(CancellationToken ct)
 {   var offsetPath=Path.Combine(BackupManager.Root,"telegram-offset.txt");long.TryParse(File.Exists(offsetPath)?File.ReadAllText(offsetPath):"0",out var offset);
  // Last-accepted request time per Telegram user, shared by button presses and messages. It is
  // kept in memory only.
  var lastRequest=new Dictionary<long,DateTime>();
  // Cancellation ends the loop. Any other error waits 15 seconds and then starts a new pass.
  while(!ct.IsCancellationRequested)try
  {
   // Errors from scheduled summaries are logged so that polling continues.
   try{await ConsistencyTelegram.RunIfDueAsync(ct);}catch(Exception ex)when(ex is not OperationCanceledException){App.Log(ex);}
   try{await FiscalSummaryTelegram.RunIfDueAsync(ct);}catch(Exception ex)when(ex is not OperationCanceledException){App.Log(ex);}
   await ProcessOutboxAsync(ct);
   // Non-numeric entries and zero are dropped from the allowed set.
   var config=DeliveryConfiguration.Load();var allowed=config.AllowedUserIds.Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(x=>long.TryParse(x,out var id)?id:0).Where(x=>x!=0).ToHashSet();
   // While the bot is disabled or not configured, the outbox is still drained every 15 seconds.
   if(!config.BotEnabled||string.IsNullOrWhiteSpace(config.BotToken)||!long.TryParse(config.ChatId,out var configuredChat)){await Task.Delay(15_000,ct);continue;}
   // The 20-second long poll stays under the client's 40-second timeout.
   using var response=await Http.PostAsJsonAsync("https://api.telegram.org/bot"+config.BotToken+"/getUpdates",new{offset,timeout=20,allowed_updates=new[]{"message","callback_query"}},ct);if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Telegram polling failed");var body=await response.Content.ReadAsStringAsync(ct);using var json=JsonDocument.Parse(body);if(!json.RootElement.GetProperty("ok").GetBoolean())throw new InvalidOperationException("Telegram polling failed");
   foreach(var update in json.RootElement.GetProperty("result").EnumerateArray())
   {offset=update.GetProperty("update_id").GetInt64()+1;File.WriteAllText(offsetPath,offset.ToString());
    if(update.TryGetProperty("callback_query",out var callback))
    {var pressedChat=callback.GetProperty("message").GetProperty("chat").GetProperty("id").GetInt64();var presser=callback.GetProperty("from").GetProperty("id").GetInt64();try{using var _=await Http.PostAsJsonAsync("https://api.telegram.org/bot"+config.BotToken+"/answerCallbackQuery",new{callback_query_id=callback.GetProperty("id").GetString()},ct);}catch(HttpRequestException){}
      // Presses from the same user within 2 seconds are ignored. Missing data falls back to the
      // menu.
      if(TelegramAccess.AllowedSender(configuredChat,pressedChat,presser,allowed,callback.GetProperty("from").TryGetProperty("is_bot",out var isBot)&&isBot.GetBoolean())&&(!lastRequest.TryGetValue(presser,out var last)||DateTime.UtcNow-last>=TimeSpan.FromSeconds(2)))
      {lastRequest[presser]=DateTime.UtcNow; var (reply,keyboard)=await TelegramBot.AnswerAsync(callback.GetProperty("data").GetString()??"menu",ct);await SendTelegramAsync(config,reply,keyboard,ct);}
      continue;
    }
   // Only text messages that have a sender are handled.
   if(!update.TryGetProperty("message",out var message)||!message.TryGetProperty("text",out var textProperty)||!message.TryGetProperty("from",out var sender))continue;
    var fromId=sender.GetProperty("id").GetInt64();var chatId=message.GetProperty("chat").GetProperty("id").GetInt64();if(!TelegramAccess.AllowedSender(configuredChat,chatId,fromId,allowed,sender.TryGetProperty("is_bot",out var bot)&&bot.GetBoolean()))continue;
    // Messages older than five minutes are skipped, which drops any backlog built up while polling
    // was stopped.
    if(DateTimeOffset.FromUnixTimeSeconds(message.GetProperty("date").GetInt64()).UtcDateTime<DateTime.UtcNow.AddMinutes(-5))continue;
    // A rejected message does not refresh the timestamp, but an accepted one does even if it is
    // then dropped for its length.
    if(lastRequest.TryGetValue(fromId,out var previous)&&DateTime.UtcNow-previous<TimeSpan.FromSeconds(3))continue;lastRequest[fromId]=DateTime.UtcNow;
    var text=textProperty.GetString()??"";if(text.Length>200)continue;
    // Unrecognized text gets the menu instead of an error.
    if(!TelegramReportCommand.Recognizes(text)&&text.Split(' ')[0].Split('@')[0] is not ("/today"or"/month"or"/shift"or"/quarter"or"/profit"or"/vouchers"or"/vat"or"/help")){var (reply,keyboard)=await TelegramBot.AnswerAsync("menu",ct);await SendTelegramAsync(config,reply,keyboard,ct);continue;}
    await SendTelegramAsync(config,await CommandAsync(text,ct),TelegramBot.MainKeyboard(),ct);
   }
  }catch(OperationCanceledException)when(ct.IsCancellationRequested){break;}catch{await Task.Delay(15_000,ct);}
 }
 /// <summary>
 /// One shared client for every Telegram call. Its timeout sits above the long-poll wait.
 /// </summary>
 private static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(40)};
}
