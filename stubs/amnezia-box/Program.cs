// Stand-in for the amnezia-box network module, not the real one: `amnezia-box.exe run -c <config.json>` takes the outbound whose tag is route.final
// and holds a TCP connection to its server:server_port as "the tunnel" until it is stopped or the server closes it. It routes no traffic.
using System.Net.Sockets;
using System.Text.Json.Nodes;
var config=JsonNode.Parse(File.ReadAllText(args[2]))!;var tag=(string?)config["route"]?["final"];
var outbound=config["outbounds"]!.AsArray().First(o=>(string?)o!["tag"]==tag)!;
try{
 using var client=new TcpClient((string)outbound["server"]!,(int)outbound["server_port"]!);Console.WriteLine($"tunnel {tag} is up");
 try{while(client.GetStream().Read(new byte[1],0,1)>0){}}catch(IOException){}
 Console.WriteLine($"tunnel {tag}: the server closed the connection");
}catch(SocketException e){Console.WriteLine($"tunnel {tag}: {e.Message}");}
return 1;
