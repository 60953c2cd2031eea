/*
 * Builds the launcher's main window. It is a fixed-size form that paints a backdrop with gradient
 * overlays and holds the news, language choice, install folder, status, progress and buttons to
 * check files, cancel, play, open settings and register. The install folder comes from the Steam
 * distribution when that is enabled, and otherwise from a saved location. The operation and
 * launching fields mark a running update or launch: they gate CanUpdate and block closing the
 * window. Alongside it, an exception signals a required launcher or game update and can answer as
 * a JSON reply or offer the update in a task dialog.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace DraleNo;

internal sealed partial class LauncherForm:Form{
readonly Image backdrop;
readonly InstallLocation installLocation;
readonly Label state=new(),folder=new(),version=new();
readonly Button lastError;
readonly RichTextBox news=new();
readonly ProgressBar progress=new();
readonly Button check=new(),play=new(),choose=new(),cancel=new(),settings=new();
readonly ComboBox language=new();
static readonly Color Gold=Color.FromArgb(221,200,112);
/// <summary>
/// Usable only when hasGameRoot is true; folderReason holds the saved-location reason passed back
/// to the folder chooser and is cleared once a folder is picked.
/// </summary>
string? gameRoot;
bool hasGameRoot;
string? folderReason;
/// <summary>
/// Non-null while an update runs; the cancel button and window closing request cancellation through
/// it.
/// </summary>
CancellationTokenSource? operation;
/// <summary>
/// Cleared whenever the folder changes, together with disabling play.
/// </summary>
bool verified;
bool launching;
/// <summary>
/// Kept so a language switch can redisplay the fetched news in the new language.
/// </summary>
Release? latestRelease;
string lastErrorText="";
public LauncherForm(InstallLocation? location=null){
installLocation=location??new(null,null);
Text=L.Text("Total Influence · Лаунчер ")+LauncherUpdate.CurrentVersion;
ClientSize=new(860,570);
using(var icon=typeof(LauncherForm).Assembly.GetManifestResourceStream("DraleNo.icon.ico"))Icon=new(icon!);
DoubleBuffered=true;
// Copied into a new Bitmap because Image.FromStream needs its stream alive for the image's
// lifetime, and the resource stream is disposed when the using ends.
using(var image=Image.FromStream(typeof(LauncherForm).Assembly.GetManifestResourceStream("DraleNo.wasteland.png")!))backdrop=new Bitmap(image);
// Setting both limits to the current Size locks the window at the size produced by the client size
// above.
MinimumSize=MaximumSize=Size;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
BackColor=Color.FromArgb(17,19,17);ForeColor=Color.FromArgb(222,223,206);Font=new("Segoe UI",10);AutoScaleMode=AutoScaleMode.Dpi;
if(SteamDistribution.Enabled){
gameRoot=SteamDistribution.GameRoot;
hasGameRoot=true;
}else hasGameRoot=installLocation.TryLoadSaved(out gameRoot,out folderReason);
AddLabel("TOTAL INFLUENCE",28,22,740,55,new("Georgia",30,FontStyle.Bold),Gold);
AddLabel(L.Text("ЧАСТНЫЙ СЕРВЕР   /   МУЛЬТИПЛЕЕР"),31,85,400,24,new("Segoe UI",10,FontStyle.Bold),Gold);
Style(settings,L.Text("НАСТРОЙКИ"),455,82,180,34);
settings.Click+=(_,_)=>OpenSettings();
var register=Button(L.Text("РЕГИСТРАЦИЯ"),645,82,180,34);
// Opens the registration page for the current language ("en" or "ru") in the default handler; a
// Win32Exception, such as no handler being available, is reported in a dialog instead of escaping
// the handler.
register.Click+=(_,_)=>{try{Process.Start(new ProcessStartInfo("https://game-portal.example/"+(L.Language=="english"?"en":"ru")+"/register"){UseShellExecute=true});}catch(System.ComponentModel.Win32Exception e){ErrorDialog.Report(this,register.Text,ErrorDialog.Messages(e));}};
AddLabel(L.Text("НОВОСТИ СЕРВЕРА"),30,142,460,25,new("Segoe UI",12,FontStyle.Bold),Gold);
news.SetBounds(30,181,475,182);news.ReadOnly=true;news.BorderStyle=BorderStyle.None;news.BackColor=Color.FromArgb(24,29,24);news.ForeColor=ForeColor;news.Font=new("Segoe UI",11);news.Text=L.Text("Арена ждёт соперника\n\n«Выживание» подбирает другого игрока. Войдите под своим аккаунтом и выберите отряд в казарме.\n\nНажмите «Проверить файлы», чтобы получить новости и актуальную версию клиента с сервера.");
Controls.Add(news);
AddLabel(L.Text("ЯЗЫК ИГРЫ / GAME LANGUAGE"),545,145,280,25,new("Segoe UI",10,FontStyle.Bold),Gold);
language.SetBounds(545,181,280,32);language.DropDownStyle=ComboBoxStyle.DropDownList;language.Items.AddRange(new object[]{"Русский","English"});language.SelectedIndex=L.Language=="english"?1:0;Controls.Add(language);
language.SelectedIndexChanged+=(_,_)=>{
var requested=language.SelectedIndex==1?"english":"russian";
// The language is saved first, so L.Language and the labels change only if saving succeeds.
// Fetched English news falls back to the Russian news when NewsEn is null.
try{GameLanguage.Save(requested);L.Language=requested;L.Refresh(this);if(latestRelease!=null)news.Text=L.Language=="english"?latestRelease.NewsEn??latestRelease.News:latestRelease.News;}
catch(Exception e){ErrorDialog.Report(this,L.Text("Не удалось сохранить язык"),ErrorDialog.Messages(e));}
};
version.SetBounds(30,375,570,25);version.Text=L.Text("Версия клиента ещё не проверена");Controls.Add(version);
folder.SetBounds(30,408,610,25);folder.AutoEllipsis=true;folder.Text=hasGameRoot?gameRoot:L.Text("Выберите папку для установки игры");Controls.Add(folder);
Style(choose,L.Text("ПАПКА ИГРЫ"),650,400,175,35);
choose.Click+=(_,_)=>{if(!ChooseFolder())return;state.Text=L.Text("Папка выбрана. Нажмите «Проверить файлы», чтобы установить или проверить клиент.");};
state.SetBounds(30,447,795,25);state.AutoEllipsis=true;state.Text=L.Text("Готов к проверке обновлений");Controls.Add(state);
folder.BackColor=state.BackColor=version.BackColor=Color.Transparent;
progress.SetBounds(30,480,795,8);Controls.Add(progress);
Style(check,L.Text("ПРОВЕРИТЬ ФАЙЛЫ"),30,509,235,38);
Style(cancel,L.Text("ОТМЕНА"),280,509,130,38);cancel.Enabled=false;
lastError=Button(L.Text("Текст ошибки"),423,509,163,38);lastError.Name="lastError";lastError.Visible=false;lastError.Click+=(_,_)=>ErrorDialog.Read(this,lastErrorText);
Style(play,L.Text("ИГРАТЬ"),600,505,225,46);play.BackColor=Color.FromArgb(72,78,38);play.Enabled=false;
// Steam owns install discovery, so that build does not expose an install folder choice.
if(SteamDistribution.Enabled){choose.Visible=false;choose.Enabled=false;}
check.Click+=async(_,_)=>await UpdateClient(true);
cancel.Click+=(_,_)=>operation?.Cancel();
play.Click+=async(_,_)=>await StartGameAsync();
FormClosing+=(_,e)=>{
// While a launch is in progress the close request is ignored. While an update runs it is cancelled
// but the window stays open, so the user must close again after it finishes.
if(launching){e.Cancel=true;return;}
if(operation!=null){operation.Cancel();e.Cancel=true;state.Text=L.Text("Отмена загрузки. Дождитесь завершения операции.");}
};
L.Refresh(this);
}
void AddLabel(string text,int x,int y,int w,int h,Font font,Color color)=>Controls.Add(new Label{Text=text,Bounds=new(x,y,w,h),Font=font,ForeColor=color,BackColor=Color.Transparent});
Button Button(string text,int x,int y,int w,int h){var result=new Button();Style(result,text,x,y,w,h);return result;}
void Style(Button b,string text,int x,int y,int w,int h){
b.Text=text;b.SetBounds(x,y,w,h);b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderColor=Color.FromArgb(105,108,73);
b.BackColor=Color.FromArgb(27,32,25);b.FlatAppearance.MouseOverBackColor=Color.FromArgb(58,65,40);b.ForeColor=Gold;b.Font=new("Segoe UI",10,FontStyle.Bold);
b.Cursor=Cursors.Hand;Controls.Add(b);
}
/// <summary>
/// True only when no update is running and no launch is underway.
/// </summary>
internal bool CanUpdate=>operation==null&&!launching;
/// <summary>
/// Keeps the full error text for the "error text" button, reveals that button and shows only the
/// short summary in the status line.
/// </summary>
internal void RememberError(string summary,string text){lastErrorText=text;lastError.Visible=true;state.Text=summary;}
void OpenSettings(){
using(var settings=new LauncherSettingsDialog(GameInterface.Load())){
if(settings.ShowDialog(this)!=DialogResult.OK)return;
state.Text=settings.SavedInterface=="original"?L.Text("Выбран оригинальный интерфейс. Он применится при следующем запуске игры."):L.Text("Выбран новый интерфейс. Он применится при следующем запуске игры.");
}
}
bool ChooseFolder(){
string path;
if(!installLocation.TryChooseFolder(this,gameRoot,out path,folderReason))return false;
// A new folder resets verification, play and progress, so the client must be checked again before
// it can be started.
gameRoot=path;hasGameRoot=true;folderReason=null;folder.Text=gameRoot;verified=false;play.Enabled=false;progress.Value=0;return true;
}
protected override void OnPaintBackground(PaintEventArgs e){
var area=ClientRectangle;
e.Graphics.DrawImage(backdrop,area);
// A horizontal wash from alpha 85 on the left to 12 on the right darkens the backdrop toward the
// text side.
using var overlay=new LinearGradientBrush(area,Color.FromArgb(85,8,14,10),Color.FromArgb(12,8,14,10),0f);
e.Graphics.FillRectangle(overlay,area);
// Painted coordinates are given in 96-DPI units and scaled to match the DPI-scaled controls; at
// 144 DPI scale is 1.5, so the lower band starts at 547.5 pixels.
var scale=DeviceDpi/96f;
using var lower=new LinearGradientBrush(new RectangleF(0,365*scale,area.Width,area.Height-365*scale),Color.FromArgb(170,12,18,13),Color.FromArgb(245,12,18,13),90);
e.Graphics.FillRectangle(lower,0,365*scale,area.Width,area.Height-365*scale);
using var licensePanel=new SolidBrush(Color.FromArgb(24,29,24));
// Solid panel behind the news box, extending 10 pixels past it on the left and enclosing the news
// header.
e.Graphics.FillRectangle(licensePanel,20*scale,137*scale,495*scale,234*scale);
}
protected override void Dispose(bool disposing){
// The backdrop is a private Bitmap copy, so the form owns it and frees it.
if(disposing)backdrop.Dispose();
base.Dispose(disposing);
}
protected override void OnPaint(PaintEventArgs e){
base.OnPaint(e);
using var pen=new Pen(Color.FromArgb(83,85,57));
e.Graphics.DrawLine(pen,30,125,825,125);
e.Graphics.DrawLine(pen,30,393,825,393);
}
}
/// <summary>
/// Status 1 means a launcher update, 2 means a game files update, and any other value means both.
/// </summary>
internal sealed class ReleaseRequiredException(byte status):System.IO.IOException{
internal byte Status=>status;
public override string Message=>L.Language=="english"
?status==1?"A launcher update is available.":status==2?"A game files update is available.":"Launcher and game updates are available."
:status==1?"Вышло обновление лаунчера.":status==2?"Вышло обновление файлов игры.":"Вышли обновления лаунчера и файлов игры.";
/// <summary>
/// Produces {"ok":false,"error":&lt;localized message&gt;} for a control-channel reply.
/// </summary>
internal JsonElement ControlReply()=>JsonSerializer.SerializeToElement(new{ok=false,error=Message});
internal bool OfferUpdate(){
var update=new TaskDialogButton(L.Language=="english"?"Update and sign in":"Обновить и войти",true,true);
var page=new TaskDialogPage{Caption="Total Influence",Heading=Message,Text=L.Language=="english"?"Install the update to sign in.":"Для входа нужно установить обновление.",Buttons={update,TaskDialogButton.Cancel}};
// ShowDialog returns the clicked button, so the result is true only when the update button, not
// Cancel or closing, ends the dialog.
return TaskDialog.ShowDialog(page,TaskDialogStartupLocation.CenterOwner)==update;
}
}
