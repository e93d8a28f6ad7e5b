/*
 * Drives the LANBridge window end to end against a local portal and checks what the program leaves
 * behind. It inspects the status line, the member rows, the clipboard, the profile files under
 * Home, the tunnel marker and the firewall rule file. Each test builds its own Portal and Window
 * in using blocks, so every test starts from a fresh profile. Most tests call w.Join first,
 * because connecting, publishing and leaving all require a registered account.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
/// <summary>
/// One test a job of shared/JOBS.md, then the error paths that the program checks, each through
/// the real window against the stand-ins.
/// </summary>
public class JobTests{
 /// <summary>
 /// The row the window shows for itself after joining. Its cells are joined by '|': name, IP, state
 /// and protocol, with '—' when no service is listed.
 /// </summary>
 const string Me="PC-1|10.77.0.2|Клиент активен|—";
 /// <summary>
 /// Reads services.dat back and formats each entry as name:port/protocol, joined by commas. An
 /// empty list gives "".
 /// </summary>
 static string Published(Window w){return string.Join(",",w.Profile<List<Dictionary<string,object>>>("services.dat").Select(s=>s["name"]+":"+s["port"]+"/"+s["protocol"]));}
 [Fact] public void StartRestrictsFolderAndReloadsSavedProfile(){using(var portal=new Portal()){string data;
  // stat -c %a prints the octal mode, so "700" means only the owner can use the profile folder.
  using(var w=new Window()){Assert.Equal("700",Process.Start(new ProcessStartInfo("stat","-c %a "+w.Home){UseShellExecute=false,RedirectStandardOutput=true}).StandardOutput.ReadToEnd().Trim());
   // The Data path is kept so the second window below opens on the same saved profile.
   w.Join();w.Click("Опубликовать TCP/UDP");data=w.Data;}
  using(var w=new Window(data)){Assert.Equal("Ваш IP: 10.77.0.2  ·  Своя сеть  ·  туннель выключен",w.Address);Assert.Equal(new[]{Me},w.Rows);
   // The two services are the TCP and UDP entries from the single publish click, restored from
   // disk.
   Assert.Equal(2,w.Field<List<Dictionary<string,object>>>("services").Count);}
  // Each window start fetches latest.json once, so two windows give two requests.
  Assert.Equal(2,portal.Requests.Split('\n').Count(l=>l.Contains("GET /downloads/latest.json")));}
  // A failing icacls.exe, run from the current folder, is ignored.
  string bin=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"lanbridge-"+Guid.NewGuid())).FullName;Process.Start("ln","-s /bin/false "+bin+"/icacls.exe").WaitForExit();
  // The window still starts and shows the not-connected address when icacls.exe fails.
  using(var w=new Window(dir:bin))Assert.Equal("Вы ещё не подключены",w.Address);}
 [Fact] public void JoinSavesProfileAndConnects(){using(new Portal())using(var w=new Window()){w.Join();
  Assert.Equal("Ваш IP: 10.77.0.2  ·  Своя сеть  ·  туннель выключен",w.Address);Assert.Equal(new[]{Me},w.Rows);
  // A 44-character key is the Base64 length of a 32-byte WireGuard key.
  var account=w.Profile<Dictionary<string,object>>("account.dat");Assert.Equal("PC-1",account["name"]);Assert.Equal(44,((string)account["private_key"]).Length);
  Assert.True(File.Exists(w.Tunnel));Assert.Equal("",w.On(()=>w.Field<TextBox>("invite").Text));}}
 [Fact] public void JoinRefusals(){using(var portal=new Portal())using(var w=new Window()){
  // An invite this short gets the same refusal as a blank name.
  w.Join(invite:"INVITE-A-012345");Assert.Equal("Введите имя ПК и приглашение",w.Status);
  w.Join(name:" ");Assert.Equal("Введите имя ПК и приглашение",w.Status);
  // With the data folder as current directory, no WireGuard is found. The directory is then
  // restored to Window.Stubs so the later joins in this test can run.
  Directory.SetCurrentDirectory(w.Data);w.Join();Assert.StartsWith("Установите WireGuard",w.Status);Directory.SetCurrentDirectory(Window.Stubs);
  // Using the default invite through the portal first makes the window's join below get the
  // unknown-invite refusal.
  portal.Post("/join",new{invite="INVITE-A-0123456789",name="PC-2",public_key="key"});
  w.Join();Assert.Equal("Приглашение неизвестно или уже использовано",w.Status);Assert.False(File.Exists(Path.Combine(w.Home,"account.dat")));
  // After the join with invite B succeeds, the same PC trying invite C is refused as already
  // registered.
  w.Join(invite:"INVITE-B-0123456789");w.Join(invite:"INVITE-C-0123456789");Assert.StartsWith("ПК уже зарегистрирован",w.Status);}}
 [Fact] public void ConnectWritesConfigTunnelAndOneFirewallRule(){using(new Portal())using(var w=new Window()){w.Join();w.Click("Подключить");
  Assert.StartsWith("Готово",w.Status);Assert.Equal((byte)'[',File.ReadAllBytes(Path.Combine(w.Home,"LANBridge.conf"))[0]);Assert.True(File.Exists(w.Tunnel));
  // Exactly one rule is written, with its fields separated by tabs.
  Assert.Equal(new[]{"name=LANBridge peers\tdir=in\taction=allow\tlocalip=10.77.0.2\tremoteip=10.77.0.0/24\tprofile=any"},File.ReadAllLines(w.Firewall));}}
 [Fact] public void ConnectBeforeJoining(){using(var w=new Window()){w.Click("Подключить");
  Assert.Equal("Сначала войдите по приглашению",w.Status);Assert.False(File.Exists(w.Tunnel));}}
 [Fact] public void DisconnectUninstallsTunnel(){using(new Portal())using(var w=new Window()){w.Join();w.Click("Отключить");
  Assert.StartsWith("Готово",w.Status);Assert.False(File.Exists(w.Tunnel));}}
 [Fact] public void CopyMyIp(){using(new Portal())using(var w=new Window()){w.Join();w.Click("Копировать мой IP");Assert.Equal("10.77.0.2",w.On(Clipboard.GetText));}}
 [Fact] public void MemberListShowsRoomRefreshesAndCopiesOnDoubleClick(){using(var portal=new Portal())using(var w=new Window()){w.Join();
  var other=portal.Post("/join",new{invite="INVITE-B-0123456789",name="PC-2",public_key="key"});
  portal.Post("/state",new{services=new[]{new{name="Web",port=8080,protocol="tcp"}}},(string)other["token"]);
  portal.Post("/join",new{invite="INVITE-C-0123456789",name="PC-3",public_key="key"});
  // Polls for up to 200 × 100 ms = 20 s until the window's own refresh shows all four rows.
  for(int i=0;i<200&&w.Rows.Length<4;i++)Thread.Sleep(100);
  Assert.Equal(new[]{Me,"PC-2|10.77.0.3|Клиент активен|—"," ↳ Web|10.77.0.3:8080|Клиент активен|tcp","PC-3|10.77.0.4|Не в сети|—"},w.Rows);
  w.On(()=>{var members=w.Field<ListView>("members");members.Items[2].Selected=true;
   // OnDoubleClick is protected, so reflection raises it on row 2, the Web service row, which
   // copies its IP:port.
   return typeof(Control).GetMethod("OnDoubleClick",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(members,new object[]{EventArgs.Empty});});
  Assert.Equal("10.77.0.3:8080",w.On(Clipboard.GetText));}}
 [Fact] public void PublishReplacesListWithTcpAndUdp(){using(var portal=new Portal())using(var w=new Window()){w.Join();w.Click("Опубликовать TCP/UDP");
  // The second publish uses port 25565. The result must replace the first pair of services, not
  // add to it.
  w.On(()=>w.Field<TextBox>("port").Text="25565");w.Click("Опубликовать TCP/UDP");
  Assert.Equal("Игровой сервер:25565/tcp,Игровой сервер:25565/udp",Published(w));Assert.StartsWith("Готово",w.Status);
  Assert.DoesNotContain("POST /api/state",portal.Requests);}}
 [Fact] public void PublishRefusesPortOutOfRange(){using(new Portal())using(var w=new Window()){w.Join();w.On(()=>w.Field<TextBox>("port").Text="65536");
  // 65536 is one past the allowed maximum. The dialog is answered with OK and its text is
  // returned, and no services file is written.
  w.Click("Опубликовать TCP/UDP");Assert.Equal("Порт: 1–65535",w.Answer(DialogResult.OK));Assert.False(File.Exists(Path.Combine(w.Home,"services.dat")));}}
 [Fact] public void RemoveClearsPublishedList(){using(new Portal())using(var w=new Window()){w.Join();w.Click("Опубликовать TCP/UDP");w.Click("Убрать");
  Assert.Equal("",Published(w));Assert.StartsWith("Готово",w.Status);}}
 [Fact] public void ChangeRoomLeavesAndClearsProfile(){using(var portal=new Portal())using(var w=new Window()){w.Join();w.Click("Опубликовать TCP/UDP");
  // Confirming with Yes must post leave, empty Home, remove the tunnel, clear the firewall file
  // and reset the view.
  w.Click("Сменить комнату");Assert.StartsWith("Выйти из комнаты",w.Answer(DialogResult.Yes));
  Assert.Contains("POST /api/leave",portal.Requests);Assert.Empty(Directory.GetFiles(w.Home));Assert.False(File.Exists(w.Tunnel));
  Assert.Empty(File.ReadAllLines(w.Firewall));Assert.Empty(w.Rows);Assert.Equal("Вы ещё не подключены",w.Address);}}
 [Fact] public void ChangeRoomDeclinedOrRefusedKeepsEverything(){using(var portal=new Portal())using(var w=new Window()){w.Join();
  w.Click("Сменить комнату");w.Answer(DialogResult.No);Assert.DoesNotContain("/api/leave",portal.Requests);
  // The account is revoked through the portal with the window's own token, so the window's later
  // leave is refused.
  portal.Post("/leave",new{},(string)w.Profile<Dictionary<string,object>>("account.dat")["token"]);
  w.Click("Сменить комнату");w.Answer(DialogResult.Yes);Assert.Equal("Устройство не зарегистрировано или отозвано",w.Status);
  // After the refusal, the two files from joining, the tunnel and the single firewall rule all
  // stay in place.
  Assert.Equal(2,Directory.GetFiles(w.Home).Length);Assert.True(File.Exists(w.Tunnel));Assert.Single(File.ReadAllLines(w.Firewall));}}
 /// <summary>
 /// The update check must reject the package's signature and never request or save the installer.
 /// </summary>
 [Fact] public void UpdateRefusesForeignSignature(){using(var portal=new Portal())using(var w=new Window()){w.Click("Обновления");
  Assert.Equal("Обновление: Неверная подпись обновления",w.Answer(DialogResult.OK));
  Assert.DoesNotContain("LANBridge-0.2.0.exe",portal.Requests);Assert.False(File.Exists(Path.Combine(w.Home,"LANBridge-0.2.0.exe")));}}
}
