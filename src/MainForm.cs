/*
 * A Windows Forms window that signs a user in through AlreriaSession, lists the profile's
 * locations and protocols, and connects by running amnezia-box.exe with a generated config.
 * Connecting probes candidate endpoints, ranks them with AlreriaAutomatic, in automatic mode also
 * measures platform reachability through each one, then tries them in order. Starting and stopping
 * the module share the gate lock, the module process and the amnezia-box.json file. A volatile
 * disconnected flag lets Disconnect cancel a connect that is still running on worker threads.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json.Nodes;
namespace Alreria.Client;
internal sealed class MainForm:Form{
 readonly AlreriaSession session;readonly string directory;readonly SynchronizationContext? ui;
 readonly FlowLayoutPanel column=new(){FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new(8)};
 internal readonly TextBox login=new(),password=new(){UseSystemPasswordChar=true};
 internal readonly Button signIn=new(){Text="Войти"},connect=new(){Text="Подключить"},disconnect=new(){Text="Отключить"},refresh=new(){Text="Обновить локации"},logout=new(){Text="Выйти"};
 internal readonly ListBox locations=new(),protocols=new();
 internal readonly Label status=new();
 internal Process? module;
 /// <summary>
 /// envelope is the last profile that loaded and stays set when a reload fails. active is the
 /// connected candidate. disconnected is set on the UI thread and read on worker threads.
 /// </summary>
 AlreriaSession.ProfileEnvelope? envelope;AlreriaCandidate? active;Exception? lastError;readonly object gate=new();volatile bool disconnected;
 static readonly HttpClient web=new(){Timeout=TimeSpan.FromSeconds(3)};
 string ProfilePath=>Path.Combine(directory,"amnezia-box.json");
 internal MainForm(string? dataDirectory){
  ui=SynchronizationContext.Current;directory=dataDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Alreria");session=new(directory);
  Text="Alreria";ClientSize=new(600,640);Controls.Add(column);
  column.Controls.AddRange(new Control[]{new Label{Text="Логин"},login,new Label{Text="Пароль"},password,signIn,locations,protocols,connect,disconnect,refresh,logout,status});View(false);
  signIn.Click+=async(_,_)=>await SignInAsync();refresh.Click+=async(_,_)=>await LoadLocationsAsync();connect.Click+=async(_,_)=>await ConnectAsync();disconnect.Click+=(_,_)=>Disconnect();logout.Click+=async(_,_)=>await LogoutAsync();
  // OnResize does nothing until the window handle exists, so the first layout is forced here,
  // before any stored session loads.
  Load+=async(_,e)=>{OnResize(e);await StartAsync();};
 }
 protected override void OnResize(EventArgs e){
  base.OnResize(e);if(!IsHandleCreated)return;using var graphics=CreateGraphics();var dpi=(int)graphics.DpiX;var width=AlreriaLayout.ContentWidth(ClientSize.Width,dpi);
  // This centres the column: a 600-pixel client area with a 500-pixel content width gives a left
  // edge of 50.
  column.SetBounds((ClientSize.Width-width)/2,0,width,ClientSize.Height);foreach(Control c in column.Controls)c.Width=AlreriaLayout.ChildWidth(width,column.Padding.Horizontal,dpi);
  locations.Height=AlreriaLayout.Scale(120,dpi);protocols.Height=AlreriaLayout.Scale(90,dpi);status.Height=AlreriaLayout.Scale(80,dpi);
 }
 protected override void OnFormClosed(FormClosedEventArgs e){Disconnect();base.OnFormClosed(e);}
 /// <summary>
 /// This parses as (i&lt;5)!=signedIn. Signed out, indices 0 to 4 show (labels, fields, sign-in
 /// button); signed in, 5 to 10 show. The last control, status, is never hidden.
 /// </summary>
 void View(bool signedIn){for(int i=0;i<column.Controls.Count-1;i++)column.Controls[i].Visible=i<5!=signedIn;}
 /// <summary>
 /// Send blocks until the UI thread has set the text. Without a captured context the label is
 /// written directly.
 /// </summary>
 void Say(string text){if(ui is null)status.Text=text;else ui.Send(_=>status.Text=text,null);}
 internal Task StartAsync()=>session.HasSession?ShowLocationsAsync():Task.CompletedTask;
 internal async Task SignInAsync(){
  signIn.Enabled=false;
  try{await session.LoginAsync(login.Text,password.Text);password.Clear();await ShowLocationsAsync();}
  catch(Exception error){status.Text=AlreriaUiText.LoginFailure(error);signIn.Text="Повторить вход";}finally{signIn.Enabled=true;}
 }
 Task ShowLocationsAsync(){View(true);return LoadLocationsAsync();}
 /// <summary>
 /// envelope is replaced only after the request succeeds, so a failed reload keeps the old lists.
 /// An UnauthorizedAccessException returns the form to sign-in.
 /// </summary>
 internal async Task LoadLocationsAsync(){
  try{envelope=await session.ProfileEnvelopeAsync();Fill(locations,envelope.Candidates.Select(c=>c.Location));Fill(protocols,envelope.Candidates.Select(c=>c.Protocol));status.Text="";}
  catch(UnauthorizedAccessException){SignedOut();}
  catch(Exception error){status.Text=AlreriaUiText.ProfileFailure(envelope is not null,error);}
 }
 /// <summary>
 /// Index 0 is always the automatic entry and is selected. ConnectAsync treats protocol index 0 as
 /// no protocol filter.
 /// </summary>
 static void Fill(ListBox box,IEnumerable<string> values){box.Items.Clear();box.Items.Add(AlreriaAutomatic.AutomaticLocation);box.Items.AddRange(values.Distinct().ToArray());box.SelectedIndex=0;}
 internal async Task LogoutAsync(){Disconnect();await session.LogoutAsync();SignedOut();}
 void SignedOut(){envelope=null;locations.Items.Clear();protocols.Items.Clear();status.Text="";signIn.Text="Войти";View(false);}
 /// <summary>
 /// The flag is set before Stop so a connect in progress sees it. Up then refuses to start, Attempt
 /// records no failure, and ConnectAsync finishes by calling Disconnect again.
 /// </summary>
 internal void Disconnect(){disconnected=true;Stop();active=null;status.Text="Отключено";connect.Text="Подключить";}
 /// <summary>
 /// Under gate, Stop cannot fall between Up's disconnected check and its process start. Errors from
 /// killing an exited or missing process are ignored.
 /// </summary>
 void Stop(){lock(gate){try{module?.Kill();module?.WaitForExit();}catch{}module=null;File.Delete(ProfilePath);}}
 internal async Task ConnectAsync(){
  if(envelope is not {} current)return;
  connect.Enabled=false;var previous=active?.EndpointId;Stop();active=null;lastError=null;disconnected=false;
  try{
   var profile=JsonNode.Parse(current.NativeProfile)!;var chosen=locations.SelectedItem as string;
   var location=AlreriaAutomatic.ResolveLocationPreference(chosen,current.Candidates.Select(c=>c.Location).Distinct(),chosen!=AlreriaAutomatic.AutomaticLocation);var automatic=location==AlreriaAutomatic.AutomaticLocation;
   // Local failures, cooldowns and last-known-good marks are applied first. Probes run
   // concurrently, but the endpoint just connected is marked Connected without one.
   var probed=await Task.WhenAll(session.ApplyLocalSelectionState(current.Candidates).Select(c=>c.EndpointId==previous?Task.FromResult(c with{Health=EndpointHealth.Connected}):Probe(c,profile)));
   // Rank gets the supported capabilities, the location unless automatic, the protocol unless
   // index 0, and the previous endpoint id.
   var ranked=AlreriaAutomatic.Rank(probed,new HashSet<string>(AlreriaSession.Capabilities),DateTimeOffset.UtcNow,automatic?null:location,protocols.SelectedIndex>0?protocols.SelectedItem as string:null,previous);
   if(automatic){
    // Each platform probe starts the module, so candidates are probed one after another.
    var results=new List<AlreriaPlatformProbeResult>();foreach(var c in ranked)results.Add(await Task.Run(()=>PlatformProbe(c,current.NativeProfile)));
    var best=AlreriaAutomatic.BestPlatformCoverage(results,ranked.ToDictionary(c=>c.EndpointId,c=>c.Location)).Select(r=>r.EndpointId).ToList();ranked=ranked.OrderBy(c=>best.Contains(c.EndpointId)?0:1).ToList();
   }
   // This runs on the thread pool because Attempt blocks. The callback stops the module and
   // ignores the candidate it gets.
   active=await Task.Run(()=>AlreriaAutomatic.Connect(ranked,c=>Attempt(c,current.NativeProfile),_=>Stop()));
  }catch(Exception error){lastError=error;Stop();}
  // A Disconnect during the call wins. Otherwise the status shows the location, or the failure,
  // using an IOException when no error was kept.
  if(disconnected)Disconnect();else{status.Text=active is {} connected?$"Подключено: {connected.Location}":AlreriaUiText.ConnectionFailure(lastError??new IOException());
  connect.Text=active is null?"Повторить подключение":"Подключить";}connect.Enabled=true;
 }
 static async Task<AlreriaCandidate> Probe(AlreriaCandidate c,JsonNode profile){
  var outbound=profile["outbounds"]!.AsArray().First(o=>(string?)o!["tag"]==c.EndpointId)!;string host=(string)outbound["server"]!;int port=(int)outbound["server_port"]!;var watch=Stopwatch.StartNew();
  try{
   // If TCP gets no connection within 1.5 s, the endpoint is Unavailable. A refused connection
   // surfaces as SocketException.
   if(AlreriaAutomatic.ProbeKindFor(c.Protocol)==ProbeKind.TcpReachability){using var tcp=new TcpClient();var connecting=tcp.ConnectAsync(host,port);if(await Task.WhenAny(connecting,Task.Delay(1500))!=connecting)return c with{Health=EndpointHealth.Unavailable};await connecting;}
   else{using var udp=new UdpClient();udp.Connect(host,port);await udp.SendAsync(new byte[1],1);var reply=udp.ReceiveAsync();if(await Task.WhenAny(reply,Task.Delay(1500))!=reply)return c;await reply;}
   return c with{Health=EndpointHealth.Available,LatencyMs=(int)watch.ElapsedMilliseconds};
  }catch(SocketException){return c with{Health=EndpointHealth.Unavailable};}
 }
 AlreriaPlatformProbeResult PlatformProbe(AlreriaCandidate c,string nativeProfile){
  var reachable=new Dictionary<string,int>();
  // While the module runs for this candidate, all targets are fetched at once. Only statuses
  // passing IsReachableHttpStatus are kept, with their latency, under a lock because requests
  // finish on different threads.
  try{Up(c,nativeProfile);Task.WaitAll(AlreriaPlatformAvailability.Targets.Select(async target=>{var watch=Stopwatch.StartNew();try{using var response=await web.GetAsync(target.Value);if(AlreriaPlatformAvailability.IsReachableHttpStatus((int)response.StatusCode))lock(reachable)reachable[target.Key]=(int)watch.ElapsedMilliseconds;}catch{}}).ToArray());}
  catch{}finally{Stop();}
  return new(c.EndpointId,reachable);
 }
 bool Attempt(AlreriaCandidate c,string nativeProfile){
  try{Up(c,nativeProfile);session.ProfileAsync().GetAwaiter().GetResult();session.MarkLastKnownGood(c.EndpointId);return true;}
  catch(Exception error)when(error is not FileNotFoundException and not UnauthorizedAccessException&&!disconnected){lastError=error;session.RecordCandidateFailure(c.EndpointId);return false;}
 }
 void Up(AlreriaCandidate c,string nativeProfile){
  Say(AlreriaUiText.ConnectionProgress(c));var path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"amnezia-box.exe");if(!File.Exists(path))throw new FileNotFoundException(null,path);
  var config=JsonNode.Parse(nativeProfile)!;(config["route"]??=new JsonObject())["final"]=c.EndpointId;Process started;
  // The check, the config write and the start all happen under gate.
  lock(gate){if(disconnected)throw new OperationCanceledException();File.WriteAllText(ProfilePath,config.ToJsonString());
  try{module=started=Process.Start(new ProcessStartInfo(path,$"run -c \"{ProfilePath}\""){UseShellExecute=false,RedirectStandardOutput=true,CreateNoWindow=true})!;}catch(Win32Exception error){throw new UnauthorizedAccessException(error.Message,error);}}
  // Up waits up to 5 s for the first output line, then another 500 ms. A module that has exited by
  // then is a failed start, with its first line as the message.
  string? line=null;var output=new ManualResetEventSlim();started.OutputDataReceived+=(_,e)=>{line??=e.Data;output.Set();};started.BeginOutputReadLine();output.Wait(5000);Thread.Sleep(500);if(started.HasExited)throw new IOException(line);
 }
}
