/*
 * Starts, stops and reports the local web servers of every initialized, non-archived company, and
 * sets up the elevated background service and the per-user Windows startup entry. A reload reads
 * each company's settings read-only from its own database. It drops companies that have follow-up
 * configuration, web turned off, no licensed web feature or a colliding port. For the rest it
 * starts an in-process host, or for independent hosting only reads the service's status file.
 * Servers and Status are shared static state, and Gate serializes reload and stop.
 */
namespace SELVOBEX.POS.Desktop;
using SELVOBEX.POS.Application.Settings;using SELVOBEX.POS.Licensing.Models;using System.Collections.Frozen;
using Microsoft.Data.Sqlite;using SELVOBEX.POS.Licensing.Services; using System.Text.Json;
using SELVOBEX.POS.Licensing; using SELVOBEX.POS.Licensing.Companies;
using System.IO.Compression; using Microsoft.Extensions.Hosting;using Microsoft.Extensions.DependencyInjection;
using SELVOBEX.WebManager;
using SELVOBEX.WebManager.Followup;
static class WebRuntime
{
 /// <summary>
 /// Servers holds only the in-process hosts started by the last reload. Gate is a one-slot
 /// semaphore, so reload and stop never change the list at the same time.
 /// </summary>
 static readonly List<WebManagerHost> Servers=[];static readonly SemaphoreSlim Gate=new(1,1);
 /// <summary>
 /// Describes the active company only. Each reload resets it to the stopped message, and later
 /// steps overwrite it, so the last matching step wins.
 /// </summary>
 internal static string Status{get;private set;}
 sealed record Configuration(CompanyProfile Company,string Root,WebManagerOptions Options,string Name);
 /// <summary>
 /// Runs on a thread-pool thread so the caller's thread is not blocked. The follow-up runtime
 /// starts only after the servers are rebuilt.
 /// </summary>
 internal static Task ReloadAsync()=>Task.Run(async()=>{await ReloadCoreAsync();FollowupRuntime.Start();});
 static async Task ReloadCoreAsync(){
  if(App.IsVisualCheck)return;
  await Gate.WaitAsync();try{
   // Every previous host is disposed and the list is emptied before any new host starts, so each
   // reload rebuilds from scratch.
   foreach(WebManagerHost server in Servers)await server.DisposeAsync();Servers.Clear();
   ILicenseService licenses=AppServices.Get<ILicenseService>();var catalog=CompanyRuntime.Catalog??new CompanyCatalog(AppPaths.InstallationRoot);
   // This is a local function evaluated on each call, so the delegates handed to hosts read the
   // device status when invoked, not at start.
   LicenseValidationResult DeviceLicense()=>licenses is CompanyLicenseService service?service.DeviceStatus:licenses.GetStatus();
   var configured=new List<Configuration>();Status=UiLanguage.T("ربط الويب متوقف.", "Web access is stopped.");
   foreach(CompanyProfile company in catalog.Read().Where(x=>x.Initialized&&!x.Archived)){
    // Companies without a database file are skipped silently and never appear in the saved
    // directory.
    var root=catalog.Root(company);if(!File.Exists(AppPaths.Database(root)))continue;
    // The connection is read-only and unpooled, so no pooled connection keeps the company database
    // open after this block.
    try{await using var connection=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=AppPaths.Database(root),Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());
     await connection.OpenAsync();await using var command=connection.CreateCommand();
     command.CommandText="SELECT Key,Value FROM AppSettings WHERE Key IN ('Web.Configuration','Company.Name')";
     string?json=null;string name=company.Name;await using var reader=await command.ExecuteReaderAsync();
     // Rows can arrive in any order, and a blank Company.Name keeps the profile name. When the
     // Web.Configuration row is missing, default options are used.
     while(await reader.ReadAsync()){if(reader.GetString(0)=="Web.Configuration")json=reader.GetString(1);else if(!string.IsNullOrWhiteSpace(reader.GetString(1)))name=reader.GetString(1);}
     // When Validate throws, the catch below logs it and the company is never added to configured,
     // so it is neither started nor listed.
     var options=json is null?new WebManagerOptions():JsonSerializer.Deserialize<WebManagerOptions>(json)??new();options.Validate();
     configured.Add(new(company,root,options,name));
    }
    catch(Exception ex){App.Log(ex);if(company.Id==CompanyRuntime.Active?.Id)Status=UiLanguage.Pick(ex.Message);}
   }
   // Port bindings come from the installation-level database. Example: if two databases both bind
   // port 5000, both full paths go into collidingFiles. Any configured company whose database path
   // matches one of them, compared case-insensitively, lands in conflicts, and neither starts.
   var bindings=await NetworkPortPolicy.ReadAsync(AppPaths.Database(AppPaths.Root));
   var collidingFiles=bindings.GroupBy(x=>x.Port).Where(x=>x.Count()>1).SelectMany(x=>x.Select(c=>Path.GetFullPath(c.Database))).ToHashSet(StringComparer.OrdinalIgnoreCase);
   var conflicts=configured.Where(x=>collidingFiles.Contains(Path.GetFullPath(AppPaths.Database(x.Root)))).Select(x=>x.Company.Id).ToHashSet();
   var directory=new List<WebCompanyRegistration>();
   foreach(var item in configured){
    // A company skipped here is still listed, but without URLs. Only a port conflict on the active
    // company changes Status.
    if(File.Exists(FollowupFiles.ConfigurationPath(item.Root))||!item.Options.Enabled||!WebFeaturePolicy.Allows(CompanyLicenseService.ForProfile(DeviceLicense(),item.Company))||conflicts.Contains(item.Company.Id)){directory.Add(new(item.Company.Id,item.Company.Slot,item.Name,"",null));if(conflicts.Contains(item.Company.Id)&&item.Company.Id==CompanyRuntime.Active?.Id)Status=UiLanguage.T("منفذ الويب يتعارض مع منشأة أخرى؛ اختر منفذًا مستقلًا.", "Web port conflicts with another company; choose a separate port.");continue;}
    try{
     // Independent hosting runs in the separate Windows service, so nothing is started here.
     if(item.Options.IndependentHost){
      if(item.Company.Id==CompanyRuntime.Active?.Id)Status=WebServiceControl.Status(item.Options);
     }
     else{
      // The license, certificate and directory arguments are delegates, so each evaluates the
      // device license and the company root when invoked rather than once at start.
      var host=await WebManagerHost.StartAsync(AppPaths.Database(item.Root),Path.Combine(item.Root,"web-keys"),item.Options,()=>WebFeaturePolicy.Allows(CompanyLicenseService.ForRoot(DeviceLicense(),item.Root)),
       managedCertificate:()=>ManagedWebCertificate.Load(item.Options,item.Root),
       companyDirectory:remote=>WebCompanyDirectory.Read(catalog.InstallationRoot,DeviceLicense(),item.Company.Id,remote),
       commercialStatus:()=>CompanyLicenseService.ForRoot(DeviceLicense(),item.Root));Servers.Add(host);
      if(item.Company.Id==CompanyRuntime.Active?.Id)Status=item.Options.LocalUrl;
     }
     // Only companies handled without error get their local and remote URLs in the directory. A
     // failure is listed without them.
     directory.Add(new(item.Company.Id,item.Company.Slot,item.Name,item.Options.LocalUrl,item.Options.RemoteUrl));
    }catch(Exception ex){App.Log(ex);directory.Add(new(item.Company.Id,item.Company.Slot,item.Name,"",null));if(item.Company.Id==CompanyRuntime.Active?.Id)Status=UiLanguage.Pick(ex.Message);}
   }
   // The directory is saved once, after the loop. An exception earlier in the reload skips saving
   // and only sets Status.
   WebCompanyDirectory.Save(catalog.InstallationRoot,directory);
  }catch(Exception ex){Status=UiLanguage.Pick(ex.Message);App.Log(ex);}finally{Gate.Release();}
 }
 /// <summary>
 /// Follow-up stops first, then the hosts are disposed under the gate, so a reload in progress
 /// finishes before the list is cleared. Status is left as it was.
 /// </summary>
 internal static async Task StopAsync(){await FollowupRuntime.StopAsync();await Gate.WaitAsync();try{foreach(WebManagerHost host in Servers)await host.DisposeAsync();Servers.Clear();}finally{Gate.Release();}}
}
static class WebServiceControl
{
 /// <summary>
 /// Reads the status file that the independent service keeps in its folder. A file over 8192 bytes,
 /// a missing file, bad JSON or a missing property all fall to the catch and give the
 /// not-configured message.
 /// </summary>
 internal static string Status(WebManagerOptions options){
  try{
   var path=Path.Combine(WebServiceIdentity.ForRoot(AppPaths.Root).Folder,"status.json");if(new FileInfo(path).Length>8192)throw new InvalidDataException();
   using var document=JsonDocument.Parse(File.ReadAllBytes(path));var root=document.RootElement;
   var at=root.GetProperty("at").GetDateTime();
   // A timestamp older than 25 seconds, or more than one minute ahead, counts as offline. Example:
   // written at 12:00:00 and read at 12:00:30 is 30 s old, so the service is reported offline.
   if(DateTime.UtcNow-at>TimeSpan.FromSeconds(25)||at>DateTime.UtcNow.AddMinutes(1))return UiLanguage.T("الخدمة غير متصلة؛ ثبّت/حدّث الهوست أو راجع خدماتWindows.", "Service is offline; configure it or check Windows services.");
   // The service counts as running only if it reports the same URL as the current options. A
   // running service on another URL falls through to its error text or the stopped message.
   if(root.GetProperty("state").GetString()=="running"&&root.GetProperty("url").GetString()==options.LocalUrl)return options.LocalUrl;
   return root.TryGetProperty("error",out var error)&&error.ValueKind==JsonValueKind.String?UiLanguage.Pick(error.GetString()):UiLanguage.T("الهوست المستقل متوقف.", "Independent host is stopped.");
  }catch{return UiLanguage.T("الخدمة المستقلة غير مهيأة أو لا يمكن قراءة حالتها.", "Independent service is not configured or its state is unavailable.");}
 }
 /// <summary>
 /// Launches the service executable elevated with --configure or --stop and the data root, then
 /// waits for it to exit. A non-zero exit code becomes an exception carrying translated advice.
 /// </summary>
 internal static async Task ApplyAsync(bool stop=false)
 {
  if(App.IsVisualCheck)return;
  var exe=Path.Combine(AppContext.BaseDirectory,"SELVOBEX.WebService.exe");if(!File.Exists(exe))throw new InvalidOperationException(UiLanguage.T("ملفات الخدمة غير موجودة؛ يلزم المثبت الجديد الشامل لخدمة الويب.", "Install the newer package containing the web service."));
  // The runas verb needs UseShellExecute, and it is what raises the Windows elevation prompt.
  var start=new System.Diagnostics.ProcessStartInfo(exe){UseShellExecute=true,Verb="runas",WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden};start.ArgumentList.Add(stop?"--stop":"--configure");start.ArgumentList.Add(AppPaths.Root);
  // The old reason file is deleted first, so a stale reason is never shown for this run. A failed
  // delete is ignored.
  var reasonFile=Path.Combine(AppPaths.Root,"logs","web-service-setup.txt");try{File.Delete(reasonFile);}catch{}
  System.Diagnostics.Process? started;
  // Win32 error 1223 is the cancelled-operation code raised when the prompt is declined, and it
  // gets its own message. Other start errors propagate.
  try{started=System.Diagnostics.Process.Start(start);}
  catch(System.ComponentModel.Win32Exception ex)when(ex.NativeErrorCode==1223){throw new InvalidOperationException(UiLanguage.T("لم تتم الموافقة على رسالة Windows «هل تريد السماح…؟»؛ لم يتغير شيء. أعد المحاولة واضغط «نعم».", "The Windows confirmation was declined; nothing changed. Try again and choose Yes."));}
  using var process=started??throw new InvalidOperationException("Service setup did not start");await process.WaitForExitAsync();
  if(process.ExitCode!=0)
  {
   // The reason file is optional. If it cannot be read, the reason stays empty and only the
   // generic advice is shown.
   var reason="";try{if(File.Exists(reasonFile))reason=File.ReadAllText(reasonFile).Trim();}catch{}
   throw new InvalidOperationException(UiLanguage.T("تعذر إعداد الخدمة المستقلة.", "Independent service setup failed.")+(reason.Length>0?"\n"+UiLanguage.T("السبب: ", "Reason: ")+SetupReason(reason):"")+"\n"+UiLanguage.T("تأكد أن البرنامج مثبت لكل المستخدمين داخل Program Files، وأنك وافقت على رسالة Windows بنفس حسابك، وأن شهادة الاتصال صادرة لعنوان الجهاز الحالي (احفظ الإعدادات بعد تغيير العنوان).", "Make sure SELVOBEX is installed for all users under Program Files, you approved the Windows prompt with your own account, and the connection certificate matches the current address (save settings after changing it)."));
  }
 }
 /// <summary>
 /// Known substrings are checked in order and the first match wins. An unknown reason is returned
 /// unchanged.
 /// </summary>
 static string SetupReason(string reason)=>reason.Contains("does not cover the configured hosts",StringComparison.OrdinalIgnoreCase)?UiLanguage.T("شهادة الاتصال لا تطابق عنوان الجهاز الحالي؛ احفظ إعدادات الويب لإصدارها للعنوان الجديد.", "The connection certificate does not match the current address; save web settings to reissue it."):
   reason.Contains("Save enabled independent hosting first",StringComparison.OrdinalIgnoreCase)?UiLanguage.T("فعّل «خدمة Windows مستقلة» واحفظ الإعدادات أولًا.", "Enable the independent service and save settings first."):
   reason.Contains("Install SELVOBEX for all users",StringComparison.OrdinalIgnoreCase)?UiLanguage.T("البرنامج ليس مثبتًا داخل Program Files.", "SELVOBEX is not installed under Program Files."):
   reason.StartsWith("CryptographicException",StringComparison.OrdinalIgnoreCase)?UiLanguage.T("تعذر فتح شهادة الاتصال بهذا الحساب؛ وافق على رسالة Windows بحسابك نفسه أو أعد إصدار الشهادة.", "The connection certificate could not be opened with this account; approve the prompt with your own account or reissue the certificate."):
   reason.Contains("different executable",StringComparison.OrdinalIgnoreCase)?UiLanguage.T("توجد خدمة سابقة من مسار تثبيت آخر؛ أزل النسخة القديمة أولًا.", "A previous service from another install path exists; remove the old installation first."):reason;
}
static class WebStartup
{
 internal static async Task ApplyAsync(bool enabled)
 {
  // Both permissions are checked on the current user here, and again against the store's
  // permission codes on the next line.
  var authority=AppServices.Get<SELVOBEX.POS.Application.Abstractions.ICurrentUser>();if(authority.UserId is not{} current||!authority.HasPermission("settings.manage")||!authority.HasPermission("web.manage"))throw new UnauthorizedAccessException();
  var permissions=await AppServices.Get<SELVOBEX.POS.Application.Abstractions.IUserStore>().GetPermissionCodesAsync(current);if(!permissions.Contains("settings.manage")||!permissions.Contains("web.manage"))throw new UnauthorizedAccessException();
  if(App.IsVisualCheck)return;
  // Enabling works only from the installed executable name, so a development host is never
  // registered. Disabling skips this check.
  var executable=Environment.ProcessPath;if(enabled&&(executable is null||!Path.GetFileName(executable).Equals("SELVOBEX.exe",StringComparison.OrdinalIgnoreCase)))throw new InvalidOperationException(UiLanguage.T("تشغيل Windows التلقائي يُضبط من نسخةSMCO التنفيذية المثبتة، وليس مشغل التطوير.", "Configure Windows startup from the installed SELVOBEX executable, not the development host."));
  using var run=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
  // Passing false means no exception when the value is already absent. The path is quoted so that
  // spaces in it survive.
  if(enabled)run.SetValue("SELVOBEX.WebManager","\""+executable+"\"",Microsoft.Win32.RegistryValueKind.String);else run.DeleteValue("SELVOBEX.WebManager",false);
 }
}
