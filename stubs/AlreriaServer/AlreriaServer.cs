// Stand-in for the Alreria service, not the real one: the client API that AlreriaSession calls (sign-in, token refresh, profile, sign-out)
// with users and endpoints from a data file, and each endpoint's VPN server on 127.0.0.1:port (online: holds TCP connections and echoes UDP;
// dropping: the same, but closes each TCP connection at once; offline: no listener). Run: AlreriaServer.exe <data.json> <prefix>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
namespace Alreria.Stubs;
public static class AlreriaServer{
 static readonly List<TcpClient> held=new();
 static void Main(string[] args){Start(args[0],args[1]);Console.WriteLine($"Alreria stand-in service on {args[1]}");Thread.Sleep(Timeout.Infinite);}
 public static HttpListener Start(string dataFile,string prefix){
  var data=JsonNode.Parse(File.ReadAllText(dataFile))!;var endpoints=data["endpoints"]!.AsArray().Select(e=>e!).ToList();var grants=new List<(string Access,string Refresh)>();
  foreach(var e in endpoints)if((string)e["state"]! is var state&&state!="offline")Serve((int)e["port"]!,state=="dropping");
  var listener=new HttpListener();listener.Prefixes.Add(prefix);listener.Start();
  new Thread(()=>{while(listener.IsListening)try{Handle(listener.GetContext());}catch{}}){IsBackground=true}.Start();
  return listener;
  JsonNode Issue(){var grant=(Token(),Token());grants.Add(grant);return new JsonObject{["access_token"]=grant.Item1,["refresh_token"]=grant.Item2};}
  void Handle(HttpListenerContext context){
   JsonNode? reply=null;
   try{
    var body=new StreamReader(context.Request.InputStream).ReadToEnd();var json=body.Length>0?JsonNode.Parse(body):null;
    var grant=grants.FirstOrDefault(g=>"Bearer "+g.Access==context.Request.Headers["Authorization"]);var signedIn=grant.Access is not null;
    switch(context.Request.Url.AbsolutePath){
     case "/api/client/v1/auth/login":if(data["users"]![(string)json!["login"]!] is {} password&&(string)password==(string?)json["password"])reply=Issue();break;
     case "/api/client/v1/auth/refresh":var old=grants.FirstOrDefault(g=>g.Refresh==(string?)json!["refresh_token"]);if(old.Refresh is not null){grants.Remove(old);reply=Issue();}break;
     case "/api/client/v1/auth/logout":if(signedIn){grants.Remove(grant);reply=new JsonObject();}break;
     case "/api/client/v1/profile":if(signedIn)reply=new JsonObject{
      ["native_singbox_profile"]=new JsonObject{["outbounds"]=new JsonArray(endpoints.Select(e=>(JsonNode)new JsonObject{["tag"]=(string)e["endpoint_id"]!,["type"]=(string)e["type"]!,["server"]="127.0.0.1",["server_port"]=(int)e["port"]!}).ToArray())}.ToJsonString(),
      ["endpoint_candidates"]=new JsonArray(endpoints.Select(e=>(JsonNode)new JsonObject(new[]{"endpoint_id","location","protocol","capability","priority"}.Select(k=>new KeyValuePair<string,JsonNode?>(k,e[k]!.DeepClone())))).ToArray())};break;
     default:context.Response.StatusCode=404;break;
    }
    if(reply is null&&context.Response.StatusCode==200)context.Response.StatusCode=401;
   }catch{context.Response.StatusCode=400;}
   var bytes=Encoding.UTF8.GetBytes(reply?.ToJsonString()??"{}");context.Response.ContentType="application/json";context.Response.OutputStream.Write(bytes,0,bytes.Length);context.Response.Close();
  }
 }
 static string Token()=>Guid.NewGuid().ToString("N");
 static void Serve(int port,bool dropping){
  var tcp=new TcpListener(IPAddress.Loopback,port);tcp.Start();var udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,port));
  new Thread(()=>{while(true){var client=tcp.AcceptTcpClient();if(dropping)client.Close();else lock(held)held.Add(client);}}){IsBackground=true}.Start();
  new Thread(()=>{while(true)try{IPEndPoint? from=null;var bytes=udp.Receive(ref from);udp.Send(bytes,bytes.Length,from);}catch{}}){IsBackground=true}.Start();
 }
}
