/*
 * Windows Forms client that joins a shared virtual network. It trades a one-time invite and a
 * locally generated WireGuard key pair for a room account from the portal API, writes a tunnel
 * config, installs it as a WireGuard tunnel service and opens an inbound firewall rule for the
 * room subnet. The account and the published service list are stored as DPAPI-encrypted JSON in a
 * per-user folder. Network and process actions go through Work, which runs them on a pool thread
 * while a busy flag blocks overlapping runs, and background steps reach controls through UI. A
 * 15-second timer polls room state and an hourly timer checks for signed updates.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
class LANBridge:Form{
 /// <summary>
 /// Origin is the base for both the /api calls and the /downloads update files. Version is compared
 /// against the version in the update manifest.
 /// </summary>
 const string Origin="https://portal.lanroom.example", Version="0.1.0";
 /// <summary>
 /// Holds account.dat, services.dat, LANBridge.conf and downloaded update executables. The
 /// constructor replaces the folder's permissions.
 /// </summary>
 string home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LANBridge");
 string wg=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"WireGuard","wg.exe");
 string wireguard=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"WireGuard","wireguard.exe");
 /// <summary>
 /// account stays null until a saved profile loads or Join succeeds, and most handlers check for
 /// that. It holds the server's join response plus private_key and name, which are added locally.
 /// </summary>
 JavaScriptSerializer json=new JavaScriptSerializer(); Dictionary<string,object> account;
 TextBox invite=new TextBox(),deviceName=new TextBox(),port=new TextBox(),serviceName=new TextBox();
 Label status=new Label(),address=new Label(); ListView members=new ListView(); Button connect,disconnect,join;
 /// <summary>
 /// Each published port becomes two entries, one tcp and one udp. busy is the guard used by Work.
 /// </summary>
 List<Dictionary<string,object>> services=new List<Dictionary<string,object>>(); bool busy;
 Timer timer=new Timer();
 /// <summary>
 /// RSA public key in XML form, used only to verify the signature on the update manifest.
 /// </summary>
 const string UpdateKey="<RSAKeyValue><Modulus>uzswH1TcRVECSiHBHBLwAmpz7lWfmc+jzPFvQqL80uINfjpUfpLHp+HjtUws2EgEYCNRHQN37mWxltThOPP7LSQTd+FfxtQwHgZZ0wzotObZkJFJfFQeY/xW9FwoHDTq0YSk7+9E+g3+i+0Doia6MN3exb0zIf2ln0FW4QjYNHMt1vDDdHHks6BL9UyfCNOiAmUrLdDCjwXiqTf5/g+4rGWNcMO9hhXJikLxbBCrE7QLQmV4JsM+ftfK/huzHHlR/90mwrohu1sOFyFX4D8bV6VTY+T4FUmVgCwb9PMnR0f7ie5sWbdvhy/5TNGMs1l1ZlgHkBWG176VljespBuyq3yRvTGcwQ9id5tFPeV/Dz5hqflW+gDIcpjdgEmrShWfp1rDfbz6IsXfGECr3hjKG4vyUwxJN42CiM0UGT0msGxLrPq8twqoT6COe2SL5kNerNcb3SjLRRx/uU3iTcCHrW0Ls55Uzv/p01Uu3tJPBb3NU4tEeGAMsX3t/OkBwyJx</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 Timer updater=new Timer(); bool updateBusy;
 public LANBridge(){Text="LANBridge · сеть для своих";Size=new Size(860,650);MinimumSize=new Size(860,650);
  StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(20,10,15);ForeColor=Color.White;
  Font=new Font("Segoe UI",10);AutoScaleMode=AutoScaleMode.Dpi;Directory.CreateDirectory(home);ProtectDirectory();
  Controls.Add(new Label{Text="LANBridge",Font=new Font("Segoe UI",28,FontStyle.Bold),Location=new Point(28,18),AutoSize=true});
  Controls.Add(new Label{Text="Общая сеть. Ваши компьютеры. Ваши сервисы.",Location=new Point(32,78),AutoSize=true,ForeColor=Color.Silver});
  Controls.Add(new Label{Text="Имя компьютера",Location=new Point(32,100),AutoSize=true,ForeColor=Color.Silver});
  Controls.Add(new Label{Text="Одноразовое приглашение",Location=new Point(254,100),AutoSize=true,ForeColor=Color.Silver});
  deviceName.Text=Environment.MachineName;deviceName.SetBounds(32,120,210,30);invite.SetBounds(254,120,340,30);invite.Text="";Controls.Add(deviceName);Controls.Add(invite);
  join=ButtonAt("Войти по приглашению",606,118,205);join.Click+=async(s,e)=>{await Work(Join);};
  address.SetBounds(32,165,780,32);address.Font=new Font(Font.FontFamily,14,FontStyle.Bold);address.Text="Вы ещё не подключены";Controls.Add(address);
  connect=ButtonAt("Подключить",32,210,150);connect.Click+=async(s,e)=>{await Work(Connect);};
  // Removes only the tunnel service and keeps the profile, so Connect can reinstall it later.
  // Failure is allowed, so disconnecting with no service installed does not raise an error.
  disconnect=ButtonAt("Отключить",194,210,150);disconnect.Click+=async(s,e)=>{await Work(delegate(){Run(wireguard,"/uninstalltunnelservice LANBridge",null,true);});};
  var copy=ButtonAt("Копировать мой IP",356,210,180);copy.Click+=delegate{if(account!=null)Clipboard.SetText((string)account["ip"]);};
  members.SetBounds(32,265,780,190);members.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;members.View=View.Details;members.FullRowSelect=true;
  members.Columns.Add("Участник",210);members.Columns.Add("Адрес / сервис",230);members.Columns.Add("Состояние",130);members.Columns.Add("Протокол",90);
  members.DoubleClick+=delegate{if(members.SelectedItems.Count>0)Clipboard.SetText(members.SelectedItems[0].SubItems[1].Text);};Controls.Add(members);
  serviceName.SetBounds(32,478,280,28);serviceName.Text="Игровой сервер";port.SetBounds(324,478,95,28);port.Text="27015";
  Controls.Add(serviceName);Controls.Add(port);var pub=ButtonAt("Опубликовать TCP/UDP",431,476,225);pub.Click+=async(s,e)=>{
   // Publishing replaces the list instead of appending to it, so only one service is advertised at
   // a time. For example, port 27015 yields a tcp entry and a udp entry, both with the trimmed
   // name.
   int p;if(!int.TryParse(port.Text,out p)||p<1||p>65535){MessageBox.Show("Порт: 1–65535");return;}string n=serviceName.Text.Trim();var list=new List<Dictionary<string,object>>();
   foreach(string prot in new string[]{"tcp","udp"})list.Add(new Dictionary<string,object>{{"name",n},{"port",p},{"protocol",prot}});services=list;
   // The list is saved before the refresh, but RefreshState sends it to the server only while the
   // tunnel is running.
   SaveServices();await Work(RefreshState);};
  var remove=ButtonAt("Убрать",666,476,145);remove.Click+=async(s,e)=>{services=new List<Dictionary<string,object>>();SaveServices();await Work(RefreshState);};
  status.SetBounds(32,524,780,48);status.Text="Приглашение выдаёт администратор на portal.lanroom.example. Двойной щелчок копирует адрес.";Controls.Add(status);
  // Ticks are skipped while another action runs or before an account exists.
  timer.Interval=15000;timer.Tick+=async(s,e)=>{if(!busy&&account!=null)await Work(RefreshState);};timer.Start();
  updater.Interval=60*60*1000;updater.Tick+=async(s,e)=>await Update(false);updater.Start();
  var updateButton=ButtonAt("Обновления",630,30,180);updateButton.Click+=async(s,e)=>await Update(true);
  var move=ButtonAt("Сменить комнату",438,30,180);move.Click+=async(s,e)=>{if(account==null)return;
   if(MessageBox.Show("Выйти из комнаты и отозвать доступ этого ПК? Для повторного входа понадобится новое приглашение.","LANBridge",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
   await Work(LeaveRoom);};
  foreach(Control c in Controls)if(c is TextBox){c.BackColor=Color.FromArgb(43,22,31);c.ForeColor=Color.White;((TextBox)c).BorderStyle=BorderStyle.FixedSingle;}
  members.BackColor=Color.FromArgb(31,17,24);members.ForeColor=Color.FromArgb(245,231,236);members.BorderStyle=BorderStyle.FixedSingle;members.GridLines=false;
  // Loads the profile after the window is visible. Any read, decrypt or parse failure shows a
  // status message. The silent update check runs either way.
  Shown+=async(s,e)=>{try{if(File.Exists(Path.Combine(home,"account.dat"))){account=json.Deserialize<Dictionary<string,object>>(LoadProtected("account.dat"));
    deviceName.Text=(string)account["name"];address.Text="Ваш IP: "+account["ip"];if(File.Exists(Path.Combine(home,"services.dat")))services=json.Deserialize<List<Dictionary<string,object>>>(LoadProtected("services.dat"));
    await Work(RefreshState);}}catch{status.Text="Не удалось прочитать локальный профиль.";}await Update(false);};
 }
 Button ButtonAt(string text,int x,int y,int w){Button b=new Button{Text=text,FlatStyle=FlatStyle.Flat,
  BackColor=Color.FromArgb(92,24,43),ForeColor=Color.White};b.SetBounds(x,y,w,36);Controls.Add(b);return b;}
 /// <summary>
 /// Removes inherited entries and grants full control, inherited by files and subfolders, to the
 /// current user and the well-known LocalSystem SID. A failure here is ignored.
 /// </summary>
 void ProtectDirectory(){Run("icacls.exe","\""+home+"\" /inheritance:r /grant:r \""+System.Security.Principal.WindowsIdentity.GetCurrent().Name+":(OI)(CI)F\" \"*S-1-5-18:(OI)(CI)F\"",null,true);}
 /// <summary>
 /// Stdout and stderr are read asynchronously before waiting, so a child that fills a pipe cannot
 /// stall. Stdin is always closed, so tools like wg pubkey see end of input. After 45 seconds the
 /// child is killed and an exception is thrown. A nonzero exit throws with stderr unless
 /// allowFailure is set. Returns trimmed stdout.
 /// </summary>
 string Run(string file,string args,string input,bool allowFailure){using(Process process=new Process()){process.StartInfo=new ProcessStartInfo(file,args){UseShellExecute=false,
  CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true};
  process.Start();var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();if(input!=null)process.StandardInput.Write(input);
  process.StandardInput.Close();if(!process.WaitForExit(45000)){process.Kill();throw new Exception("Превышено время ожидания");}
  string result=output.Result,err=error.Result;if(process.ExitCode!=0&&!allowFailure)throw new Exception(Path.GetFileName(file)+": "+err);return result.Trim();}}
 /// <summary>
 /// CurrentUser scope means these files decrypt only under the same Windows account. LoadProtected
 /// reverses this step.
 /// </summary>
 void Save(string name,string text){File.WriteAllBytes(Path.Combine(home,name),ProtectedData.Protect(Encoding.UTF8.GetBytes(text),null,DataProtectionScope.CurrentUser));}
 string LoadProtected(string name){return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(home,name)),null,DataProtectionScope.CurrentUser));}
 void SaveServices(){Save("services.dat",json.Serialize(services));}
 /// <summary>
 /// Sends a GET when data is null and otherwise POSTs data as JSON. The bearer token is omitted
 /// when null, as during join. For an HTTP error with a body, the body's "error" field becomes the
 /// exception message. Other failures are rethrown unchanged.
 /// </summary>
 Dictionary<string,object> Api(string path,object data,string token){HttpWebRequest request=(HttpWebRequest)WebRequest.Create(Origin+"/api"+path);
  request.Method=data==null?"GET":"POST";request.Timeout=20000;if(token!=null)request.Headers["Authorization"]="Bearer "+token;
  if(data!=null){request.ContentType="application/json";var body=Encoding.UTF8.GetBytes(json.Serialize(data));using(var stream=request.GetRequestStream())stream.Write(body,0,body.Length);}
  try{using(var response=request.GetResponse()){using(var reader=new StreamReader(response.GetResponseStream()))return json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());}}
  catch(WebException error){if(error.Response!=null){using(var reader=new StreamReader(error.Response.GetResponseStream())){var response=json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());throw new Exception((string)response["error"]);}}throw;}
 }
 /// <summary>
 /// A call made while busy returns at once, so a second click is dropped rather than queued. Any
 /// exception from the action ends up as status text, and the buttons are always re-enabled.
 /// </summary>
 async System.Threading.Tasks.Task Work(Action action){if(busy)return;busy=true;join.Enabled=connect.Enabled=disconnect.Enabled=false;status.Text="Выполняется…";
  try{await System.Threading.Tasks.Task.Run(action);status.Text="Готово · "+DateTime.Now.ToShortTimeString();}catch(Exception e){status.Text=e.Message;}
  finally{join.Enabled=connect.Enabled=disconnect.Enabled=true;busy=false;}}
 /// <summary>
 /// Invoke blocks the pool thread until the delegate finishes on the UI thread, so values captured
 /// inside it can be read right after the call.
 /// </summary>
 void UI(Action action){Invoke(action);}
 void EnsureWG(){if(File.Exists(wg)&&File.Exists(wireguard))return;throw new Exception("Установите WireGuard с wireguard.com/install, затем нажмите Подключить. Установщик включён в ZIP.");}
 /// <summary>
 /// Reads the inputs on the UI thread, generates keys, registers with the server, saves the profile
 /// and then connects within the same Work call.
 /// </summary>
 void Join(){EnsureWG();string code="",name="";UI(delegate{code=invite.Text.Trim();name=deviceName.Text.Trim();});
  // The trimmed invite must be at least 16 characters, and the name must be 1 to 48 characters.
  if(code.Length<16||name.Length<1||name.Length>48)throw new Exception("Введите имя ПК и приглашение");
  if(account!=null)throw new Exception("ПК уже зарегистрирован. Для новой комнаты сначала отзовите устройство у администратора и удалите локальный профиль.");
  // The private key from genkey is piped into pubkey on stdin. Only the public key goes to the
  // server.
  string privateKey=Run(wg,"genkey",null,false),publicKey=Run(wg,"pubkey",privateKey+"\n",false);
  var data=Api("/join",new{invite=code,name,public_key=publicKey},null);
  // The private key is added only to the locally encrypted profile, never to the request.
  data["private_key"]=privateKey;data["name"]=name;account=data;Save("account.dat",json.Serialize(data));UI(delegate{invite.Clear();address.Text="Ваш IP: "+data["ip"];});Connect();}
 /// <summary>
 /// If the server call throws, nothing local is removed, because the exception leaves before the
 /// cleanup steps.
 /// </summary>
 void LeaveRoom(){Api("/leave",new{},(string)account["token"]);Run(wireguard,"/uninstalltunnelservice LANBridge",null,true);
  Run("netsh.exe","advfirewall firewall delete rule name=\"LANBridge peers\"",null,true);
  foreach(string f in new string[]{"account.dat","services.dat","LANBridge.conf"}){string p=Path.Combine(home,f);if(File.Exists(p))File.Delete(p);}
  account=null;services.Clear();UI(delegate{members.Items.Clear();address.Text="Вы ещё не подключены";});}
 void Connect(){EnsureWG();if(account==null)throw new Exception("Сначала войдите по приглашению");
  if(!System.Text.RegularExpressions.Regex.IsMatch(account["ip"]+" "+account["subnet"],"^[0-9A-Fa-f.:/, ]+$"))throw new Exception("Неверный адрес сети");
  // The old tunnel is removed first so reinstalling the same tunnel name does not collide.
  Run(wireguard,"/uninstalltunnelservice LANBridge",null,true);
  // The tunnel takes its name from the file name LANBridge.conf, which is why RefreshState looks
  // for the service WireGuardTunnel$LANBridge. AllowedIPs routes only the room subnet through the
  // tunnel.
  string conf="[Interface]\nPrivateKey = "+account["private_key"]+"\nAddress = "+account["ip"]+"/32\nMTU = 1380\n"+
   "[Peer]\nPublicKey = "+account["server_key"]+"\nAllowedIPs = "+account["subnet"]+"\nEndpoint = "+account["endpoint"]+"\nPersistentKeepalive = 25\n";
  // Written as UTF-8 without a byte order mark.
  string path=Path.Combine(home,"LANBridge.conf");File.WriteAllText(path,conf,new UTF8Encoding(false));
  Run(wireguard,"/installtunnelservice \""+path+"\"",null,false);
  // The rule is deleted before it is added so repeated connects do not pile up duplicate rules.
  // Only the add is allowed to fail the connect.
  Run("netsh.exe","advfirewall firewall delete rule name=\"LANBridge peers\"",null,true);
  Run("netsh.exe","advfirewall firewall add rule name=\"LANBridge peers\" dir=in action=allow localip="+account["ip"]+" remoteip="+account["subnet"]+" profile=any",null,false);
  RefreshState();}
 /// <summary>
 /// If the service is missing, the lookup throws, the error is swallowed and the tunnel counts as
 /// inactive. While inactive, the state call is a plain GET, so published services are not
 /// advertised.
 /// </summary>
 void RefreshState(){if(account==null)return;bool active=false;try{using(var service=new ServiceController("WireGuardTunnel$LANBridge"))active=service.Status==ServiceControllerStatus.Running;}catch{}
  var state=Api("/state",active?new{services=services}:null,(string)account["token"]);
  UI(delegate{address.Text="Ваш IP: "+account["ip"]+"  ·  "+state["room"]+(active?"  ·  туннель включён":"  ·  туннель выключен");members.Items.Clear();
   // Adds one row per device, then one indented row per service showing ip:port, each with the
   // device's online text.
   foreach(Dictionary<string,object> device in (System.Collections.IList)state["devices"]){string st=(bool)device["online"]?"Клиент активен":"Не в сети";
    members.Items.Add(new ListViewItem(new string[]{(string)device["name"],(string)device["ip"],st,"—"}));
    foreach(Dictionary<string,object> s in (System.Collections.IList)device["services"])members.Items.Add(new ListViewItem(new string[]{" ↳ "+s["name"],device["ip"]+":"+s["port"],st,(string)s["protocol"]}));}});}
 /// <summary>
 /// updateBusy keeps the hourly and manual checks from overlapping. Errors are shown only on a
 /// manual check.
 /// </summary>
 async System.Threading.Tasks.Task Update(bool manual){if(updateBusy)return;updateBusy=true;try{
   var info=await System.Threading.Tasks.Task.Run(delegate{using(var client=new WebClient())return json.Deserialize<Dictionary<string,object>>(client.DownloadString(Origin+"/downloads/latest.json"));});
   byte[] payload=Convert.FromBase64String((string)info["payload"]);
   // The signature over the raw payload is checked with SHA-256 and the embedded key before any
   // manifest field is trusted.
   using(RSACryptoServiceProvider verifier=new RSACryptoServiceProvider()){verifier.FromXmlString(UpdateKey);
    if(!verifier.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String((string)info["signature"])))throw new Exception("Неверная подпись обновления");}
   var m=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));string version=(string)m["version"];
   // For example, a manifest version of 0.2.0 against 0.1.0 continues, while 0.1.0 stops here.
   if(new Version(version)<=new Version(Version)){if(manual)MessageBox.Show("Установлена актуальная версия "+Version);return;}
   // Requires exactly three numeric parts before the version goes into a file path and a URL.
   if(!System.Text.RegularExpressions.Regex.IsMatch(version,"^\\d+\\.\\d+\\.\\d+$"))throw new Exception("Неверная версия");
   string next=Path.Combine(home,"LANBridge-"+version+".exe");await System.Threading.Tasks.Task.Run(delegate{
     using(var client=new WebClient())client.DownloadFile(Origin+"/downloads/LANBridge-"+version+".exe",next);
     // The file's SHA-256 is formatted as lowercase hex without dashes to match the manifest's
     // sha256 string. On a mismatch the file is deleted.
     using(var sha=SHA256.Create()){string actual=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(next))).Replace("-","").ToLowerInvariant();
      if(actual!=(string)m["sha256"]){File.Delete(next);throw new Exception("Контрольная сумма обновления не совпала");}}
   });
   MessageBox.Show("Проверенное обновление "+version+" загружено. Сейчас приложение перезапустится. Туннель продолжит работать.");
   // The tunnel runs as a separate Windows service, so exiting the app leaves it running.
   Process.Start(new ProcessStartInfo(next){UseShellExecute=true});Application.Exit();
  }catch(Exception e){if(manual)MessageBox.Show("Обновление: "+e.Message);} finally{updateBusy=false;}}
 /// <summary>
 /// Forces TLS 1.2 for the HttpWebRequest and WebClient calls made by the app.
 /// </summary>
 [STAThread] static void Main(){System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;Application.EnableVisualStyles();Application.Run(new LANBridge());}
}
