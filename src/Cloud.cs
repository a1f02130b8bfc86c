/*
 * Keeps a signed-in sync session and talks to a sync server over JSON POST requests. The session
 * is stored in session.bin in the given folder, encrypted with DPAPI for the current Windows user.
 * The constructor reloads that file, Remember writes it, and Logout deletes it. Login only returns
 * a session, so the caller must pass it to Remember to keep it. Every request goes through Send,
 * which checks the server address again and turns failures into user-facing text that has
 * addresses masked.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading.Tasks;
namespace Torlenor{
public class Session{public string server="",token="",userId="",username="";public long expiresAt;}
public class OAuth{public string id="",url="",proof="";public int expiresIn;}
public class OAuthResult{public string status="";public Session session;}
public class SyncResult{public Document state;public int revision;public System.Collections.Generic.List<object> conflicts=new System.Collections.Generic.List<object>();}
public class Cloud{
 /// <summary>
 /// Falls back to the built-in origin only when the environment variable is unset.
 /// </summary>
 public static readonly string ServiceOrigin=Environment.GetEnvironmentVariable("TORLENOR_SERVICE_ORIGIN")??"https://203.0.113.10";
 public Session session;public string status="本机模式 · 登录后同步";private readonly string folder;
 public static string Message(string text){text=Regex.Replace(text,"https?://[^\\s]+","同步服务");return Regex.Replace(text,@"\b(?:\d{1,3}\.){3}\d{1,3}(?::\d+)?\b","同步服务");}
 /// <summary>
 /// Unprotect works only for the same Windows user. The result of ValidateServer is dropped, but it
 /// throws when the stored server is invalid, so construction fails.
 /// </summary>
 public Cloud(string path){folder=path;string file=Path.Combine(folder,"session.bin");if(File.Exists(file)){byte[] bytes=ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser);session=Store.Json.Deserialize<Session>(Encoding.UTF8.GetString(bytes));ValidateServer(session.server);}}
 public bool NeedsWelcome{get{return session==null&&!File.Exists(Path.Combine(folder,"welcome.done"));}}
 public void ChooseMode(){Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,"welcome.done"),"chosen");}
 public static string ValidateServer(string value){value=value.Trim().TrimEnd('/');Uri u;if(!Uri.TryCreate(value,UriKind.Absolute,out u)||u.UserInfo!=""||u.AbsolutePath!="/"||u.Query!=""||u.Fragment!=""||(u.Scheme!="https"&&(u.Scheme!="http"||u.Host!="127.0.0.1"&&u.Host!="localhost")))throw new Exception("请输入 HTTPS 服务地址；HTTP 仅限本机调试");return value;}
 /// <summary>
 /// A fresh client is built per call with a 25-second timeout and redirects off, so a 3xx response
 /// ends up as a failure status. On failure the JSON "detail" field is used if it parses, otherwise
 /// the status code. Network errors and timeouts become offline hints, while address errors pass
 /// through unchanged.
 /// </summary>
 public async Task<T> Send<T>(string server,string path,object data,string token=""){try{using(var handler=new HttpClientHandler{AllowAutoRedirect=false})using(var http=new HttpClient(handler)){http.Timeout=TimeSpan.FromSeconds(25);http.DefaultRequestHeaders.Add("X-Quantity-Version","1");if(token!="")http.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);using(HttpResponseMessage resp=await http.PostAsync(ValidateServer(server)+path,new StringContent(Store.Json.Serialize(data),Encoding.UTF8,"application/json"))){string text=await resp.Content.ReadAsStringAsync();if(!resp.IsSuccessStatusCode){string msg="请求失败 "+(int)resp.StatusCode;try{var err=Store.Json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(text);if(err.ContainsKey("detail"))msg=Convert.ToString(err["detail"]);}catch{}throw new Exception(Message(msg));}return Store.Json.Deserialize<T>(text);}}}catch(HttpRequestException){throw new Exception("暂时无法连接同步服务，请检查网络后重试；也可以离线使用");}catch(TaskCanceledException){throw new Exception("连接超时，请重试；也可以离线使用");}}
 /// <summary>
 /// userId must be exactly 32 lowercase hex characters and token non-empty. The file is written
 /// before the field is set, so a write failure leaves the old session in memory.
 /// </summary>
 public void Remember(Session s){s.server=ValidateServer(s.server);if(!Regex.IsMatch(s.userId,"^[a-f0-9]{32}$")||string.IsNullOrEmpty(s.token))throw new Exception("登录凭据无效");Directory.CreateDirectory(folder);byte[] plain=Encoding.UTF8.GetBytes(Store.Json.Serialize(s));byte[] cipher=ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser);File.WriteAllBytes(Path.Combine(folder,"session.bin"),cipher);session=s;}
 public string AccountPath(){return AccountPath(session);}
 /// <summary>
 /// The SHA-256 hex of server|userId names the folder, so the same user id on two servers gets
 /// separate state files.
 /// </summary>
 public string AccountPath(Session s){using(SHA256 sha=SHA256.Create()){string key=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.server+"|"+s.userId))).Replace("-","");return Path.Combine(folder,"accounts",key,"state.json");}}
 public async Task<Session> Login(string server,string name,string password,string invite,bool register){var s=await Send<Session>(server,register?"/v1/auth/register":"/v1/auth/login",new{username=name,password=password,registrationCode=invite,device="Windows"});s.server=ValidateServer(server);return s;}
 /// <summary>
 /// A failed remote logout only sets status; the local file and session are cleared either way.
 /// </summary>
 public async Task Logout(){if(session!=null){try{await Send<object>(session.server,"/v1/auth/logout",new{},session.token);}catch{status="已退出；远端会话未撤销，将自动到期";}}File.Delete(Path.Combine(folder,"session.bin"));session=null;}
 /// <summary>
 /// Returns null when signed out; the basis goes out under the JSON name "base".
 /// </summary>
 public async Task<SyncResult> Sync(Store store){if(session==null)return null;return await Send<SyncResult>(session.server,"/v3/sync",new{@base=store.data.basis,state=store.data.state},session.token);}
}}
