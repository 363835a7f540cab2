/*
 * Drives MainForm end to end against an in-process AlreriaServer loaded from service.json, using
 * the amnezia-box.exe beside the test binaries. It also checks AlreriaAutomatic and AlreriaSession
 * rules directly. The static constructor starts one shared service, and tests that need other data
 * start their own on a free port. Each form test uses a fresh data directory. The service address
 * goes into ALRERIA_API just before each MainForm, and so its session, is built.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Alreria.Client;
using Alreria.Stubs;
using Xunit;
namespace Alreria.Tests;
public sealed class AlreriaTests{
 static readonly string Api;
 /// <summary>
 /// Keeps Windows Forms from installing its context when forms are created. Otherwise awaits in the
 /// form methods and Say would wait on a message loop that never runs here.
 /// </summary>
 static AlreriaTests(){WindowsFormsSynchronizationContext.AutoInstall=false;Api=Serve(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"service.json"),out _);}
 /// <summary>
 /// Port 0 gets a free port from the OS. That port is released and handed to the service as its
 /// prefix.
 /// </summary>
 static string Serve(string data,out HttpListener listener){var free=new TcpListener(IPAddress.Loopback,0);free.Start();var prefix=$"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";free.Stop();listener=AlreriaServer.Start(data,prefix);return prefix;}
 static string NewDirectory()=>Path.Combine(Path.GetTempPath(),"alreria-"+Guid.NewGuid().ToString("N"));
 /// <summary>
 /// The variable is process-wide. xUnit runs the tests of one class one at a time, so tests do not
 /// overwrite each other's value.
 /// </summary>
 static MainForm Form(string directory,string? api=null){Environment.SetEnvironmentVariable("ALRERIA_API",api??Api);return new MainForm(directory);}
 static async Task<MainForm> SignedIn(string directory,string? api=null,string password="alreria-demo"){var form=Form(directory,api);form.login.Text="demo";form.password.Text=password;await form.SignInAsync();return form;}
 static string[] Items(ListBox box)=>box.Items.Cast<string>().ToArray();
 [Fact] public async Task SignInShowsAutomaticThenEachLocation(){
  var form=await SignedIn(NewDirectory());
  Assert.Equal(new[]{"Автоматически","Нидерланды","Германия","Финляндия"},Items(form.locations));Assert.Equal("Автоматически",Items(form.protocols)[0]);
 }
 [Fact] public async Task WrongPasswordShowsTheLoginFailureAndRetry(){
  var form=await SignedIn(NewDirectory(),password:"wrong");
  Assert.Equal(AlreriaUiText.LoginFailure(new UnauthorizedAccessException()),form.status.Text);Assert.Equal("Повторить вход",form.signIn.Text);Assert.Empty(form.locations.Items);
 }
 [Fact] public async Task StartWithAStoredSessionLoadsTheLocations(){
  var directory=NewDirectory();await SignedIn(directory);
  // A second form on the same directory loads from the stored session. The automatic entry plus
  // three locations make four.
  var restarted=Form(directory);await restarted.StartAsync();
  Assert.Equal(4,restarted.locations.Items.Count);
 }
 [Fact] public async Task FailedRefreshKeepsTheLoadedList(){
  var data=Path.GetTempFileName();File.WriteAllText(data,"""{"users":{"demo":"alreria-demo"},"endpoints":[{"endpoint_id":"x","location":"Польша","protocol":"VMess","capability":"vmess","type":"vmess","priority":1,"port":1,"state":"offline"}]}""");
  // Stopping the listener after sign-in makes the next reload fail while a list is loaded, so
  // ProfileFailure is expected with true.
  var api=Serve(data,out var listener);var form=await SignedIn(NewDirectory(),api);listener.Stop();
  await form.LoadLocationsAsync();
  Assert.Equal(new[]{"Автоматически","Польша"},Items(form.locations));Assert.Equal(AlreriaUiText.ProfileFailure(true,new HttpRequestException()),form.status.Text);
 }
 [Fact] public async Task SignOutReturnsToSignInAndRevokesTheRefreshToken(){
  // The refresh token file is saved before logout and written back afterwards. The final check
  // therefore shows the service revoked the token, not just that the local copy was deleted.
  var directory=NewDirectory();var form=await SignedIn(directory);var refresh=Path.Combine(directory,"refresh.bin");var stored=File.ReadAllBytes(refresh);
  await form.LogoutAsync();
  Assert.Empty(form.locations.Items);File.WriteAllBytes(refresh,stored);
  await Assert.ThrowsAsync<UnauthorizedAccessException>(()=>new AlreriaSession(directory).ProfileEnvelopeAsync());
 }
 [Fact] public async Task ConnectMovesPastADroppingTunnelAndDisconnectEndsTheModule(){
  // A second session on the same directory marks nl-reality last known good. nl-reality is
  // expected to fail with one failure and a cooldown of about 60 s, after which nl-awg takes over.
  var directory=NewDirectory();var form=await SignedIn(directory);var session=new AlreriaSession(directory);session.MarkLastKnownGood("nl-reality");
  form.locations.SelectedItem="Нидерланды";await form.ConnectAsync();
  Assert.Equal("Подключено: Нидерланды",form.status.Text);Assert.Equal("nl-awg",session.LastKnownGood);
  var dropped=session.ApplyLocalSelectionState(new[]{new AlreriaCandidate("nl-reality","Нидерланды","VLESS_REALITY","vless_reality")})[0];
  Assert.Equal(1,dropped.Failures);Assert.InRange((dropped.CooldownUntil!.Value-DateTimeOffset.UtcNow).TotalSeconds,50,61);
  var module=form.module!;form.Disconnect();Assert.True(module.HasExited);
  // ConnectAsync runs to its first await before returning, so this Disconnect lands mid-connect.
  // The expected result is the disconnected status, no module, and no failure for nl-awg.
  var connecting=form.ConnectAsync();form.Disconnect();await connecting;
  Assert.Equal("Отключено",form.status.Text);Assert.Null(form.module);Assert.Equal(0,session.ApplyLocalSelectionState(new[]{new AlreriaCandidate("nl-awg","Нидерланды","AWG3","awg3")})[0].Failures);
 }
 [Fact] public async Task MissingModuleShowsTheFileNotFoundText(){
  var module=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"amnezia-box.exe");var form=await SignedIn(NewDirectory());File.Move(module,module+".away");
  // The executable is restored in finally so later tests find it. Up throws FileNotFoundException,
  // which Attempt does not catch.
  try{form.locations.SelectedItem="Германия";await form.ConnectAsync();}finally{File.Move(module+".away",module);}
  Assert.Equal(AlreriaUiText.ConnectionFailure(new FileNotFoundException()),form.status.Text);Assert.Equal("Повторить подключение",form.connect.Text);
 }
 /// <summary>
 /// Capability is the lower-cased protocol and priority is fixed at 100.
 /// </summary>
 static AlreriaCandidate Candidate(string id,string location="A",string protocol="VMess",EndpointHealth health=EndpointHealth.Unknown,int? latency=null,bool lastGood=false,int failures=0,DateTimeOffset? cooldown=null)=>new(id,location,protocol,protocol.ToLowerInvariant(),100,health,latency,lastGood,failures,cooldown);
 [Fact] public void RankDropsWhatCannotBeUsedAndOrdersTheRest(){
  var now=DateTimeOffset.UtcNow;
  // The filters are capabilities vmess and awg3, location A, protocol VMess, and previous endpoint
  // active. down, cooling, unsupported, elsewhere and awg are dropped.
  var ranked=AlreriaAutomatic.Rank(new[]{Candidate("slow",health:EndpointHealth.Available,latency:90),Candidate("fast",health:EndpointHealth.Available,latency:10),Candidate("failed",health:EndpointHealth.Available,latency:5,failures:1),
   Candidate("unknown"),Candidate("good",health:EndpointHealth.Degraded,lastGood:true),Candidate("active",health:EndpointHealth.Connected),Candidate("cooled",health:EndpointHealth.Degraded,cooldown:now.AddMinutes(-1)),
   Candidate("down",health:EndpointHealth.Unavailable),Candidate("cooling",cooldown:now.AddMinutes(1)),Candidate("unsupported",protocol:"X"),Candidate("elsewhere",location:"B"),Candidate("awg",protocol:"AWG3")},new HashSet<string>{"vmess","awg3"},now,"A","VMess","active");
  // The expected order is the previous endpoint, then last known good, then available ones by
  // latency. After them come one with a failure despite 5 ms, unknown health, and an expired
  // cooldown.
  Assert.Equal(new[]{"active","good","fast","slow","failed","unknown","cooled"},ranked.Select(c=>c.EndpointId));
 }
 /// <summary>
 /// Zero and one failures give 60 s, and each further failure doubles it. Five failures would give
 /// 960, which is capped at 900, and 32 still gives 900.
 /// </summary>
 [Fact] public void CooldownDoublesFromAMinuteUpToFifteen()=>Assert.Equal(new[]{60,60,120,240,480,900,900},new[]{0,1,2,3,4,5,32}.Select(f=>(int)AlreriaAutomatic.CooldownForFailures(f).TotalSeconds));
 [Fact] public void OnlyAnExplicitKnownLocationIsKept(){
  var available=new[]{"Германия","Финляндия"};
  // Matching ignores case and returns the available spelling. An unknown name, or a known one not
  // chosen explicitly, gives automatic.
  Assert.Equal("Финляндия",AlreriaAutomatic.ResolveLocationPreference("финляндия",available,true));
  Assert.Equal(AlreriaAutomatic.AutomaticLocation,AlreriaAutomatic.ResolveLocationPreference("Марс",available,true));Assert.Equal(AlreriaAutomatic.AutomaticLocation,AlreriaAutomatic.ResolveLocationPreference("Германия",available,false));
 }
 [Fact] public void BestCoveragePrefersMostPlatformsThenOutsideGermany(){
  Assert.True(AlreriaAutomatic.IsGermanyLocation("Frankfurt-DE"));Assert.True(AlreriaAutomatic.IsGermanyLocation("Германия"));Assert.False(AlreriaAutomatic.IsGermanyLocation("Denmark"));Assert.False(AlreriaAutomatic.IsGermanyLocation(null));
  var locations=new Dictionary<string,string>{["de"]="Германия",["fi"]="Финляндия",["nl"]="Нидерланды"};
  var results=new[]{new AlreriaPlatformProbeResult("de",new Dictionary<string,int>{["YouTube"]=10,["X"]=10}),new("fi",new Dictionary<string,int>{["YouTube"]=50,["X"]=70}),new("nl",new Dictionary<string,int>{["YouTube"]=5}),new("none",new Dictionary<string,int>())};
  // fi and de both reach two platforms, and fi wins because de is in Germany. Without fi, de's two
  // beat nl's one.
  Assert.Equal(new[]{"fi"},AlreriaAutomatic.BestPlatformCoverage(results,locations).Select(r=>r.EndpointId));
  Assert.Equal(new[]{"de"},AlreriaAutomatic.BestPlatformCoverage(results.Where(r=>r.EndpointId!="fi"),locations).Select(r=>r.EndpointId));
 }
 [Fact] public void FailuresCoolDownUntilTheEndpointIsLastKnownGood(){
  var session=new AlreriaSession(NewDirectory());session.RecordCandidateFailure("a");session.RecordCandidateFailure("a");session.MarkLastKnownGood("b");
  var state=session.ApplyLocalSelectionState(new[]{Candidate("a"),Candidate("b")});
  Assert.Equal(2,state[0].Failures);Assert.InRange((state[0].CooldownUntil!.Value-DateTimeOffset.UtcNow).TotalSeconds,110,121);Assert.True(state[1].LastKnownGood);
  // Marking a clears its failures and cooldown and takes the mark from b. Applying state to
  // already-applied candidates overwrites their fields.
  session.MarkLastKnownGood("a");state=session.ApplyLocalSelectionState(state);
  Assert.Equal((0,null,true,false),(state[0].Failures,state[0].CooldownUntil,state[0].LastKnownGood,state[1].LastKnownGood));
 }
}
