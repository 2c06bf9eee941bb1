/*
 * Starts the UDP realtime server, or runs the self-test and exits when a --self-test flag is
 * present. Options come from the first non-flag argument, or from serverconfig.json when there is
 * none. The advertised address is then resolved, and SwissServer runs until Ctrl+C cancels its
 * token.
 */
using System.Linq;
using SwissRealtimeServer.Core;
class Program { static async Task Main(string[] args) {
 if(args.Any(a=>string.Equals(a,"--self-test",StringComparison.OrdinalIgnoreCase))){ SelfTest.Run(); return; }
 var opt=ServerOptions.Load(args.FirstOrDefault(a=>!a.StartsWith("--",StringComparison.Ordinal))??"serverconfig.json");
 // Never log the key, key hash, authToken, or raw authenticate payload. They are intentionally omitted.
 var cts=new CancellationTokenSource(); Console.CancelKeyPress+=(_,e)=>{e.Cancel=true;cts.Cancel();};
 Console.Title="Swiss Realtime Server :"+opt.Port;
 Console.WriteLine("Swiss Realtime Server");
 Console.WriteLine("UDP "+opt.BindAddress+":"+opt.Port);
 Console.WriteLine("Public "+opt.AdvertisedAddress+":"+opt.Port);
 var s=new SwissServer(System.Net.IPAddress.Parse(opt.BindAddress),opt.Port,opt.AdvertisedAddress+":"+opt.Port,opt.Ranked,opt.MongoRanked);
 try{await s.RunAsync(cts.Token);}catch(OperationCanceledException){}
}}
class ServerOptions{public string BindAddress{get;set;}="0.0.0.0";public string AdvertisedAddress{get;set;}="auto";public int Port{get;set;}=5055;public RankedRuntimeOptions Ranked{get;set;}=new RankedRuntimeOptions();public MongoRankedOptions MongoRanked{get;set;}=new MongoRankedOptions();
 /// <summary>
 /// A missing file is first written with defaults, so the first run always yields defaults; a JSON
 /// null also falls back to defaults.
 /// </summary>
 public static ServerOptions Load(string path){if(!File.Exists(path))File.WriteAllText(path,System.Text.Json.JsonSerializer.Serialize(new ServerOptions(),new System.Text.Json.JsonSerializerOptions{WriteIndented=true})); var o=System.Text.Json.JsonSerializer.Deserialize<ServerOptions>(File.ReadAllText(path),new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true})??new ServerOptions();
   var photon=Environment.GetEnvironmentVariable("PRIVIVIK_PUBLIC_HOST");var swiss=Environment.GetEnvironmentVariable("SWISS_ADVERTISED_HOST");
   // Precedence is SWISS_ADVERTISED_HOST, then the other host variable, then the configured value
   // passed through ResolveAdvertisedAddress.
   if(!string.IsNullOrWhiteSpace(swiss))o.AdvertisedAddress=swiss.Trim(); else if(!string.IsNullOrWhiteSpace(photon))o.AdvertisedAddress=photon.Trim(); else o.AdvertisedAddress=ResolveAdvertisedAddress(o.AdvertisedAddress);
   return o;
 }
 static string ResolveAdvertisedAddress(string configured){ if(!string.IsNullOrWhiteSpace(configured)&&!configured.Equals("auto",StringComparison.OrdinalIgnoreCase)) return configured.Trim();
   // Connecting a UDP socket sends no packet but makes the OS pick the outbound interface, whose
   // non-loopback local address is used; any failure falls through.
   try{using var s=new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,System.Net.Sockets.SocketType.Dgram,System.Net.Sockets.ProtocolType.Udp);s.Connect("1.1.1.1",53);if(s.LocalEndPoint is System.Net.IPEndPoint ep&&!System.Net.IPAddress.IsLoopback(ep.Address))return ep.Address.ToString();}catch{}
   try{foreach(var ip in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))if(ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&!System.Net.IPAddress.IsLoopback(ip)){var b=ip.GetAddressBytes();if(b[0]==10||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168))return ip.ToString();}}catch{}
   return "127.0.0.1";
 }
}
