/*
 * Runs Cloud against a SyncServer that is created fresh for each test. The constructor starts it
 * on a free loopback port and Dispose stops it, so every test begins with empty users, sessions
 * and accounts. The tests cover registration and login refusals, a remembered session read back by
 * a new Cloud on the same folder, and logout with and without a reachable server. They also cover
 * the server's three-way merge as two clients of one account see it, sign-in of a second device by
 * code, and the static address and message checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Torlenor.Stubs;
using Xunit;
namespace Torlenor.Tests{
/// <summary>Cloud against the sync service stand-in on a free loopback port.</summary>
public class CloudTests:IDisposable{
 readonly SyncServer server;readonly string origin;
 /// <summary>
 /// Binding port 0 makes the system choose a free port. The probe is stopped so that SyncServer's
 /// HttpListener can take that port. The invite given here must equal the one that registering
 /// tests send.
 /// </summary>
 public CloudTests(){var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();int port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();origin="http://127.0.0.1:"+port;server=new SyncServer(port,"邀请-2026");server.Start();}
 public void Dispose(){server.Stop();}
 /// <summary>
 /// With register true, the account is created, and the stub answers a registration with a new
 /// session as well. With false, it only logs in. The shared password has 21 characters, which
 /// passes the stub's 12-character minimum. Remember keeps the session so that a later Cloud on the
 /// same folder finds it.
 /// </summary>
 async Task<Cloud> SignedIn(string dir,string name,bool register){var cloud=new Cloud(dir);cloud.Remember(await cloud.Login(origin,name,"correct horse battery","邀请-2026",register));return cloud;}
 /// <summary>Takes the server's answer as the program does after a sync with no local edits in between.</summary>
 static void Take(Store s,SyncResult r){s.data.state=r.state;s.data.basis=Store.Json.Deserialize<Document>(Store.Json.Serialize(r.state));s.Save();}
 [Fact]public async Task RegisterLoginRememberAndLogout(){var cloud=new Cloud(Fixture.Folder());
  // The stub checks the invite before the password. The test expects Login to raise the server's
  // detail text as the Exception message.
  Assert.Equal("邀请码无效",(await Assert.ThrowsAsync<Exception>(()=>cloud.Login(origin,"lin","correct horse battery","wrong",true))).Message);
  // "short" has 5 characters, under the 12 the stub requires, while the invite is right.
  Assert.Equal("密码至少12位",(await Assert.ThrowsAsync<Exception>(()=>cloud.Login(origin,"lin","short","邀请-2026",true))).Message);
  // This login is expected to fail with the stub's 401, because the password differs from the
  // registered one. The empty invite is only read on registration.
  var dir=Fixture.Folder();await SignedIn(dir,"lin",true);await Assert.ThrowsAsync<Exception>(()=>cloud.Login(origin,"lin","wrong password!","",false));
  // A new Cloud on dir must read back the remembered session with its server set to the origin,
  // and must not ask for the welcome step.
  var again=new Cloud(dir);Assert.Equal("lin",again.session.username);Assert.Equal(origin,again.session.server);Assert.False(again.NeedsWelcome);
  // The same account on another server must map to a different local store path, so two servers'
  // data never share a file.
  var elsewhere=Store.Json.Deserialize<Session>(Store.Json.Serialize(again.session));elsewhere.server="https://sync.example";Assert.NotEqual(again.AccountPath(),again.AccountPath(elsewhere));
  // The token is kept before logout because the session is cleared both in memory and on disk.
  var token=again.session.token;await again.Logout();Assert.Null(again.session);Assert.Null(new Cloud(dir).session);
  // The stub removed the token on logout, so the same token is now refused on /v3/sync.
  await Assert.ThrowsAsync<Exception>(()=>again.Send<SyncResult>(origin,"/v3/sync",new{state=new Document()},token));}
 /// <summary>
 /// The server is stopped first, so the logout request cannot reach it. The session must still be
 /// dropped locally, session.bin removed, and the status must say that the remote session will
 /// expire by itself.
 /// </summary>
 [Fact]public async Task LogoutWithServerGoneStillForgetsSession(){var dir=Fixture.Folder();var cloud=await SignedIn(dir,"mei",true);server.Stop();await cloud.Logout();
  Assert.Null(cloud.session);Assert.False(File.Exists(Path.Combine(dir,"session.bin")));Assert.Equal("已退出；远端会话未撤销，将自动到期",cloud.status);}
 [Fact]public async Task TwoClientsMergeAndConflictKeepsServer(){var a=await SignedIn(Fixture.Folder(),"zhou",true);var b=await SignedIn(Fixture.Folder(),"zhou",false);
  var sa=new Store(a.AccountPath());var sb=new Store(b.AccountPath());
  // Trace through the stub merge. A's first sync puts task 1 on the server (revision 1). B's base
  // is empty and its state holds task 2. The server's task 1 is absent on B's side and kept, and
  // task 2 is added, so both tasks arrive with no conflicts (revision 2).
  var ra=Fixture.Save(sa,Fixture.Task("交房租"));Take(sa,await a.Sync(sa));Fixture.Save(sb,Fixture.Task("取快递"));var merged=await b.Sync(sb);Take(sb,merged);
  // A syncs again to take task 2. Its state equals its base, so the server keeps everything and
  // the revision stays at 2.
  Assert.Equal(new[]{"交房租","取快递"},merged.state.rules.Select(r=>r.title).OrderBy(t=>t));Assert.Empty(merged.conflicts);Take(sa,await a.Sync(sa));
  sa.Change(d=>d.rules.First(r=>r.id==ra.id).note="带现金");sb.Change(d=>d.rules.First(r=>r.id==ra.id).note="转账");
  // B syncs first. The server's copy still equals B's base, so B's note replaces it (revision 3).
  // When A syncs, its note differs from both its base and the server's copy. The server's note
  // therefore stays, one conflict is reported, and the unchanged state leaves the revision at 3.
  var first=await b.Sync(sb);Take(sb,first);var second=await a.Sync(sa);
  Assert.Equal("转账",second.state.rules.First(r=>r.id==ra.id).note);Assert.Single(second.conflicts);Assert.Equal(first.revision,second.revision);Assert.Equal(merged.revision+1,first.revision);}
 [Fact]public async Task DeviceLoginApprovedAndCancelled(){var phone=await SignedIn(Fixture.Folder(),"wang",true);var dir=Fixture.Folder();var pc=new Cloud(dir);
  // The stub pads a random number below 100000000 to 8 digits, so the code is always exactly eight
  // digits.
  var start=await pc.Send<DeviceLoginStart>(origin,"/v1/auth/device/start",new{device="Windows · 书房"},"");Assert.Matches("^[0-9]{8}$",start.code);
  Assert.Equal("pending",(await pc.Send<OAuthResult>(origin,"/v1/auth/device/poll",new{id=start.id,proof=start.proof},"")).status);
  // A proof that does not match the request's proof is refused with 403 by the stub.
  await Assert.ThrowsAsync<Exception>(()=>pc.Send<OAuthResult>(origin,"/v1/auth/device/poll",new{id=start.id,proof="forged"},""));
  // The approver sends its own token. The stub then creates a fresh session for the approving user
  // and marks the request ready.
  await phone.Send<object>(origin,"/v1/auth/device/approve",new{code=start.code,allow=true},phone.session.token);
  var ready=await pc.Send<OAuthResult>(origin,"/v1/auth/device/poll",new{id=start.id,proof=start.proof},"");Assert.Equal("ready",ready.status);
  // Sessions made by the stub carry no server, so the test fills one in before Remember.
  ready.session.server=origin;pc.Remember(ready.session);Assert.Equal("wang",new Cloud(dir).session.username);
  // After handing out a ready session, the stub sets the request to expired and drops the session.
  // A second poll therefore gets none.
  Assert.Null((await pc.Send<OAuthResult>(origin,"/v1/auth/device/poll",new{id=start.id,proof=start.proof},"")).session);
  var other=await pc.Send<DeviceLoginStart>(origin,"/v1/auth/device/start",new{device="Windows"},"");await pc.Send<object>(origin,"/v1/auth/device/cancel",new{id=other.id,proof=other.proof},"");
  Assert.Equal("denied",(await pc.Send<OAuthResult>(origin,"/v1/auth/device/poll",new{id=other.id,proof=other.proof},"")).status);}
 /// <summary>
 /// Surrounding spaces and a trailing slash are removed. Plain http is accepted here for localhost.
 /// </summary>
 [Fact]public void ServerAddressAndMessageRules(){Assert.Equal("https://sync.example",Cloud.ValidateServer(" https://sync.example/ "));Assert.Equal("http://localhost:5080",Cloud.ValidateServer("http://localhost:5080"));
  // Refused inputs: plain http to a non-local host, a path, user info, a query, and a missing
  // scheme.
  foreach(var bad in new[]{"http://sync.example","https://sync.example/v1","https://me@sync.example","https://sync.example/?a=1","sync.example"})Assert.Throws<Exception>(()=>Cloud.ValidateServer(bad));
  // Message is expected to replace a URL, or a bare host with port, by the service's display name.
  Assert.Equal("无法连接 同步服务 ，请稍后",Cloud.Message("无法连接 https://203.0.113.10/v3/sync ，请稍后"));Assert.Equal("同步服务 超时",Cloud.Message("10.1.2.3:8443 超时"));}
}}
