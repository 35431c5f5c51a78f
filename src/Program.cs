/*
 * Starts either a headless engine run or a single per-user UI, and a second UI launch broadcasts a
 * registered show message and exits. Error turns exceptions into Russian user messages with keys
 * masked.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace DordeVia {
 static class Program {
  public const string Version = "0.1.20";
  public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
  public static bool Smoke = false, TraySmoke = false;
  [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int RegisterWindowMessage(string name);
  [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
  public static int ShowMessage;

  [STAThread]
  static void Main(string[] args){
   // Engine mode returns before visual styles, the mutex or the show message are set up.
   if(args.Length==3 && args[0]=="--engine"){ Engine.Run(args[1],args[2]); return; }
   TraySmoke = args.Length==1 && args[0]=="--smoke-tray";
   Smoke = TraySmoke || (args.Length==1 && args[0]=="--smoke-ui");
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   bool created;
   // The smoke suffix gives test runs their own mutex and message, so they don't clash with a
   // normal instance.
   string id = (Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsIdentity.GetCurrent().User.Value : Environment.UserName) + (Smoke ? "-smoke" : "");
   ShowMessage = RegisterWindowMessage("DORDEVIA_SHOW_" + id);
   using(new Mutex(true, "Local\\DordeVia-" + id, out created)){
    // 0xffff is HWND_BROADCAST, so the show message goes to every top-level window.
    if(!created){ PostMessage(new IntPtr(0xffff), ShowMessage, IntPtr.Zero, IntPtr.Zero); return; }
    Application.Run(new MainForm());
   }
  }

  public static string Error(Exception ex){
   if(ex is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode==1223) return "Разрешение Windows отменено. Для VPN необходимо подтвердить системный запрос.";
   return "Не удалось выполнить действие. " + Regex.Replace(ex.Message, @"[0-9a-fA-F]{8}-[0-9a-fA-F-]{27,}|vless://\S+", "[ключ скрыт]");
  }
 }
}
