using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
[assembly:CollectionBehavior(DisableTestParallelization=true)]
/// <summary>
/// A fresh stubs/portal.py with known invites; its request log is kept.
/// </summary>
class Portal:IDisposable{
 public StringBuilder Log=new StringBuilder();Process process;
 public Portal(){process=new Process{StartInfo=new ProcessStartInfo("python3","portal.py \"Своя сеть\" INVITE-A-0123456789 INVITE-B-0123456789 INVITE-C-0123456789"){
  WorkingDirectory=Window.Stubs,UseShellExecute=false,RedirectStandardError=true}};process.ErrorDataReceived+=(s,e)=>{lock(Log)Log.AppendLine(e.Data);};
  process.Start();process.BeginErrorReadLine();
  for(int i=0;;i++)try{new TcpClient("127.0.0.1",443).Close();break;}catch(SocketException)when(i<100){Thread.Sleep(100);}}
 /// <summary>The log line is written before the answer, but read here asynchronously, hence the pause.</summary>
 public string Requests{get{Thread.Sleep(300);lock(Log)return Log.ToString();}}
 /// <summary>Another PC of the room, or this one's own token.</summary>
 public Dictionary<string,object> Post(string path,object data,string token=null){using(var client=new WebClient{Encoding=Encoding.UTF8}){
  client.Headers["Content-Type"]="application/json";if(token!=null)client.Headers["Authorization"]="Bearer "+token;
  return Window.Json.Deserialize<Dictionary<string,object>>(client.UploadString("https://portal.lanroom.example/api"+path,Window.Json.Serialize(data)));}}
 public void Dispose(){process.Kill();process.WaitForExit();}
}
/// <summary>
/// The program's window, with a fresh XDG_DATA_HOME unless one is given, run from stubs/ with
/// stubs/ first on PATH. All windows share one STA thread: Mono's X11 driver hangs on a second one.
/// </summary>
class Window:IDisposable{
 public static string Stubs=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../stubs"));
 public static JavaScriptSerializer Json=new JavaScriptSerializer();
 public string Data,Home;public LANBridge Form;static Control host;
 static Window(){Environment.SetEnvironmentVariable("PATH",Stubs+":"+Environment.GetEnvironmentVariable("PATH"));}
 static void StartHost(){var ready=new ManualResetEventSlim();
  var thread=new Thread(()=>{host=new Control();host.Handle.ToString();ready.Set();Application.Run();}){IsBackground=true};thread.SetApartmentState(ApartmentState.STA);thread.Start();ready.Wait();}
 public Window(string data=null,string dir=null){Data=data??Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"lanbridge-"+Guid.NewGuid())).FullName;Home=Path.Combine(Data,"LANBridge");
  Environment.SetEnvironmentVariable("XDG_DATA_HOME",Data);Directory.SetCurrentDirectory(dir??Stubs);var shown=new ManualResetEventSlim();if(host==null)StartHost();
  host.Invoke((Action)delegate{Form=new LANBridge();Form.Shown+=delegate{shown.Set();};Form.Show();});
  Assert.True(shown.Wait(30000));Idle();}
 public T On<T>(Func<T> f){return (T)Form.Invoke(f);}
 public T Field<T>(string name){return (T)typeof(LANBridge).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(Form);}
 /// <summary>Waits until no action, update check or message box is running.</summary>
 public void Idle(){for(int i=0;i<600&&On(()=>Field<bool>("busy")||Field<bool>("updateBusy")&&Application.OpenForms.Count==1);i++)Thread.Sleep(100);}
 public void Click(string text){var button=On(()=>Form.Controls.OfType<Button>().Single(b=>b.Text==text));Idle();
  Form.BeginInvoke((Action)button.PerformClick);On(()=>0);Idle();}
 public void Join(string name="PC-1",string invite="INVITE-A-0123456789"){On(()=>Field<TextBox>("deviceName").Text=name);On(()=>Field<TextBox>("invite").Text=invite);Click("Войти по приглашению");}
 /// <summary>Closes the open message box with the given result and returns its text.</summary>
 public string Answer(DialogResult result){Form box=null;for(int i=0;i<300&&box==null;i++){Thread.Sleep(100);box=On(()=>Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f!=Form));}
  Assert.NotNull(box);string text=On(()=>(string)box.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(box));
  On(()=>box.DialogResult=result);
  // The caller goes on, and may start an action, only once the box has closed.
  for(int i=0;i<100&&On(()=>Application.OpenForms.Count>1);i++)Thread.Sleep(50);Idle();return text;}
 public string Status{get{return On(()=>Field<Label>("status").Text);}}
 public string Address{get{return On(()=>Field<Label>("address").Text);}}
 public string[] Rows{get{return On(()=>Field<ListView>("members").Items.Cast<ListViewItem>().Select(r=>string.Join("|",r.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s=>s.Text))).ToArray());}}
 public string Tunnel{get{return Path.Combine(Data,"lanbridge-stubs/tunnels/LANBridge");}}
 public string Firewall{get{return Path.Combine(Data,"lanbridge-stubs/firewall");}}
 public T Profile<T>(string file){return Json.Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(Home,file)),null,DataProtectionScope.CurrentUser)));}
 public void Dispose(){On(()=>{Form.Close();return 0;});}
}
