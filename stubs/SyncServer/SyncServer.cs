// Stand-in for the sync service and the phone sign-in, which are outside code: a small HttpListener
// server on 127.0.0.1 only, state in memory, with just the endpoints that Cloud and Desktop call.
// Start: mono stubs/SyncServer/bin/Debug/net48/SyncServer.exe --port 5080 --invite CODE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Torlenor.Stubs{
public class SyncServer{
 class User{public string id,name,password;}
 class Account{public Document state=new Document();public int revision;}
 class Device{public string id,proof,code,status="pending";public DateTime expires;public Session session;}
 class Refusal:Exception{public int code;public Refusal(int c,string m):base(m){code=c;}}
 class SyncRequest{public Document @base,state;}
 readonly HttpListener listener=new HttpListener();readonly string invite;readonly Random random=new Random();
 readonly Dictionary<string,User> users=new Dictionary<string,User>();readonly Dictionary<string,Session> sessions=new Dictionary<string,Session>();
 readonly Dictionary<string,Account> accounts=new Dictionary<string,Account>();readonly Dictionary<string,Device> devices=new Dictionary<string,Device>();
 public SyncServer(int port,string invite){this.invite=invite;listener.Prefixes.Add("http://127.0.0.1:"+port+"/");}
 public static void Main(string[] args){int p=Array.IndexOf(args,"--port"),i=Array.IndexOf(args,"--invite");var server=new SyncServer(p>=0?int.Parse(args[p+1]):5080,i>=0?args[i+1]:"");server.Start();Console.WriteLine("同步服务替身已启动："+server.listener.Prefixes.First());Thread.Sleep(Timeout.Infinite);}
 public void Start(){listener.Start();Task.Run(()=>{while(listener.IsListening){HttpListenerContext c;try{c=listener.GetContext();}catch{return;}lock(this)Serve(c);}});}
 public void Stop(){listener.Close();}
 void Serve(HttpListenerContext c){int status=200;object answer;
  try{string body;using(var r=new StreamReader(c.Request.InputStream,Encoding.UTF8))body=r.ReadToEnd();if(c.Request.HttpMethod!="POST")throw new Refusal(405,"仅支持 POST");answer=Route(c.Request.Url.AbsolutePath,body,c.Request.Headers["Authorization"]??"");}
  catch(Refusal e){status=e.code;answer=new{detail=e.Message};}catch(Exception e){status=400;answer=new{detail="请求无效："+e.Message};}
  var bytes=Encoding.UTF8.GetBytes(Store.Json.Serialize(answer));c.Response.StatusCode=status;c.Response.ContentType="application/json; charset=utf-8";c.Response.OutputStream.Write(bytes,0,bytes.Length);c.Response.Close();}
 object Route(string path,string body,string auth){
  var q=path=="/v3/sync"?null:Store.Json.Deserialize<Dictionary<string,object>>(body)??new Dictionary<string,object>();Func<string,string> f=k=>q.ContainsKey(k)?Convert.ToString(q[k]):"";
  switch(path){
   case "/v1/auth/register":
    if(invite==""||f("registrationCode")!=invite)throw new Refusal(403,"邀请码无效");if(f("password").Length<12)throw new Refusal(400,"密码至少12位");
    if(f("username").Trim()==""||users.ContainsKey(f("username")))throw new Refusal(409,"账号已存在或为空");
    var created=new User{id=Engine.Id(),name=f("username"),password=f("password")};users[created.name]=created;return NewSession(created);
   case "/v1/auth/login":{User u;if(!users.TryGetValue(f("username"),out u)||u.password!=f("password"))throw new Refusal(401,"账号或密码错误");return NewSession(u);}
   case "/v1/auth/logout":sessions.Remove(Live(auth).token);return new{};
   case "/v3/sync":return Sync(Live(auth),Store.Json.Deserialize<SyncRequest>(body));
   case "/v1/auth/device/start":{string code;do code=random.Next(0,100000000).ToString("00000000");while(devices.Values.Any(x=>x.code==code&&x.status=="pending"));
    var start=new DeviceLoginStart{id=Engine.Id(),proof=Engine.Id()+Engine.Id(),code=code};devices[start.id]=new Device{id=start.id,proof=start.proof,code=code,expires=DateTime.UtcNow.AddSeconds(start.expiresIn)};return start;}
   case "/v1/auth/device/poll":{var d=Request(f("id"),f("proof"));var result=new OAuthResult{status=d.status,session=d.session};if(d.status=="ready"){d.status="expired";d.session=null;}return result;}
   case "/v1/auth/device/cancel":Request(f("id"),f("proof")).status="denied";return new{};
   case "/v1/auth/device/approve":{var s=Live(auth);var d=devices.Values.FirstOrDefault(x=>x.code==f("code")&&Expire(x).status=="pending");if(d==null)throw new Refusal(404,"登录码无效或已过期");
    if(Convert.ToBoolean(q.ContainsKey("allow")?q["allow"]:false)){d.status="ready";d.session=NewSession(users.Values.First(x=>x.id==s.userId));}else d.status="denied";return new{};}
   default:throw new Refusal(404,"接口不存在");}}
 Session NewSession(User u){var s=new Session{token=Engine.Id()+Engine.Id(),userId=u.id,username=u.name,expiresAt=Engine.Days(Engine.Now(),30)};sessions[s.token]=s;return s;}
 Session Live(string auth){Session s;if(!auth.StartsWith("Bearer ")||!sessions.TryGetValue(auth.Substring(7),out s)||s.expiresAt<Engine.Now())throw new Refusal(401,"登录已失效，请重新登录");return s;}
 Device Expire(Device d){if(d.status=="pending"&&DateTime.UtcNow>d.expires)d.status="expired";return d;}
 Device Request(string id,string proof){Device d;if(!devices.TryGetValue(id,out d)||d.proof!=proof)throw new Refusal(403,"登录请求无效");return Expire(d);}
 /// <summary>
 /// Three-way merge by id (calendars by year): a record the client changed since base replaces the
 /// server's, unless the server changed it too and differently; then the server's stays and both are
 /// reported. A record on one side only is kept.
 /// </summary>
 object Sync(Session s,SyncRequest req){Account a;if(!accounts.TryGetValue(s.userId,out a))accounts[s.userId]=a=new Account();var b=req.@base??new Document();var c=req.state;var before=Store.Json.Serialize(a.state);var conflicts=new List<object>();
  a.state=new Document{rules=Merge(b.rules,c.rules,a.state.rules,x=>x.id,"rules",conflicts),instances=Merge(b.instances,c.instances,a.state.instances,x=>x.id,"instances",conflicts),
   history=Merge(b.history,c.history,a.state.history,x=>x.id,"history",conflicts),calendars=Merge(b.calendars,c.calendars,a.state.calendars,x=>x.year.ToString(),"calendars",conflicts)};
  if(Store.Json.Serialize(a.state)!=before)a.revision++;return new SyncResult{state=a.state,revision=a.revision,conflicts=conflicts};}
 static List<T> Merge<T>(List<T> b,List<T> c,List<T> s,Func<T,string> key,string kind,List<object> conflicts){
  var bi=new Dictionary<string,string>();foreach(var x in b)bi[key(x)]=Store.Json.Serialize(x);var ci=new Dictionary<string,T>();foreach(var x in c)ci[key(x)]=x;
  var result=new List<T>();var taken=new HashSet<string>();
  foreach(var x in s){var k=key(x);if(!taken.Add(k))continue;T mine;string bj;bi.TryGetValue(k,out bj);string sj=Store.Json.Serialize(x);
   if(!ci.TryGetValue(k,out mine)){result.Add(x);continue;}string cj=Store.Json.Serialize(mine);
   if(cj==bj||cj==sj){result.Add(x);continue;}if(sj==bj){result.Add(mine);continue;}result.Add(x);conflicts.Add(new{kind,id=k,client=mine,server=x});}
  result.AddRange(c.Where(x=>taken.Add(key(x))));return result;}
}}
