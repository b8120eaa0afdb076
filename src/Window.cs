/*
 * Runs a Windows Forms launcher window that reads the local install state, asks the server for the
 * latest release, and lets the user install, update, play, roll back or change language. Check and
 * Install share the busy flag and a per-operation CancellationTokenSource. Each sets them, calls
 * RefreshInstalled to disable the controls, and clears them in finally before refreshing again.
 * RefreshInstalled re-reads state from disk every time, so any change to state must be saved with
 * Engine.WriteState before it runs. When the window is first shown it refreshes and then runs
 * Check.
 */
using System;
using L = NeotrieDistribution.Localization;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NeotrieDistribution {
public class Window:Form {
 Label status=new Label(),installed=new Label(),title=new Label();
 TextBox notes=new TextBox();
 Button update=new Button(),play=new Button(),check=new Button(),rollback=new Button(),cancel=new Button();
 ProgressBar bar=new ProgressBar();
 ComboBox language=L.Picker();
 /// <summary>
 /// remote stays null until a fetch succeeds with a compatible launcher version, and while it is
 /// null the update button stays disabled. cts is non-null only while Check or Install runs, and
 /// the cancel button and FormClosing act on it.
 /// </summary>
 State state; Release remote; bool busy; CancellationTokenSource cts;

 public Window(){
  Text=L.ProductName;
  ClientSize=new Size(650,405);MinimumSize=new Size(666,444);
  StartPosition=FormStartPosition.CenterScreen;
  Font=new Font("Segoe UI",10F);BackColor=Color.FromArgb(245,248,252);
  title.Text=L.ProductName;title.Font=new Font("Segoe UI",19F,FontStyle.Bold);
  title.ForeColor=Color.FromArgb(23,62,99);title.Bounds=new Rectangle(94,25,370,45);Branding.Apply(this,new Rectangle(28,16,58,58));
  language.SetBounds(475,38,145,28);
  installed.SetBounds(30,82,590,25);status.SetBounds(30,118,590,45);
  notes.SetBounds(30,170,590,105);notes.Multiline=true;notes.ReadOnly=true;notes.ScrollBars=ScrollBars.Vertical;notes.BackColor=Color.White;
  bar.SetBounds(30,289,590,12);
  update.SetBounds(30,322,165,36);update.Text=L.T("Instalar Neotrie");
  play.SetBounds(208,322,110,36);play.Text=L.T("Jugar");
  check.SetBounds(330,322,130,36);check.Text=L.T("Comprobar");
  rollback.SetBounds(30,367,225,26);rollback.Text=L.T("Volver a la versión anterior");rollback.FlatStyle=FlatStyle.Flat;
  cancel.SetBounds(475,322,145,36);cancel.Text=L.T("Cancelar descarga");cancel.Enabled=false;
  Controls.AddRange(new Control[]{title,installed,status,notes,bar,update,play,check,rollback,cancel});Controls.Add(language);
  var licence=new LinkLabel(){Text="Licencia / Licence",Bounds=new Rectangle(300,371,160,24)};
  var privacyLink=new LinkLabel(){Text="Privacidad / Privacy",Bounds=new Rectangle(465,371,165,24)};
  licence.LinkClicked+=(s,e)=>Legal.Show(this,false);privacyLink.LinkClicked+=(s,e)=>Legal.Show(this,true);Controls.Add(licence);Controls.Add(privacyLink);
  // Index 0 selects "es" and any other index selects "en". A failed save only shows a message, and
  // the new language still applies for this session.
  language.SelectedIndexChanged+=(s,e)=>{L.Language=language.SelectedIndex==0?"es":"en";try{L.Save();}catch{MessageBox.Show(L.T("No se pudo guardar el idioma."));}ApplyLanguage();ShowAvailability();};
  update.Click+=async(s,e)=>{await Install();};
  check.Click+=async(s,e)=>{await Check();};
  // The executable starts with its own folder as the working directory, and the click is refused
  // while Engine.Running reports an open instance.
  play.Click+=(s,e)=>{try{if(Engine.Running()) throw new Exception(L.T("Neotrie ya está abierto."));string exe=Engine.Plain(Engine.Exe(Engine.Root,state.current));Process.Start(new ProcessStartInfo(exe){WorkingDirectory=Path.GetDirectoryName(exe),UseShellExecute=true});}catch(Exception ex){Error(ex);}};
  cancel.Click+=(s,e)=>{if(cts!=null)cts.Cancel();};
  // Because current and previous are swapped, a second rollback returns to the newer version. The
  // swap is saved before RefreshInstalled because that method reloads state from disk and would
  // otherwise discard it.
  rollback.Click+=(s,e)=>{try{if(Engine.Running()) throw new Exception(L.T("Cierra Neotrie antes de cambiar la versión."));if(MessageBox.Show(L.T("¿Activar la versión anterior? Tus documentos y preferencias se conservarán."),"Neotrie",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;var tmp=state.current;state.current=state.previous;state.previous=tmp;Engine.WriteState(Engine.Root,state);RefreshInstalled();status.Text=L.T("Versión anterior restaurada.");}catch(Exception ex){Error(ex);}};
  Shown+=async(s,e)=>{RefreshInstalled();await Check();};
  // Closing is blocked while an operation runs and requests cancellation instead, so the user must
  // close again once busy is cleared.
  FormClosing+=(s,e)=>{if(busy){e.Cancel=true;if(cts!=null)cts.Cancel();status.Text=L.T("Cancelando… Espera a que termine la operación.");}};
 }
 void Error(Exception ex){status.Text=ex.Message;MessageBox.Show(this,ex.Message,"Neotrie",MessageBoxButtons.OK,MessageBoxIcon.Asterisk);}
 /// <summary>
 /// update.Text is not set here because RefreshInstalled chooses between the install and update
 /// wording.
 /// </summary>
 void ApplyLanguage(){Text=L.ProductName;title.Text=L.ProductName;play.Text=L.T("Jugar");check.Text=L.T("Comprobar");rollback.Text=L.T("Volver a la versión anterior");cancel.Text=L.T("Cancelar descarga");RefreshInstalled();}
 void ShowAvailability()
 {
  // When no release is known, the release notes keep their previous text.
  if(remote==null){status.Text=state.current==null?L.T("No se puede consultar el servidor. Reinténtalo cuando esté disponible."):L.T("No se puede comprobar la actualización. Puedes jugar con la versión instalada.");return;}
  notes.Text=L.Language=="en"&&!String.IsNullOrEmpty(remote.notesEn)?remote.notesEn:remote.notes??"";
  status.Text=state.current==null?L.T("Disponible: ")+remote.version+L.T(". Pulsa Instalar Neotrie."):(Engine.Newer(remote,state.current.release)?L.T("Hay una nueva actualización: ")+remote.version+" · build "+remote.build:L.T("Tienes la última versión disponible."));
 }
 void RefreshInstalled()
 {
  state=Engine.ReadState(Engine.Root);
  installed.Text=state.current==null?L.T("Neotrie todavía no está instalado."):L.T("Instalada: ")+state.current.release.version+" · build "+state.current.release.build;
  // Rollback is offered only when the previous version's executable still exists on disk.
  play.Enabled=!busy&&state.current!=null;rollback.Enabled=!busy&&state.previous!=null&&File.Exists(Engine.Exe(Engine.Root,state.previous));
  update.Text=state.current==null?L.T("Instalar Neotrie"):L.T("Actualizar");
  // Update is enabled for a fresh install, or when Engine.Newer rates the remote release above the
  // installed one.
  update.Enabled=!busy&&remote!=null&&(state.current==null||Engine.Newer(remote,state.current.release));
  check.Enabled=!busy;cancel.Enabled=busy;language.Enabled=!busy;
 }
 async Task Check()
 {
  busy=true;cts=new CancellationTokenSource();RefreshInstalled();status.Text=L.T("Buscando actualizaciones…");
  // Cancelling during the fetch ends in the generic catch below, which clears remote just as a
  // network failure would.
  try{remote=await Engine.Fetch(cts.Token);
      if(new Version(remote.minLauncherVersion)>System.Reflection.Assembly.GetExecutingAssembly().GetName().Version){remote=null;status.Text=L.T("Descarga el nuevo instalador desde la web de Neotrie para continuar.");return;}
      notes.Text=L.Language=="en"&&!String.IsNullOrEmpty(remote.notesEn)?remote.notesEn:remote.notes??"";
      status.Text=state.current==null?L.T("Disponible: ")+remote.version+L.T(". Pulsa Instalar Neotrie."):(Engine.Newer(remote,state.current.release)?L.T("Hay una nueva actualización: ")+remote.version+" · build "+remote.build:L.T("Tienes la última versión disponible."));}
  catch{remote=null;status.Text=state.current==null?L.T("No se puede consultar el servidor. Reinténtalo cuando esté disponible."):L.T("No se puede comprobar la actualización. Puedes jugar con la versión instalada.");}
  finally{busy=false;cts.Dispose();cts=null;RefreshInstalled();}
 }
 async Task Install()
 {
  // Install does nothing when no release has been fetched.
  if(remote==null)return;string zip=null;
  busy=true;cts=new CancellationTokenSource();RefreshInstalled();
  try{if(Engine.Running())throw new Exception(L.T("Cierra Neotrie antes de instalar la actualización."));
   DriveInfo d=new DriveInfo(Path.GetPathRoot(Engine.Root));
   // The drive must hold the download, the unpacked files and a 200 MB margin. A 500 MB archive
   // that unpacks to 1500 MB needs 2200 MB free on the drive of Engine.Root.
   if(d.AvailableFreeSpace<remote.size+remote.unpackedSize+200L*1024*1024)throw new Exception(L.T("No hay espacio suficiente para descargar y preparar la actualización."));
   // A GUID in "N" format gives a unique 32-hex-digit name, so a leftover partial file never
   // clashes with a new download.
   string downloads=Path.Combine(Engine.Root,"downloads");Directory.CreateDirectory(downloads);zip=Path.Combine(downloads,Guid.NewGuid().ToString("N")+".zip.part");
   // Progress<int> is created on the UI thread, so ReportProgress is posted back to that thread
   // and can update controls.
   Progress<int> p=new Progress<int>(ReportProgress);await Engine.Download(remote.url,zip,remote.size,p,cts.Token);
   // Unpacking runs on the thread pool so the window stays responsive, and it still honours
   // cancellation through the same token.
   status.Text=L.T("Verificando y preparando la instalación…");state=await Task.Run(delegate{return Engine.InstallZip(Engine.Root,zip,remote,cts.Token);});
   status.Text=L.T("Neotrie está listo. Pulsa Jugar.");Program.Register(state.current.release.version);
  }
  catch(OperationCanceledException){status.Text=L.T("Operación cancelada. La versión instalada se conserva.");}
  catch(Exception ex){Error(ex);}
  finally{if(zip!=null&&File.Exists(zip))try{File.Delete(zip);}catch{}
   // By this point the partial download has been deleted, with errors ignored, whatever the
   // outcome. busy is cleared before RefreshInstalled so the buttons come back.
   busy=false;cts.Dispose();cts=null;bar.Value=0;RefreshInstalled();}
 }
 /// <summary>
 /// p must lie within the bar's range, which is 0 to 100 by default.
 /// </summary>
 void ReportProgress(int p){bar.Value=p;status.Text=L.T("Descargando Neotrie… ")+p+" %";}
}
}
