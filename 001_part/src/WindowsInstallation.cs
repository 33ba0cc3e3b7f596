/*
 * Defines the per-user install locations and handles uninstall registration and removal. All paths
 * derive from LocalApplicationData or the desktop plus fixed names. Register writes an uninstall
 * entry whose command runs the installed executable with the remove flag. HandleRemoval works in
 * two stages: the installed executable copies itself to a uniquely named temp file, starts that
 * copy with the apply flag and returns, so the copy can delete the app folder while the original
 * is no longer running. The copy asks for confirmation, takes both mutexes, and removes the files,
 * the protocol key, the shortcut and the uninstall entry.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class WindowsInstallation
{
    private const string EntryKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TorroZa.PetPetWalk";
    private const string ProtocolKey = "Software\\Classes\\petpetwalk";
    private const string RemoveFlag = "--uninstall";
    private const string ApplyRemoveFlag = "--apply-uninstall";
    private const string StagedName = "PetPetWalk-Remove-";
    internal const string Executable = "PetPetWalk.exe";
    internal const string GameMutex = "Local\\PetPetWalk.WebDesktop";
    internal const string SetupMutex = "Local\\PetPetWalk.Setup";

    /// <summary>
    /// Each name is both a manifest resource that setup reads and a file in AppFolder that removal
    /// deletes.
    /// </summary>
    internal static readonly string[] Payload = new string[]
    {
        "Microsoft.Web.WebView2.Core.dll",
        "Microsoft.Web.WebView2.WinForms.dll",
        "WebView2Loader.dll",
        Executable
    };

    internal static string AppFolder
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TorroZa", "PetPetWalk", "App");
        }
    }

    internal static string GamePath { get { return Path.Combine(AppFolder, Executable); } }

    internal static string Shortcut
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "펫펫워크 PC.lnk"); }
    }

    internal static void Register()
    {
        using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(EntryKey))
        {
            entry.SetValue("DisplayName", "펫펫워크 PC");
            entry.SetValue("DisplayVersion", PetPetWalkBuild.WindowsVersion.ToString(CultureInfo.InvariantCulture));
            entry.SetValue("Publisher", "샘플스튜디오");
            // ",0" selects the first icon resource in the executable.
            entry.SetValue("DisplayIcon", GamePath + ",0");
            entry.SetValue("InstallLocation", AppFolder);
            // The uninstaller launches the installed game with the remove flag, which
            // HandleRemoval recognises.
            entry.SetValue("UninstallString", "\"" + GamePath + "\" --uninstall");
            entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
            entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    internal static bool IsInstalledExecutable()
    {
        // This is a plain case-insensitive string comparison, with no path normalisation.
        return SamePath(Application.ExecutablePath, GamePath);
    }

    /// <summary>
    /// Returns true when the arguments were a removal request that this call handled, even if it
    /// was cancelled or failed, and false for anything else, including zero or several arguments.
    /// </summary>
    internal static bool HandleRemoval(string[] args)
    {
        if (args.Length != 1) return false;
        string current = Application.ExecutablePath;
        bool apply = false;
        if (args[0] == ApplyRemoveFlag)
        {
            string folder = Path.GetDirectoryName(current);
            // GetTempPath ends with a separator and GetDirectoryName does not, so the separator is
            // trimmed before comparing.
            string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
            // The apply stage runs only from a file directly in the temp folder whose name starts
            // with the staged prefix.
            apply = SamePath(folder, temp) && Path.GetFileName(current).StartsWith(StagedName, StringComparison.Ordinal);
        }
        // A plain remove request is accepted only when this process is the installed executable at
        // GamePath.
        if (!apply && (args[0] != RemoveFlag || !IsInstalledExecutable())) return false;

        try
        {
            if (!apply)
            {
                // The "N" format gives 32 hex digits without dashes, so each staged copy gets a
                // new file name.
                string removerFile = Path.Combine(Path.GetTempPath(), StagedName + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(current, removerFile);
                ProcessStartInfo self = new ProcessStartInfo(removerFile, ApplyRemoveFlag);
                self.UseShellExecute = false;
                self.WorkingDirectory = Path.GetTempPath();
                // The handle is disposed at once and the method does not wait for the copy, so the
                // installed executable can exit and its file is no longer locked.
                using (Process.Start(self)) { }
                return true;
            }

            if (MessageBox.Show("펫펫워크를 제거할까요? 이 PC의 저장 데이터와 로그인 정보는 재설치를 위해 남겨 둡니다.",
                "펫펫워크 제거", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return true;

            bool createdSetup;
            using (Mutex setup = new Mutex(true, SetupMutex, out createdSetup))
            {
                bool createdGame;
                using (Mutex game = new Mutex(true, GameMutex, out createdGame))
                {
                    // Both mutexes must be newly created: an existing setup mutex means an
                    // installer is running, and an existing game mutex means the game is running.
                    if (!createdSetup || !createdGame)
                        throw new InvalidOperationException("게임과 설치 프로그램을 닫은 뒤 다시 제거해 주세요.");
                    RemoveFiles(AppFolder);
                    RemoveProtocol();
                    if (File.Exists(Shortcut)) File.Delete(Shortcut);
                    // With throwOnMissingSubKey false, a missing uninstall entry is not an error.
                    Registry.CurrentUser.DeleteSubKeyTree(EntryKey, false);
                }
            }
            MessageBox.Show("펫펫워크를 제거했습니다.", "펫펫워크 제거", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception failure)
        {
            MessageBox.Show(failure.Message, "펫펫워크 제거", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return true;
    }

    private static void RemoveProtocol()
    {
        string command;
        using (RegistryKey protocol = Registry.CurrentUser.OpenSubKey("Software\\Classes\\petpetwalk\\shell\\open\\command"))
            command = protocol == null ? null : protocol.GetValue("") as string;
        // The protocol key is deleted only if its command still points at this install, in either
        // quoted form, so a handler registered elsewhere is kept.
        if (string.Equals(command, "\"" + GamePath + "\" \"%1\"", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(command, "\"" + GamePath + "\"", StringComparison.OrdinalIgnoreCase))
            Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, false);
    }

    private static void RemoveFiles(string folder)
    {
        if (!Directory.Exists(folder)) return;
        // Checks the folder and the two folders above it for reparse points, so deletion never
        // follows a link to another location.
        RejectLink(Path.GetDirectoryName(Path.GetDirectoryName(folder)));
        RejectLink(Path.GetDirectoryName(folder));
        RejectLink(folder);
        string updates = Path.Combine(folder, "updates");
        if (Directory.Exists(updates))
        {
            RejectLink(updates);
            // Only files matching this pattern are deleted, and any other file keeps the updates
            // folder in place.
            foreach (string file in Directory.GetFiles(updates, "PetPetWalk-*.exe")) File.Delete(file);
            RemoveIfEmpty(updates);
        }
        // File.Delete does not throw for a missing file, so a partial install still removes
        // cleanly.
        foreach (string file in Payload) File.Delete(Path.Combine(folder, file));
        File.Delete(Path.Combine(folder, "PetPetWalk.exe.previous"));
        File.Delete(Path.Combine(folder, "PetPetWalk.exe.new"));
        // The app folder is removed only if nothing else is left in it, and the parent folders are
        // never deleted.
        RemoveIfEmpty(folder);
    }

    private static void RejectLink(string folder)
    {
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("설치 폴더가 다른 위치에 연결되어 있어 자동으로 제거할 수 없어요.");
    }

    private static void RemoveIfEmpty(string folder)
    {
        // Directory.Delete is not recursive here, so it only succeeds on an empty folder.
        if (Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
    }

    private static bool SamePath(string first, string second)
    {
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }
}
