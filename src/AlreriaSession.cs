/*
 * Keeps a client login session and per-endpoint selection state on disk and fetches the connection
 * profile over HTTP. Tokens, device id, last-good endpoint and failure counts are stored as
 * separate files encrypted with Windows data protection for the current user. The access token
 * lives only in memory and is rebuilt from the stored refresh token through a refresh call. One
 * semaphore serializes those refreshes. Profile fetches return server candidates merged with the
 * locally recorded last-good flag, failure count and cooldown.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Alreria.Client;
/// <summary>
/// The base address comes from the ALRERIA_API environment variable when it is set, otherwise from
/// the built-in default. Every request uses a 20-second timeout.
/// </summary>
internal sealed class AlreriaSession{readonly string directory;string? accessToken;readonly HttpClient http=new(){BaseAddress=new Uri(Environment.GetEnvironmentVariable("ALRERIA_API")??"https://get.vpnservice.example"),Timeout=TimeSpan.FromSeconds(20)};
/// <summary>
/// Lets only one caller refresh or invalidate the access token at a time.
/// </summary>
readonly SemaphoreSlim refreshGate=new(1,1);
internal static readonly string[] Capabilities={"awg3","vless_reality","shadowsocks_2022","vmess","hysteria2"};
internal AlreriaSession(string directory){this.directory=directory;Directory.CreateDirectory(directory);}
/// <summary>
/// A refresh file that exists but cannot be decrypted counts as no session.
/// </summary>
internal bool HasSession=>Read("refresh") is not null;
string PathFor(string name)=>Path.Combine(directory,name+".bin");
static byte[] Protect(string value)=>ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser);
/// <summary>
/// Any decryption failure returns null, so Read treats the file as missing.
/// </summary>
static string? Unprotect(byte[] value){try{return Encoding.UTF8.GetString(ProtectedData.Unprotect(value,null,DataProtectionScope.CurrentUser));}catch{return null;}}
/// <summary>
/// Makes 24 random bytes URL-safe base64 (32 characters). Nothing is saved here, so each read
/// before login yields a new value.
/// </summary>
string DeviceId=>Read("device")??Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+','-').Replace('/','_');
string? Read(string name){var p=PathFor(name);return File.Exists(p)?Unprotect(File.ReadAllBytes(p)):null;}
/// <summary>
/// Writes to a .tmp file and then moves it over the target, so a reader sees the old or the new
/// content and never a half-written file.
/// </summary>
void WriteAtomic(string name,string value){var tmp=PathFor(name)+".tmp";File.WriteAllBytes(tmp,Protect(value));File.Move(tmp,PathFor(name),true);}
internal string? LastKnownGood=>Read("last-good");
internal IReadOnlyList<AlreriaCandidate> ApplyLocalSelectionState(IEnumerable<AlreriaCandidate> source){
 var remembered=LastKnownGood;var failures=ReadCandidateFailures();
 // Endpoints with no failure entry get 0 failures and a null cooldown, since f stays null when the
 // lookup misses.
 return source.Select(c=>c with{LastKnownGood=c.EndpointId==remembered,Failures=failures.TryGetValue(c.EndpointId,out var f)?f.Failures:0,CooldownUntil=f is null?null:DateTimeOffset.FromUnixTimeSeconds(f.CooldownUntilUnixSeconds)}).ToList();
}
sealed record CandidateFailure(int Failures,long CooldownUntilUnixSeconds);
Dictionary<string,CandidateFailure> ReadCandidateFailures(){
 // Drops entries with a blank key, failures outside 1..32 or a non-positive cooldown. Any read or
 // parse error gives an empty map.
 try{var text=Read("candidate-failures");var value=text is null?null:JsonSerializer.Deserialize<Dictionary<string,CandidateFailure>>(text);return value?.Where(p=>!string.IsNullOrWhiteSpace(p.Key)&&p.Value.Failures>0&&p.Value.Failures<=32&&p.Value.CooldownUntilUnixSeconds>0).ToDictionary(p=>p.Key,p=>p.Value,StringComparer.Ordinal)??new(StringComparer.Ordinal);}catch{return new(StringComparer.Ordinal);}
}
void WriteCandidateFailures(Dictionary<string,CandidateFailure> failures)=>WriteAtomic("candidate-failures",JsonSerializer.Serialize(failures));
internal void RecordCandidateFailure(string endpointId){
 if(string.IsNullOrWhiteSpace(endpointId))return;
 var failures=ReadCandidateFailures();failures.TryGetValue(endpointId,out var existing);
 // The count caps at 32. For example, an existing 3 becomes 4, and the cooldown is now plus
 // CooldownForFailures(4).
 var next=Math.Min(32,(existing?.Failures??0)+1);
 var until=DateTimeOffset.UtcNow.Add(AlreriaAutomatic.CooldownForFailures(next)).ToUnixTimeSeconds();
 failures[endpointId]=new(next,until);WriteCandidateFailures(failures);
}
/// <summary>
/// A successful endpoint also loses its failure record. The file is rewritten only if an entry was
/// removed.
/// </summary>
internal void MarkLastKnownGood(string endpointId){WriteAtomic("last-good",endpointId);var failures=ReadCandidateFailures();if(failures.Remove(endpointId))WriteCandidateFailures(failures);}
internal async Task LoginAsync(string login,string password){
 // Read once so the id sent at login is the same one saved afterwards. It is saved only if no
 // device id exists yet.
 var device=DeviceId;
 Persist(await Post("/api/client/v1/auth/login",new{login,password,device_id=device,device_name=Environment.MachineName,platform="windows",client_id="c2.3",provider="amnezia-box",capabilities=Capabilities}));
 if(Read("device")is null)WriteAtomic("device",device);
}
internal async Task<string> ProfileAsync()=>(await ProfileEnvelopeAsync()).NativeProfile;
internal sealed record ProfileEnvelope(string NativeProfile,IReadOnlyList<AlreriaCandidate> Candidates);
internal async Task<ProfileEnvelope> ProfileEnvelopeAsync(){
 var token=await AccessAsync();
 using var request=new HttpRequestMessage(HttpMethod.Get,"/api/client/v1/profile");request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
 using var response=await http.SendAsync(request);
 // On 401/403 the cached token is dropped only if it is still the one just sent, because another
 // caller may already have refreshed it. The request is retried once. A second rejection clears
 // the session and throws.
 if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized||response.StatusCode==System.Net.HttpStatusCode.Forbidden){await refreshGate.WaitAsync();try{if(accessToken==token)accessToken=null;}finally{refreshGate.Release();}token=await AccessAsync();using var retry=new HttpRequestMessage(HttpMethod.Get,"/api/client/v1/profile");retry.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);using var retryResponse=await http.SendAsync(retry);if(retryResponse.StatusCode==System.Net.HttpStatusCode.Unauthorized||retryResponse.StatusCode==System.Net.HttpStatusCode.Forbidden){Clear();throw new UnauthorizedAccessException();}retryResponse.EnsureSuccessStatusCode();return ParseEnvelope(await retryResponse.Content.ReadAsStringAsync());}
 response.EnsureSuccessStatusCode();
 return ParseEnvelope(await response.Content.ReadAsStringAsync());
}
ProfileEnvelope ParseEnvelope(string text){
   using var doc=JsonDocument.Parse(text);var candidates=new List<AlreriaCandidate>();
   // The candidate list is optional and priority defaults to 100. The other four fields must be
   // present.
   if(doc.RootElement.TryGetProperty("endpoint_candidates",out var values))foreach(var c in values.EnumerateArray())candidates.Add(new(c.GetProperty("endpoint_id").GetString()!,c.GetProperty("location").GetString()!,c.GetProperty("protocol").GetString()!,c.GetProperty("capability").GetString()!,c.TryGetProperty("priority",out var priority)?priority.GetInt32():100));
   return new(doc.RootElement.GetProperty("native_singbox_profile").GetString()!,ApplyLocalSelectionState(candidates));
}
internal async Task LogoutAsync(){
 // Logout is best effort. Local state is cleared even if the request fails.
 try{var token=await AccessAsync();using var req=new HttpRequestMessage(HttpMethod.Post,"/api/client/v1/auth/logout");req.Content=new StringContent("{}",Encoding.UTF8,"application/json");req.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);await http.SendAsync(req);}catch{}finally{Clear();}
}
/// <summary>
/// Checks the token before and again after taking the gate, so concurrent callers share one
/// refresh. With no stored refresh token it throws UnauthorizedAccessException.
/// </summary>
async Task<string> AccessAsync(){if(accessToken is not null)return accessToken;await refreshGate.WaitAsync();try{if(accessToken is not null)return accessToken;var refresh=Read("refresh")??throw new UnauthorizedAccessException();Persist(await Post("/api/client/v1/auth/refresh",new{refresh_token=refresh}));return accessToken!;}finally{refreshGate.Release();}}
/// <summary>
/// The root is cloned because the document is disposed on return. Other error codes surface through
/// EnsureSuccessStatusCode.
/// </summary>
async Task<JsonElement> Post(string path,object value){using var r=await http.PostAsync(path,new StringContent(JsonSerializer.Serialize(value),Encoding.UTF8,"application/json"));if(r.StatusCode==System.Net.HttpStatusCode.Unauthorized||r.StatusCode==System.Net.HttpStatusCode.Forbidden){Clear();throw new UnauthorizedAccessException();}r.EnsureSuccessStatusCode();using var doc=JsonDocument.Parse(await r.Content.ReadAsStringAsync());return doc.RootElement.Clone();}
void Persist(JsonElement data){WriteAtomic("refresh",data.GetProperty("refresh_token").GetString()!);accessToken=data.GetProperty("access_token").GetString()!;}
/// <summary>
/// The device file is left in place, so the device id survives logout. Delete errors are ignored.
/// </summary>
internal void Clear(){accessToken=null;foreach(var item in new[]{"refresh","profile","last-good","candidate-failures"})try{File.Delete(PathFor(item));}catch{}}}
