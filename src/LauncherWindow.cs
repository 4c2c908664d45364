/*
 * Drives the launch. Run first lets SelfUpdater.Prepare find a newer launcher and hands off to it
 * through a named event. Otherwise it takes the release lock, signals the launcher that started it
 * and makes sure an invitation is chosen. It then authenticates the signed manifest, installs or
 * repairs the game when the sequence differs or the files are rejected, and starts the game with
 * the selected invitation. Receipts are written at each stage. Failures show a message and Retry,
 * and closing the window cancels the shared stop token.
 */
using System.Diagnostics;using System.Text.Json;namespace LLHTester;
sealed class LauncherWindow:Form{
 /// <summary>
 /// Passed to SelfUpdater.Prepare as the key for launcher releases.
 /// </summary>
 const string ReleaseKey="<RSAKeyValue><Modulus>toPOHclIjfslr/zqhONL0UmTXPz5pTzmGCpbfKyNeVIEuInFxI1BC4BP9ULtBJxvrgT1NBy6U5Xq7fhqL37D9aaIwTQpLQRJ1Btug6Vv0wfwS8XmINb9jLK0s4fRK6ofIRlHfMhkIIunwWI1vL0suQdMWyXcTPx8vPxjOBX+tJrI/07UNOVqEatf3/DXGmf+s/jF6fH46kTr+UmtZwF5dFoDKnsR6jixbfUT63wUSslTMb9mLUHqez8WovkO1pG/JxL9HcVWAMPbB6xkqZfRhjPukSeXgKEZf+Z2Sh980egKRx1eiqFVEUxy7Tj5hpIIWxgi3AxKq4R+oQEqTwf/lYrwZleU/2n+ivDPhoHugj9j4WKxbCRjvIPTguX7nQAMNrl3Q6RQuguQwqrUN5GVx6SQceulRMcIjLbQj0ZChfMhvhIRaJMz+kJVwkijiRCyR3p8F0s3VQ2i7mPFCZ3+OdaS5bCkEuxq5v1pUpKxoRSR2rM5j6w3aPq/1NX9fam5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 static string Connections=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LastLegendsOfHonor","Connections");
 /// <summary>
 /// Set while the file dialog is open; Run waits for it to clear before reading the selection to
 /// launch.
 /// </summary>
 bool choosing;
 readonly Label message=new(){Dock=DockStyle.Fill,Text="Checking for a verified game update…",TextAlign=ContentAlignment.MiddleCenter,Padding=new(22)};
 readonly Button retry=new(){Text="Retry",Dock=DockStyle.Bottom,Height=42,Visible=false};
 readonly Button invitation=new(){Text="Choose / change invitation",Dock=DockStyle.Bottom,Height=42};
 /// <summary>
 /// ready is the parent's handoff token and is cleared once signaled. gate holds the lock from
 /// Updater.Lock until Run's finally block.
 /// </summary>
 readonly CancellationTokenSource stop=new();string? ready;readonly bool launcherCheck;FileStream? gate;
 /// <summary>
 /// In preview mode both buttons do nothing. FormClosing cancels stop, which also cancels every
 /// token linked to it.
 /// </summary>
 public LauncherWindow(bool preview=false,string? handoffReady=null,bool checkLauncher=false){ready=handoffReady;launcherCheck=checkLauncher;Text="Last Legends of Honor";ClientSize=new(520,222);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.Fixed3D;MaximizeBox=false;AutoScaleMode=AutoScaleMode.None;Font=new("Segoe UI",10);Controls.Add(message);Controls.Add(invitation);Controls.Add(retry);Shown+=async(_,_)=>{if(preview)await Preview();else await Run();};retry.Click+=async(_,_)=>{if(!preview)await Run();};invitation.Click+=(_,_)=>{if(!preview)ChooseInvitation();};FormClosing+=(_,_)=>stop.Cancel();}
 /// <summary>
 /// Returns true only when a file was picked and imported. Any import error shows one generic
 /// message and returns false.
 /// </summary>
 bool ChooseInvitation(){choosing=true;try{using var open=new OpenFileDialog{Title="Choose your personal LLH invitation",Filter="LLH invitation (*.llhinvite;*.json)|*.llhinvite;*.json",CheckFileExists=true,Multiselect=false};if(open.ShowDialog(this)!=DialogResult.OK)return false;InvitationStore.Import(Connections,open.FileName);invitation.Text="Change invitation (selection remembered)";return true;}catch(Exception){MessageBox.Show(this,"This invitation could not be imported. Choose your personal LLH invitation file.","Invitation",MessageBoxButtons.OK,MessageBoxIcon.Information);return false;}finally{choosing=false;}}
 /// <summary>
 /// Shows the error state, waits 350 ms, then saves a screenshot and a JSON layout receipt to a
 /// Preview folder beside the executable before closing.
 /// </summary>
 async Task Preview(){retry.Visible=true;message.Text="The update could not be verified. Your installed game, invitation and settings are preserved.";await Task.Delay(350);var output=Path.Combine(AppContext.BaseDirectory,"Preview");Directory.CreateDirectory(output);using var bitmap=new Bitmap(Width,Height);DrawToBitmap(bitmap,new(0,0,Width,Height));bitmap.Save(Path.Combine(output,"Launcher.png"));using var graphics=CreateGraphics();File.WriteAllText(Path.Combine(output,"Receipt.json"),JsonSerializer.Serialize(new{Renderer="DpiUnawareGdiScaled",dpi=(int)graphics.DpiX,clientWidth=ClientSize.Width,clientHeight=ClientSize.Height,message=message.Bounds.ToString(),retry=retry.Bounds.ToString(),messageRight=0,retryRight=0,note="logical window rendering; Windows GDI handles physical desktop scaling"}));Close();}
 /// <summary>
 /// Called from background progress callbacks, so the label is updated on the UI thread; it is
 /// skipped once the form is disposed.
 /// </summary>
 void Status(string text){if(!IsDisposed)BeginInvoke(()=>message.Text=text);}
 /// <summary>
 /// Each stage overwrites the same launcher-receipt.json, and the release fields are null when
 /// installed is null.
 /// </summary>
 static void Receipt(string root,string stage,Pointer? installed,int? child=null)=>File.WriteAllText(Path.Combine(root,"launcher-receipt.json"),JsonSerializer.Serialize(new{Schema=1,Stage=stage,Utc=DateTimeOffset.UtcNow,Version=installed?.Release.Version,Protocol=installed?.Release.Protocol,ServerRelease=installed?.Release.ServerRelease,Sha256=installed?.Release.BinarySHA256,Child=child}));
 /// <summary>
 /// A cancellation that did not come from closing means the timeout fired. IO, data and crypto
 /// errors show their own message, and anything else shows a generic one. The finally block deletes
 /// the download folder, releases the lock and re-enables the invitation button.
 /// </summary>
 async Task Run(){
  retry.Visible=false;var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LastLegendsOfHonor","TesterReleases");string? download=null;
  try{
   using(var selfTimeout=CancellationTokenSource.CreateLinkedTokenSource(stop.Token)){selfTimeout.CancelAfter(TimeSpan.FromMinutes(20));var selfReplacement=await SelfUpdater.Prepare(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LastLegendsOfHonor","LauncherReleases"),Environment.ProcessPath!,ReleaseKey,selfTimeout.Token,Status);
    // The event is created before the new launcher starts, and the child sets it through its own
    // SignalReady. Readiness is polled every 200 ms, and the wait fails if the child exits first.
    // Once acknowledged, this launcher signals its own parent, if any, and closes.
    if(selfReplacement is not null){var handoff=Guid.NewGuid().ToString("N");using var acknowledged=new EventWaitHandle(false,EventResetMode.ManualReset,"Local\\LLHLauncher-"+handoff);using var updated=Process.Start(new ProcessStartInfo(selfReplacement,"--handoff-ready="+handoff+(launcherCheck?" --launcher-check":"")){WorkingDirectory=Path.GetDirectoryName(selfReplacement)!,UseShellExecute=false})??throw new IOException("The updated launcher could not start.");Status("Opening the verified updated launcher…");while(!acknowledged.WaitOne(0)){if(updated.HasExited)throw new IOException("The updated launcher closed before confirming readiness. Select Retry.");await Task.Delay(200,stop.Token);}SignalReady();Close();return;}}
   // Check mode with no newer launcher records this executable's hash and sequence in
   // verification.json, then exits without touching the game.
   if(launcherCheck){SignalReady();File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LastLegendsOfHonor","LauncherReleases","verification.json"),JsonSerializer.Serialize(new{Ok=true,ReleaseSequence=SelfUpdater.Sequence,Path=Environment.ProcessPath,Sha256=Updater.Hash(Environment.ProcessPath!),Version=0,Utc=DateTimeOffset.UtcNow}));Close();return;}
   try{gate=Updater.Lock(root);}catch(IOException){throw new IOException("The game or updater is already open. Close it before starting another copy.");}
   // The parent is signaled only after this instance holds the lock.
   SignalReady();
   // No download folder exists yet here, so nothing needs cleaning up.
   if(InvitationStore.Selected(Connections)is null&&!ChooseInvitation()){message.Text="Choose your invitation, then select Retry to open the game.";retry.Visible=true;return;}
   download=Path.Combine(root,".download-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(download);
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);timeout.CancelAfter(TimeSpan.FromMinutes(30));Status("Checking the signed release and server requirement…");
   var manifest=Path.Combine(download,"release.json");var sig=manifest+".sig";await Updater.Download(ReleaseTrust.ManifestUrl,manifest,65536L,timeout.Token);await Updater.Download(ReleaseTrust.ManifestUrl+".sig",sig,8192L,timeout.Token);
   Release release=Updater.Authenticate(await File.ReadAllBytesAsync(manifest,timeout.Token),await File.ReadAllTextAsync(sig,timeout.Token),ReleaseTrust.PublicKeyXml);Pointer? current=Updater.Current(root);Updater.CheckSequence(release,current);
   // Same sequence but GamePath rejects the installation: reinstall the same release as a repair.
   bool repair=false;if(current is not null&&current.Release.Sequence==release.Sequence){try{Updater.GamePath(root,current);}catch(InvalidDataException){repair=true;}}
   // A bundled Game.zip is used only when all three bundled files exist and the bundled manifest
   // authenticates to a release equal to the downloaded one. Otherwise the archive is downloaded.
   if(current is null||current.Release.Sequence!=release.Sequence||repair){string archive=Path.Combine(download,"Game.zip");string bundle=Path.Combine(AppContext.BaseDirectory,"Game.zip"),bundledManifest=Path.Combine(AppContext.BaseDirectory,"release.json"),bundledSignature=bundledManifest+".sig";bool bundled=false;if(File.Exists(bundle)&&File.Exists(bundledManifest)&&File.Exists(bundledSignature)&&Updater.Authenticate(await File.ReadAllBytesAsync(bundledManifest,timeout.Token),await File.ReadAllTextAsync(bundledSignature,timeout.Token),ReleaseTrust.PublicKeyXml)==release){archive=bundle;bundled=true;}if(!bundled)await Updater.Download(release.ArchiveUrl,archive,release.ArchiveBytes,timeout.Token,Status);Status("Verifying and installing the game. Your invitation and settings stay in place…");current=await Task.Run(()=>Updater.Install(root,release,archive),timeout.Token);}
   // The invitation button is disabled so the selection cannot change during launch; finally
   // re-enables it.
   string executable=await Task.Run(()=>Updater.GamePath(root,current),timeout.Token);while(choosing)await Task.Delay(100,timeout.Token);string selected=InvitationStore.Selected(Connections)??throw new InvalidDataException("Choose your invitation before opening the game.");invitation.Enabled=false;Receipt(root,"VerifiedReady",current);Status("Opening Last Legends of Honor…");
   var start=new ProcessStartInfo(executable){WorkingDirectory=Path.Combine(root,current.Installation),UseShellExecute=false};start.Arguments=InvitationStore.GameArgument(selected);using var game=Process.Start(start)??throw new IOException("The game could not start.");
   // The window stays hidden while the game runs and closes after the game exits.
   Receipt(root,"ChildStarted",current,game.Id);Hide();await game.WaitForExitAsync();Receipt(root,"ChildExited",current,game.Id);Close();
  }catch(OperationCanceledException){if(!stop.IsCancellationRequested){Show();message.Text="The update timed out. The previous installation is unchanged.";retry.Visible=true;}}
  catch(Exception ex){Show();message.Text=ex is IOException or InvalidDataException or System.Security.Cryptography.CryptographicException?ex.Message:"The update could not be verified. Your installed game, invitation and settings are preserved.";retry.Visible=true;}
  finally{if(download is not null&&Directory.Exists(download))try{Updater.NoLinks(download);Directory.Delete(download,true);}catch{}gate?.Dispose();gate=null;if(!IsDisposed)invitation.Enabled=true;}
 }
 /// <summary>
 /// If the parent's event is gone, Close cancels stop through FormClosing. The thrown cancellation
 /// is then caught silently in Run.
 /// </summary>
 void SignalReady(){if(ready is null)return;try{using var handle=EventWaitHandle.OpenExisting("Local\\LLHLauncher-"+ready);handle.Set();ready=null;}catch(WaitHandleCannotBeOpenedException){Close();throw new OperationCanceledException("The initiating launcher closed.");}}
}
