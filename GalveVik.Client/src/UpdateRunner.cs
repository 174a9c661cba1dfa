/*
 * Shows a borderless progress window for an update and then reopens the app. Launch fills a
 * PowerShell script template with paths and localized texts, writes it to a temp folder and starts
 * it in a hidden powershell.exe. The script then works on its own. It polls a status file that
 * some other part of the program writes, launches the installer elevated when that file says
 * INSTALL, waits for the installer to exit, and starts the app again. The status file is the only
 * state shared with the caller, so the writer must follow the DL/INSTALL/ERROR line format
 * described below.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GalveVik.Client;

/// <summary>
/// Shows a small native progress window for the auto-update, driven by a shared status file. Phases:
///   DL|&lt;pct&gt;|&lt;mb&gt;/&lt;total&gt;    downloading (pct 0-100)
///   INSTALL                     download done, running the installer now
///   ERROR|&lt;title&gt;|&lt;detail&gt;   the download failed; shows the cause and closes
/// The window watches the file, runs the installer elevated when it lands on INSTALL (-Verb RunAs
/// gives a single normal UAC prompt), waits for the installer to finish, then reopens the app.
/// </summary>
internal static class UpdateRunner
{
    /// <summary>
    /// The script runs a 400 ms timer through four phases: dl, then install, reopen, or error. A
    /// single bar covers all of them. A download percentage is scaled by 0.7, so DL|50 shows 35%.
    /// INSTALL jumps the bar to 70. While the installer runs, the bar creeps up 2 per tick until it
    /// reaches 92, which takes 11 ticks or about 4.4 s. Reopen shows 95 and confirmed start shows
    /// 100. The window closes 5 s after an ERROR, 3 s after the app process appears, 25 s after
    /// relaunch if the app never appears, and always by 600 s. Each __NAME__ token sits inside a
    /// single-quoted PowerShell string, which is why Launch escapes every value it substitutes.
    /// </summary>
    private const string Template = @"
$ErrorActionPreference='SilentlyContinue'
# SINGLE-INSTANCE guard: if another GalveVik updater is already running, exit NOW. Without
# this, multiple launches (rapid clicks / multiple hub instances all polling the SAME shared
# status.txt) each ran the installer, storming the box with hundreds of GalveVik-Setup.exe
# processes fighting over the one locked file. The mutex is released automatically on exit.
$mtx = New-Object System.Threading.Mutex($false, 'GalveVikUpdateRunnerSingleton')
if (-not $mtx.WaitOne(0)) { exit }
Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing
[System.Windows.Forms.Application]::EnableVisualStyles()
# The updater must NEVER pop a .NET/WinForms crash dialog over the app — that reads as
# 'the update broke it'. Route any UI-thread exception to a no-op handler instead of the
# framework's ThreadExceptionDialog, and swallow AppDomain-level ones too. This is the belt
# to the re-entrancy guard's suspenders: even an unforeseen throw just closes quietly.
[System.Windows.Forms.Application]::SetUnhandledExceptionMode([System.Windows.Forms.UnhandledExceptionMode]::CatchException)
[System.Windows.Forms.Application]::add_ThreadException({ param($s,$e) })
[System.AppDomain]::CurrentDomain.add_UnhandledException({ param($s,$e) })

$Installer='__INSTALLER__'
$AppExe='__APPEXE__'
$AppArgs='__APPARGS__'
$StatusFile='__STATUSFILE__'
$Title='__TITLE__'
$StDownloading='__DOWNLOADING__'
$StInstalling='__INSTALLING__'
$StApplying='__APPLYING__'
$StReopening='__REOPENING__'
$StDone='__DONE__'
$DontClose='__DONTCLOSE__'

$bg=[System.Drawing.ColorTranslator]::FromHtml('#0F1115')
$trackBg=[System.Drawing.ColorTranslator]::FromHtml('#0B0D11')
$teal=[System.Drawing.ColorTranslator]::FromHtml('#16B8A6')
$ink=[System.Drawing.ColorTranslator]::FromHtml('#EAEEF5')
$muted=[System.Drawing.ColorTranslator]::FromHtml('#97A1B0')

$form=New-Object System.Windows.Forms.Form
$form.FormBorderStyle='None'
$form.StartPosition='CenterScreen'
$form.Size=New-Object System.Drawing.Size(470,214)
$form.BackColor=$bg
$form.TopMost=$true
$form.ShowInTaskbar=$true
$form.Text=$Title
# Taskbar icon: this is a powershell.exe host, so by default it shows the PowerShell
# icon. Borrow the GalveVik.Client.exe embedded icon so the updater looks like part of
# the app, not a stray PowerShell window. Read at startup while the old exe still exists.
try { $form.Icon=[System.Drawing.Icon]::ExtractAssociatedIcon($AppExe) } catch {}

$accent=New-Object System.Windows.Forms.Panel
$accent.BackColor=$teal
$accent.Size=New-Object System.Drawing.Size(470,4)
$accent.Location=New-Object System.Drawing.Point(0,0)
$form.Controls.Add($accent)

$lblT=New-Object System.Windows.Forms.Label
$lblT.Text=$Title
$lblT.ForeColor=$ink
$lblT.AutoSize=$true
$lblT.Font=New-Object System.Drawing.Font('Segoe UI',15,[System.Drawing.FontStyle]::Bold)
$lblT.Location=New-Object System.Drawing.Point(34,38)
$form.Controls.Add($lblT)

$lblS=New-Object System.Windows.Forms.Label
$lblS.Text=$StDownloading
$lblS.ForeColor=$muted
$lblS.AutoSize=$true
$lblS.MaximumSize=New-Object System.Drawing.Size(400,0)
$lblS.Font=New-Object System.Drawing.Font('Segoe UI',10)
$lblS.Location=New-Object System.Drawing.Point(34,74)
$form.Controls.Add($lblS)

$lblD=New-Object System.Windows.Forms.Label
$lblD.Text=''
$lblD.ForeColor=$muted
$lblD.AutoSize=$true
$lblD.Font=New-Object System.Drawing.Font('Segoe UI',8)
$lblD.Location=New-Object System.Drawing.Point(34,98)
$form.Controls.Add($lblD)

$trackPanel=New-Object System.Windows.Forms.Panel
$trackPanel.BackColor=$trackBg
$trackPanel.Size=New-Object System.Drawing.Size(360,10)
$trackPanel.Location=New-Object System.Drawing.Point(34,126)
$form.Controls.Add($trackPanel)
$fill=New-Object System.Windows.Forms.Panel
$fill.BackColor=$teal
$fill.Location=New-Object System.Drawing.Point(0,0)
$fill.Size=New-Object System.Drawing.Size(0,10)
$trackPanel.Controls.Add($fill)

$lblPct=New-Object System.Windows.Forms.Label
$lblPct.Text='0%'
$lblPct.ForeColor=$ink
$lblPct.AutoSize=$true
$lblPct.Font=New-Object System.Drawing.Font('Segoe UI',9,[System.Drawing.FontStyle]::Bold)
$lblPct.Location=New-Object System.Drawing.Point(406,124)
$form.Controls.Add($lblPct)

$lblH=New-Object System.Windows.Forms.Label
$lblH.Text=$DontClose
$lblH.ForeColor=$muted
$lblH.AutoSize=$true
$lblH.Font=New-Object System.Drawing.Font('Segoe UI',8)
$lblH.Location=New-Object System.Drawing.Point(34,154)
$form.Controls.Add($lblH)

function Set-Bar([int]$p){
  if($p -lt 0){$p=0}; if($p -gt 100){$p=100}
  $script:pct=$p
  $fill.Width=[int]($trackPanel.Width*$p/100)
  $lblPct.Text=([string]$p)+'%'
}

# phases: 'dl' (download, driven by status file) -> 'install' -> 'reopen' -> 'error'
$script:phase='dl'
$script:pct=0
$script:proc=$null
$script:everRan=$false
$script:closed=$false
$script:relaunchAt=$null
$script:readyAt=$null
$script:startedAt=Get-Date
$script:inTick=$false
Set-Bar 0

$timer=New-Object System.Windows.Forms.Timer
$timer.Interval=400
$timer.Add_Tick({
  # RE-ENTRANCY GUARD: Start-Process -Verb RunAs (below) blocks on the UAC prompt and, on some
  # machines, PUMPS the message loop while it waits — which re-fires THIS tick before the first
  # one returns. Left unguarded, each re-entry re-launched the installer and stacked PowerShell
  # call frames until 'call depth overflow' crashed the updater (hit on the dev box; machines
  # that auto-elevate never re-entered). It was also the root of the 'hundreds of Setup.exe'
  # storm. Never run two ticks at once — skip the tick rather than nest.
  if ($script:inTick) { return }
  $script:inTick=$true
  try {
  # Hard cap so a wedged update can never leave a window on screen forever.
  if (((Get-Date)-$script:startedAt).TotalSeconds -gt 600) { $timer.Stop(); $form.Close(); return }

  if ($script:phase -eq 'dl') {
    $line=$null
    try { $line=[System.IO.File]::ReadAllText($StatusFile) } catch {}
    if ($line) {
      $parts=$line -split '\|'
      $tok=$parts[0]
      if ($tok -eq 'DL') {
        $lblS.Text=$StDownloading
        if ($parts.Count -ge 4 -and $parts[3]) { $lblD.Text=$parts[3] }
        $dp=0; try { $dp=[int]$parts[1] } catch {}
        Set-Bar ([int]($dp*0.7))     # download occupies 0-70% of the single bar
      } elseif ($tok -eq 'INSTALL') {
        $lblS.Text=$StInstalling; $lblD.Text=''
        Set-Bar 70
        # Flip the phase BEFORE launching so a re-entrant tick (see guard above) can never see
        # 'dl' again and fire a SECOND installer — that double-launch was the storm's origin.
        $script:phase='install'
        try { $script:proc=Start-Process -FilePath $Installer -ArgumentList '/quiet','/norestart' -Verb RunAs -PassThru } catch {}
      } elseif ($tok -eq 'ERROR') {
        if ($parts.Count -ge 3) { $lblS.Text=$parts[2] }
        if ($parts.Count -ge 4) { $lblD.Text=$parts[3] }
        $script:phase='error'; $script:readyAt=Get-Date
      }
    }
    return
  }

  if ($script:phase -eq 'error') {
    if (((Get-Date)-$script:readyAt).TotalSeconds -ge 5) { $timer.Stop(); $form.Close() }
    return
  }

  if ($script:phase -eq 'install') {
    $running=$false
    if ($script:proc) { if (-not $script:proc.HasExited) { $running=$true } }
    if (-not $running) { if (Get-Process -Name 'GalveVik-Setup' -ErrorAction SilentlyContinue) { $running=$true } }
    if ($running) {
      $script:everRan=$true
      if ($script:pct -lt 92) { Set-Bar ($script:pct+2) }   # crawl 70 -> 92 while installing
      if (-not $script:closed -and -not (Get-Process -Name 'GalveVik.Client' -ErrorAction SilentlyContinue)) {
        $script:closed=$true; $lblS.Text=$StApplying
      }
      return
    }
    if ($script:everRan -or ($script:proc -and $script:proc.HasExited)) {
      $script:phase='reopen'; $lblS.Text=$StReopening; Set-Bar 95
      try { if ($AppArgs) { Start-Process -FilePath $AppExe -ArgumentList $AppArgs } else { Start-Process -FilePath $AppExe } } catch {}
      $script:relaunchAt=Get-Date
    } elseif ($null -eq $script:proc) { $timer.Stop(); $form.Close() }
    return
  }

  if ($script:phase -eq 'reopen') {
    $up=$false
    try { $up=[bool](Get-Process -Name 'GalveVik.Client' -ErrorAction SilentlyContinue) } catch {}
    if ($up) {
      if ($null -eq $script:readyAt) { $script:readyAt=Get-Date; $lblS.Text=$StDone; Set-Bar 100 }
      if (((Get-Date)-$script:readyAt).TotalSeconds -ge 3) { $timer.Stop(); $form.Close() }
    } elseif (((Get-Date)-$script:relaunchAt).TotalSeconds -ge 25) { $timer.Stop(); $form.Close() }
    return
  }
  } finally { $script:inTick=$false }
})
$timer.Start()
[System.Windows.Forms.Application]::Run($form)
";

    /// <summary>Launches the updater: a WinForms progress window bound to statusFile.
    /// It owns the install (elevated) and reopens the app with appArgs (e.g. "--resume-wsl-update";
    /// pass empty to open normally).</summary>
    public static void Launch(string installerPath, string appExe, string statusFile, string appArgs = "")
    {
        // PowerShell treats the ASCII apostrophe and the four typographic single quotes as
        // delimiters of a single-quoted string, and doubling any of them yields a literal quote. A
        // value such as it's becomes 'it''s', so the string is not closed early and the rest of
        // the value is not run as script code.
        static string Esc(string s) => s
            .Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018")
            .Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A")
            .Replace("\u201B", "\u201B\u201B");
        // Any language code other than "en" gets the Portuguese texts. There is no third option.
        bool en = Loc.Current == "en";
        // The title is used both for the form caption, which the taskbar shows, and for the large
        // heading label.
        string title = en ? "Updating GalveVik" : "Atualizando o GalveVik";
        string dl = en ? "Downloading the update…" : "Baixando a atualização…";
        string inst = en ? "Installing the update…" : "Instalando a atualização…";
        // Applying is shown only during the install phase, once no GalveVik.Client process is
        // found, and only once per run.
        string applying = en ? "Applying the new files…" : "Aplicando os novos arquivos…";
        string reopen = en ? "Reopening GalveVik…" : "Reabrindo o GalveVik…";
        // Done appears only after the relaunched app process is seen. The window then stays open
        // for another 3 s.
        string done = en ? "Done — starting GalveVik…" : "Pronto — iniciando o GalveVik…";
        // This hint is fixed for the window's whole life. Nothing in the script changes it.
        string hint = en ? "Please don't close this window." : "Não feche esta janela.";

        // The script must live on disk: the window runs as a separate hidden PowerShell process
        // started with -File. The installer itself is handed over by path.
        string dir = Path.Combine(Path.GetTempPath(), "GalveVik-Update");
        // CreateDirectory does nothing if the folder already exists, so repeated updates reuse the
        // same folder.
        Directory.CreateDirectory(dir);
        // The script name is fixed, so every launch overwrites the previous script. The named
        // mutex inside the script keeps a second copy from showing its own window.
        string ps1 = Path.Combine(dir, "update-ui.ps1");
        // The replacements are plain text substitutions done in order, and every value goes
        // through Esc first. An empty appArgs becomes '' in the script, and the relaunch branch
        // then starts the app with no arguments.
        string script = Template
            .Replace("__INSTALLER__", Esc(installerPath))
            .Replace("__APPEXE__", Esc(appExe))
            .Replace("__APPARGS__", Esc(appArgs))
            .Replace("__STATUSFILE__", Esc(statusFile))
            .Replace("__TITLE__", Esc(title))
            .Replace("__DOWNLOADING__", Esc(dl))
            .Replace("__INSTALLING__", Esc(inst))
            .Replace("__APPLYING__", Esc(applying))
            .Replace("__REOPENING__", Esc(reopen))
            .Replace("__DONE__", Esc(done))
            .Replace("__DONTCLOSE__", Esc(hint));
        // Windows PowerShell 5.1 reads a script file without a byte order mark in the system ANSI
        // code page. The BOM makes it read the file as UTF-8, so the accented Portuguese texts and
        // the ellipsis display correctly.
        File.WriteAllText(ps1, script, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        // Launch returns as soon as the process is started and does not wait or watch it. From
        // here on, progress comes only from whatever writes statusFile. -ExecutionPolicy Bypass
        // lets the unsigned temp script run whatever the machine policy is. CreateNoWindow and
        // -WindowStyle Hidden suppress the console, so the form is the only visible window. The
        // process runs unelevated, and only the installer asks for elevation.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            // powershell.exe runs as the current user; Start-Process -Verb RunAs elevates the
            // installer the normal way.
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", ps1 }
        });
    }
}
