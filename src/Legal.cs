/*
 * Reads the licence and privacy texts embedded in the assembly in Spanish or English, shows one of
 * them in a modal read-only window, and stores local copies of all four texts with an acceptance
 * receipt. Read is the single source used by Show and SaveAcceptance. The language comes from the
 * shared Localization setting at call time. A second class loads the embedded icon and logo into a
 * form and ties their lifetime to that form.
 */
using System;
using L = NeotrieDistribution.Localization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace NeotrieDistribution {
public static class Legal {
 public const string Version = "2026-11-16";
 public static string Label(bool privacy){return L.Language=="es"?(privacy?"Privacidad":"Condiciones de licencia"):(privacy?"Privacy notice":"Licence terms");}
 /// <summary>
 /// Any language other than "es" selects the English text. A missing resource throws
 /// InvalidOperationException rather than returning empty text.
 /// </summary>
 public static string Read(bool privacy,string language){ string resource=privacy?(language=="es"?"privacidad-es":"privacy-en"):(language=="es"?"licencia-es":"licence-en"); using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Neotrie.Legal."+resource+".txt")) { if(stream==null)throw new InvalidOperationException("Missing legal document: "+resource); using(StreamReader reader=new StreamReader(stream,Encoding.UTF8))return reader.ReadToEnd(); } }
 /// <summary>
 /// Line endings are first collapsed to LF and then expanded to Environment.NewLine, so mixed CRLF
 /// and LF input ends up uniform for the multiline TextBox. Marking the button as CancelButton lets
 /// Escape close the dialog as well.
 /// </summary>
 public static void Show(IWin32Window owner,bool privacy){using(Form form=new Form{Text=Label(privacy),Size=new System.Drawing.Size(780,620),MinimumSize=new System.Drawing.Size(520,380),StartPosition=FormStartPosition.CenterParent,Font=new System.Drawing.Font("Segoe UI",10F)}){TextBox text=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Text=Read(privacy,L.Language).Replace("\r\n","\n").Replace("\n",Environment.NewLine)};Button close=new Button{Text=L.Language=="es"?"Cerrar":"Close",Dock=DockStyle.Bottom,Height=38,DialogResult=DialogResult.Cancel};form.Controls.Add(text);form.Controls.Add(close);form.CancelButton=close;form.ShowDialog(owner);}}
 /// <summary>
 /// Existing files are overwritten. Both languages are always saved. The receipt's hash covers only
 /// the licence in the current language, as lowercase hex without dashes.
 /// </summary>
 public static void SaveAcceptance(string root){string legal=Path.Combine(root,"legal");Directory.CreateDirectory(legal);foreach(string language in new[]{"es","en"}){File.WriteAllText(Path.Combine(legal,"licence-"+language+".txt"),Read(false,language),Encoding.UTF8);File.WriteAllText(Path.Combine(legal,"privacy-"+language+".txt"),Read(true,language),Encoding.UTF8);}using(SHA256 sha=SHA256.Create()){string hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Read(false,L.Language)))).Replace("-","").ToLowerInvariant();File.WriteAllText(Path.Combine(legal,"acceptance.json"),Engine.Json.Serialize(new{Version,AcceptedAt=DateTime.UtcNow.ToString("o"),Language=L.Language,LicenceSha256=hash}),Encoding.UTF8);}}
}
/// <summary>
/// The icon is cloned and the PNG is copied into a new Bitmap so the resource streams can be closed
/// right away. The Disposed handler then frees both copies with the form.
/// </summary>
static class Branding{internal static void Apply(Form form,System.Drawing.Rectangle bounds){System.Drawing.Image owned;using(Stream iconStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Neotrie.Branding.ico"))using(var icon=new System.Drawing.Icon(iconStream))form.Icon=(System.Drawing.Icon)icon.Clone();using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Neotrie.Branding.png"))using(System.Drawing.Image source=System.Drawing.Image.FromStream(stream))owned=new System.Drawing.Bitmap(source);var logo=new PictureBox{Name="brandLogo",Image=owned,SizeMode=PictureBoxSizeMode.Zoom,Bounds=bounds,BackColor=System.Drawing.Color.Transparent,TabStop=false};form.Controls.Add(logo);form.Disposed+=delegate{owned.Dispose();if(form.Icon!=null)form.Icon.Dispose();};}}
}
