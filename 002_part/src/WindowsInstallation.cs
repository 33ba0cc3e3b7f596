/*
 * Manages the per-user installation: registers it, then removes it. Register writes an uninstall
 * entry whose command runs the installed executable with --uninstall. HandleRemoval then copies
 * the executable to the temp folder and starts the copy with --apply-uninstall, so removal runs
 * outside the folder being deleted. The copy asks for confirmation, then takes both named mutexes
 * so neither game nor setup runs meanwhile. It deletes known files, the owned protocol key, the
 * shortcut and the uninstall entry, and reports the result in a message box.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Threading;

internal static class WindowsInstallation
{
    internal const string Executable = "PetPetWalk.exe";
    /// <summary>
    /// The Local\ prefix scopes both mutex names to the current session.
    /// </summary>
    internal const string GameMutex = "Local\\PetPetWalk.WebDesktop";
    internal const string SetupMutex = "Local\\PetPetWalk.Setup";
    private const string EntryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorroZa.PetPetWalk";
    private const string ProtocolKey = @"Software\Classes\petpetwalk";
    private const string RemoveFlag = "--uninstall";
    private const string ApplyRemoveFlag = "--apply-uninstall";
    private const string StagedName = "PetPetWalk-Remove-";
    /// <summary>
    /// Files deleted by name on removal; anything else in the folder keeps it from being deleted.
    /// </summary>
    internal static readonly string[] Payload = { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", Executable };

    internal static string AppFolder
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroZa", "PetPetWalk", "App"); }
    }
    internal static string GamePath { get { return Path.Combine(AppFolder, Executable); } }
    internal static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "펫펫워크 PC.lnk"); } }

    /// <summary>
    /// CreateSubKey opens or creates the key under the current user, so repeated calls just
    /// overwrite the values.
    /// </summary>
    internal static void Register()
    {
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(EntryKey))
        {
            key.SetValue("DisplayName", "펫펫워크 PC");
            key.SetValue("DisplayVersion", PetPetWalkBuild.WindowsVersion.ToString(CultureInfo.InvariantCulture));
            key.SetValue("Publisher", "예시 제작사");
            key.SetValue("DisplayIcon", GamePath + ",0");
            key.SetValue("InstallLocation", AppFolder);
            key.SetValue("UninstallString", "\"" + GamePath + "\" --uninstall");
            key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
    }

    internal static bool IsInstalledExecutable()
    {
        return SamePath(Application.ExecutablePath, GamePath);
    }

    internal static bool HandleRemoval(string[] args)
    {
        // The temp path ends with a separator, so it is trimmed to match GetDirectoryName's form.
        bool staged = args.Length == 1 && args[0] == ApplyRemoveFlag
            && SamePath(Path.GetDirectoryName(Application.ExecutablePath), Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar))
            && Path.GetFileName(Application.ExecutablePath).StartsWith(StagedName, StringComparison.Ordinal);
        // Any other arguments return false so normal startup continues.
        if (!staged && (args.Length != 1 || args[0] != RemoveFlag || !IsInstalledExecutable()))
        {
            return false;
        }
        try
        {
            if (!staged)
            {
                var copy = Path.Combine(Path.GetTempPath(), StagedName + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Application.ExecutablePath, copy);
                var start = new ProcessStartInfo(copy, ApplyRemoveFlag) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
                // The handle is disposed at once; this process returns true and exits while the
                // copy carries on.
                using (Process.Start(start)) { }
                return true;
            }
            var result = MessageBox.Show("펫펫워크를 제거할까요? 이 PC의 저장 데이터와 로그인 정보는 재설치를 위해 남겨 둡니다.", "펫펫워크 제거", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return true;
            }
            bool createdSetup;
            bool createdGame;
            // Both are requested as initially owned; createdNew false means another process
            // already holds that name.
            using (var setup = new Mutex(true, SetupMutex, out createdSetup))
            using (var game = new Mutex(true, GameMutex, out createdGame))
            {
                if (!createdSetup || !createdGame)
                {
                    throw new InvalidOperationException("게임과 설치 프로그램을 닫은 뒤 다시 제거해 주세요.");
                }
                RemoveFiles(AppFolder);
                RemoveProtocol();
                if (File.Exists(Shortcut))
                {
                    File.Delete(Shortcut);
                }
                // Passing false means a missing entry is not an error.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(EntryKey, false);
            }
            MessageBox.Show("펫펫워크를 제거했습니다.", "펫펫워크 제거", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "펫펫워크 제거", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return true;
    }

    private static void RemoveProtocol()
    {
        string command;
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\petpetwalk\shell\open\command"))
        {
            command = key == null ? null : key.GetValue("") as string;
        }
        // The protocol key is deleted only when its command points at this install's executable,
        // with or without "%1".
        if (string.Equals(command, "\"" + GamePath + "\" \"%1\"", StringComparison.OrdinalIgnoreCase)
            || string.Equals(command, "\"" + GamePath + "\"", StringComparison.OrdinalIgnoreCase))
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ProtocolKey, false);
        }
    }

    private static void RemoveFiles(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }
        // Checks the two parent folders and the folder itself, then updates, for reparse points
        // before deleting anything.
        RejectLink(Path.GetDirectoryName(Path.GetDirectoryName(folder)));
        RejectLink(Path.GetDirectoryName(folder));
        RejectLink(folder);
        var updates = Path.Combine(folder, "updates");
        if (Directory.Exists(updates))
        {
            RejectLink(updates);
            // Only update copies matching PetPetWalk-*.exe are deleted.
            foreach (var update in Directory.GetFiles(updates, "PetPetWalk-*.exe"))
            {
                File.Delete(update);
            }
            RemoveIfEmpty(updates);
        }
        foreach (var name in Payload)
        {
            File.Delete(Path.Combine(folder, name));
        }
        // Leftovers of an update swap; File.Delete does not throw for a missing file.
        File.Delete(Path.Combine(folder, Executable + ".previous"));
        File.Delete(Path.Combine(folder, Executable + ".new"));
        RemoveIfEmpty(folder);
    }

    private static void RejectLink(string folder)
    {
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("설치 폴더가 다른 위치에 연결되어 있어 자동으로 제거할 수 없어요.");
        }
    }

    private static void RemoveIfEmpty(string folder)
    {
        // Leaves any folder that still has entries.
        if (Directory.GetFileSystemEntries(folder).Length == 0)
        {
            Directory.Delete(folder);
        }
    }

    private static bool SamePath(string first, string second)
    {
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }
}
