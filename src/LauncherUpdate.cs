/*
 * Self-updates the launcher executable. A manifest is fetched and validated, and a newer build is
 * downloaded into a fresh work folder under local application data and hash-checked. A copy of
 * that build is then started as a helper process with a JSON plan, and the running launcher waits
 * for it to send "ready" over a current-user named pipe. The helper checks the plan, its files and
 * the parent process, waits for the parent to exit, and swaps the executable while keeping a
 * backup. It then restarts the launcher and writes result.json, and the cleanup methods later
 * remove old downloads and backups.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DraleNo;
/// <summary>
/// Validate accepts only Schema 1, a three-part numeric version, a Size from 1 byte to 256 MiB and
/// a lowercase 64-character hex SHA-256.
/// </summary>
internal sealed record LauncherRelease(int Schema, string? Version, long Size, string? Sha256);
/// <summary>
/// HandOff writes this to plan.json and RunHelper reads it back; the parent start ticks pair with
/// ParentPid so a reused process id is not mistaken for the original launcher.
/// </summary>
internal sealed record LauncherUpdatePlan(string Target,string OldSha256,LauncherRelease Release,int ParentPid,long ParentStartedUtcTicks,string ReadyPipe,bool ResumePlay);
internal sealed class LauncherUpdate(HttpMessageHandler? handler = null):IDisposable{internal const string Origin="https://203.0.113.10/downloads/";readonly HttpClient http=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(10),DefaultRequestHeaders={CacheControl=new CacheControlHeaderValue{NoCache=true}}};internal static string CurrentVersion =>typeof(Program).Assembly.GetName().Version!.ToString(3);
/// <summary>
/// Disposing the client also disposes the handler it was built with, including a handler passed in
/// by the caller.
/// </summary>
public void Dispose()=>http.Dispose();
internal static Version ParseVersion(string? value){if(value==null||!Regex.IsMatch(value,"^(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})$"))throw new InvalidDataException(L.Text("Неподдерживаемая версия лаунчера."));return Version.Parse(value);}
/// <summary>
/// The version is checked first, so a release with a bad version fails with the version message
/// even if other fields are also invalid.
/// </summary>
internal static void Validate(LauncherRelease release){ParseVersion(release.Version);if(release.Schema!=1||release.Size is<1 or>268435456||release.Sha256==null||!Regex.IsMatch(release.Sha256,"^[a-f0-9]{64}$"))throw new InvalidDataException(L.Text("Неподдерживаемое обновление лаунчера."));}
/// <summary>
/// An invalid release throws instead of returning false; the comparison is numeric, so "1.10.0" is
/// newer than "1.9.5".
/// </summary>
internal static bool IsNewer(LauncherRelease release,string current){Validate(release);return ParseVersion(release.Version)>ParseVersion(current);}
/// <summary>
/// The 20-second linked timeout covers both the headers and the body. The size limit is checked
/// before each write, so a 16384-byte body passes and one byte more throws. A JSON literal null
/// deserializes to null and is rejected.
/// </summary>
internal async Task<LauncherRelease> Fetch(CancellationToken token){var uri=new Uri(Origin+"launcher-manifest.json");using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(20));using var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();await using var input=await response.Content.ReadAsStreamAsync(timeout.Token);using var data=new MemoryStream();var buffer=new byte[4096];int read;while((read=await input.ReadAsync(buffer,timeout.Token))>0){if(data.Length+read>16*1024)throw new InvalidDataException(L.Text("Список обновлений лаунчера слишком большой."));data.Write(buffer,0,read);}var release=JsonSerializer.Deserialize<LauncherRelease>(data.ToArray(),Updater.Json)??throw new InvalidDataException(L.Text("Пустой список обновлений лаунчера."));Validate(release);return release;}
/// <summary>
/// CreateNew makes an existing destination file throw before created is set, so that file is never
/// deleted here. Content-Length is checked when present, and the running count catches an oversized
/// body even without it. A short body ends the loop but then fails the size check in Matches.
/// Percent is received*100/Size, so 524288 of 1048576 bytes reports 50. Flush(true) pushes data to
/// disk before hashing, and any failure after creation deletes the partial file.
/// </summary>
internal async Task Download(LauncherRelease release,string destination,IProgress<UpdateProgress> progress,CancellationToken token){Validate(release);var created=false;try{using var response=await http.GetAsync(Origin+"DraleNo-"+release.Version+".exe",HttpCompletionOption.ResponseHeadersRead,token);response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength is {} length&&length!=release.Size)throw new InvalidDataException(L.Text("Размер обновления лаунчера не совпадает."));using var input=await response.Content.ReadAsStreamAsync(token);using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,true)){created=true;var buffer=new byte[128*1024];long received=0;int read;while((read=await input.ReadAsync(buffer,token))>0){received+=read;if(received>release.Size)throw new InvalidDataException(L.Text("Размер обновления лаунчера не совпадает."));await output.WriteAsync(buffer.AsMemory(0,read),token);progress.Report(new(L.Text($"Обновление лаунчера до {release.Version} · {received/1024:N0} / {release.Size/1024:N0} КБ"),(int)(received*100/release.Size)));}await output.FlushAsync(token);output.Flush(true);}if(!await Matches(destination,release.Sha256,release.Size,token))throw new InvalidDataException(L.Text("Обновление лаунчера повреждено. Повторите проверку."));}catch{if(created)File.Delete(destination);throw;}}
/// <summary>
/// A missing file or a length other than size returns false without hashing; a null size skips the
/// length check. The hash must be lowercase hex to compare equal.
/// </summary>
internal static async Task<bool> Matches(string path,string hash,long? size=null,CancellationToken token=default){if(!File.Exists(path)||(size is {} expected&&new FileInfo(path).Length!=expected))return false;await using var input=File.OpenRead(path);return Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(input,token))==hash;}
/// <summary>
/// The process starts without the shell, with a hidden window and its working directory set to the
/// executable's folder.
/// </summary>
static ProcessStartInfo StartInfo(string executable)=>new(executable){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Path.GetDirectoryName(executable)};
/// <summary>
/// The checks run before any download. The launcher must be a real .exe and not the dotnet host,
/// and its path must contain no links. The probe file tests write access to the launcher folder and
/// is deleted when closed. The downloaded file's version resource must equal the manifest version.
/// helper.exe is a second copy, so the helper runs from the work folder and launcher.exe stays as
/// the staging source. The pipe server exists before the helper starts, and the old hash lets
/// Replace detect a changed target. Without "ready" within 30 seconds, or on cancellation, the
/// helper is killed.
/// </summary>
internal async Task HandOff(LauncherRelease release,IProgress<UpdateProgress> progress,CancellationToken token,bool resumePlay=false){if(Updater.GameRunning())throw new IOException(L.Text("Закройте игру, чтобы обновить лаунчер, и повторите проверку."));var target=Environment.ProcessPath??throw new IOException(L.Text("Не найден файл лаунчера."));if(Path.GetFileNameWithoutExtension(target).Equals("dotnet",StringComparison.OrdinalIgnoreCase)||!File.Exists(target)||!Path.GetExtension(target).Equals(".exe",StringComparison.OrdinalIgnoreCase))throw new IOException(L.Text("Для самообновления запустите отдельный EXE лаунчера."));RejectLinks(target);var directory=Path.GetDirectoryName(target)!;var probe=".draleno-probe-";using(new FileStream(Path.Combine(directory,probe+Guid.NewGuid().ToString("N")),FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose)){}var work=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DraleNo","self-update",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);var candidate=Path.Combine(work,"launcher.exe");await Download(release,candidate,progress,token);var info=FileVersionInfo.GetVersionInfo(candidate);if(new Version(info.FileMajorPart,info.FileMinorPart,info.FileBuildPart)!=ParseVersion(release.Version))throw new InvalidDataException(L.Text("Версия загруженного лаунчера не совпадает с обновлением."));token.ThrowIfCancellationRequested();var helperPath=Path.Combine(work,"helper.exe");File.Copy(candidate,helperPath);var pipeName="BELRIRA.LauncherUpdate."+Guid.NewGuid().ToString("N");using var pipe=new NamedPipeServerStream(pipeName,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly);using var parent=Process.GetCurrentProcess();await using var source=File.OpenRead(target);var oldHash=Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(source,token));var plan=new LauncherUpdatePlan(target,oldHash,release,parent.Id,parent.StartTime.ToUniversalTime().Ticks,pipeName,resumePlay);var planPath=Path.Combine(work,"plan.json");File.WriteAllText(planPath,JsonSerializer.Serialize(plan));var start=StartInfo(helperPath);start.ArgumentList.Add("--launcher-update-helper");start.ArgumentList.Add(planPath);using var helper=Process.Start(start)??throw new IOException(L.Text("Не удалось запустить обновление лаунчера."));try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(30));await pipe.WaitForConnectionAsync(timeout.Token);using var reader=new StreamReader(pipe);if(await reader.ReadLineAsync(timeout.Token)!="ready")throw new IOException(L.Text("Обновление лаунчера не подтвердило запуск."));}catch{if(!helper.HasExited)helper.Kill();throw;}}
/// <summary>
/// Walks from the full path through each ancestor up to the root and throws if any existing entry
/// is a reparse point; entries that do not exist yet, such as a future backup, are skipped.
/// </summary>
internal static void RejectLinks(string path){for(var item=Path.GetFullPath(path);item!=null;item=Path.GetDirectoryName(item))if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException(L.Text("Папка лаунчера содержит ссылку."));}
/// <summary>
/// Both hashes are rechecked immediately before the swap. An existing backup throws so File.Replace
/// never overwrites it. File.Replace moves the candidate onto the target and keeps the old file as
/// the backup. If the installed file then fails its hash, the backup is moved back over the target.
/// </summary>
internal static async Task Replace(string target,string candidate,string backup,string oldHash,LauncherRelease release){Validate(release);RejectLinks(target);RejectLinks(candidate);RejectLinks(backup);if(!await Matches(target,oldHash)||!await Matches(candidate,release.Sha256,release.Size))throw new InvalidDataException(L.Text("Файл лаунчера изменился во время обновления. Повторите проверку."));if(File.Exists(backup))throw new IOException(L.Text("Резервная копия обновления уже существует."));File.Replace(candidate,target,backup,true);if(!await Matches(target,release.Sha256,release.Size)){File.Replace(backup,target,null,true);throw new InvalidDataException(L.Text("Установленный лаунчер не прошёл проверку."));}}
/// <summary>
/// The plan must be named plan.json and sit in the helper's own folder. The target must be an
/// absolute .exe path outside that folder, and the pipe name must match the format HandOff uses.
/// Any failure reaches the outer catch, which sets exit code 1, writes the message to result.json
/// and shows an error dialog.
/// </summary>
internal static async Task RunHelper(string planPath){string?staged=null;string?work=null;try{planPath=Path.GetFullPath(planPath);work=Path.GetDirectoryName(planPath)!;var self=Environment.ProcessPath!;if(Path.GetFileName(planPath)!="plan.json"||Path.GetDirectoryName(self)!=work)throw new InvalidDataException(L.Text("Недопустимый план обновления."));RejectLinks(planPath);var plan=JsonSerializer.Deserialize<LauncherUpdatePlan>(File.ReadAllText(planPath),Updater.Json)??throw new InvalidDataException(L.Text("Пустой план обновления."));Validate(plan.Release);if(!Regex.IsMatch(plan.ReadyPipe,"^BELRIRA\\.LauncherUpdate\\.[a-f0-9]{32}$")||!Regex.IsMatch(plan.OldSha256,"^[a-f0-9]{64}$")||!Path.IsPathFullyQualified(plan.Target)||!Path.GetExtension(plan.Target).Equals(".exe",StringComparison.OrdinalIgnoreCase)||Path.GetDirectoryName(Path.GetFullPath(plan.Target))==work)throw new InvalidDataException(L.Text("Недопустимый адрес обновления."));
// Both the staged source and the running helper must match the release hash, and the parent must
// keep its start time and main module path. "ready" is sent only after the staged copy exists. The
// helper then waits up to 60 seconds for the parent to exit and throws on timeout. Replace is
// retried on IOException for attempts 0 to 19 with 500 ms pauses, and the 21st failure propagates.
// If the restart fails while the new file is installed, the backup is restored. The finally block
// deletes the staged copy, which is already gone after a successful swap.
var candidate=Path.Combine(work,"launcher.exe");if(!await Matches(candidate,plan.Release.Sha256,plan.Release.Size)||!await Matches(self,plan.Release.Sha256,plan.Release.Size))throw new InvalidDataException(L.Text("Файлы обновления изменились."));using var parent=Process.GetProcessById(plan.ParentPid);if(parent.StartTime.ToUniversalTime().Ticks!=plan.ParentStartedUtcTicks||!string.Equals(parent.MainModule?.FileName,plan.Target,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException(L.Text("Процесс лаунчера изменился."));var suffix=Guid.NewGuid().ToString("N");staged=Path.Combine(Path.GetDirectoryName(plan.Target)!,".draleno-"+suffix+".exe");var backup=plan.Target+".previous-"+suffix;File.Copy(candidate,staged);using(var ready=new NamedPipeClientStream(".",plan.ReadyPipe,PipeDirection.Out,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly)){using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(20));await ready.ConnectAsync(deadline.Token);using var writer=new StreamWriter(ready){AutoFlush=true};await writer.WriteLineAsync("ready");}using(var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(60)))await parent.WaitForExitAsync(deadline.Token);if(Updater.GameRunning())throw new IOException(L.Text("Игра запущена. Закройте её и снова запустите лаунчер."));for(var attempt=0;;attempt++){try{await Replace(plan.Target,staged,backup,plan.OldSha256,plan.Release);break;}catch(IOException) when(attempt<20){await Task.Delay(500);}}int restartedPid;try{var start=StartInfo(plan.Target);start.WindowStyle=ProcessWindowStyle.Normal;if(plan.ResumePlay)start.ArgumentList.Add("--update-and-play");using var restartedProcess=Process.Start(start)??throw new IOException(L.Text("Не удалось перезапустить лаунчер."));restartedPid=restartedProcess.Id;}catch{if(await Matches(plan.Target,plan.Release.Sha256,plan.Release.Size))File.Replace(backup,plan.Target,null,true);throw;}try{File.Delete(backup);}catch(IOException){}catch(UnauthorizedAccessException){}WriteResult(work,new{ok=true,version=plan.Release.Version,backupKept=File.Exists(backup),restartedPid});}catch(Exception ex){Environment.ExitCode=1;if(work!=null)WriteResult(work,new{ok=false,message=ex.Message});ErrorDialog.Read(null,L.Text("Не удалось обновить лаунчер: ")+ErrorDialog.Messages(ex)+L.Text("\nЗапустите лаунчер снова или скачайте новую версию с ti-reborn.com."));}finally{if(staged!=null)File.Delete(staged);}}
/// <summary>
/// Write failures are swallowed so that reporting a result never replaces the outcome being
/// reported.
/// </summary>
static void WriteResult(string work,object result){try{File.WriteAllText(Path.Combine(work,"result.json"),JsonSerializer.Serialize(result));}catch(IOException){}catch(UnauthorizedAccessException){}}
/// <summary>
/// Only launcher.exe and helper.exe are deleted, and only in folders with 32-hex names last written
/// at least a day ago, so plan.json and result.json stay. Any IO or access error silently ends the
/// whole sweep.
/// </summary>
internal static void CleanCompletedDownloads(){CleanPreviousLaunchers(Environment.ProcessPath);var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DraleNo","self-update");if(!Directory.Exists(root))return;try{RejectLinks(root);foreach(var folder in Directory.GetDirectories(root))if(Regex.IsMatch(Path.GetFileName(folder),"^[a-f0-9]{32}$")){RejectLinks(folder);if(Directory.GetLastWriteTimeUtc(folder)<=DateTime.UtcNow.AddDays(-1))foreach(var name in new[]{"launcher.exe","helper.exe"}){var path=Path.Combine(folder,name);RejectLinks(path);File.Delete(path);}}}catch(IOException){}catch(UnauthorizedAccessException){}}
/// <summary>
/// A file is deleted only if its name matches the backup pattern, it reports product "DraleNo"
/// and it is at least 1 MiB.
/// </summary>
internal static void CleanPreviousLaunchers(string? executable){if(executable==null)return;var folder=Path.GetDirectoryName(Path.GetFullPath(executable));try{RejectLinks(folder!);foreach(var path in Directory.EnumerateFiles(folder!)){if(Regex.IsMatch(Path.GetFileName(path),"^BELRIRA[- ]Launcher(?:-\\d+\\.\\d+\\.\\d+)?\\.exe\\.previous-[a-f0-9]{16,64}$",RegexOptions.IgnoreCase)){RejectLinks(path);var info=FileVersionInfo.GetVersionInfo(path);if(info.ProductName=="DraleNo"&&new FileInfo(path).Length>=1024*1024)File.Delete(path);}}}catch(IOException){}catch(UnauthorizedAccessException){}}
}
