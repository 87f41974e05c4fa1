/*
 * Prepares and starts a native game player that is built from a user-supplied ROM ZIP by a Python
 * build script shipped inside this executable. Main lets one launcher run at a time per session
 * through a mutex. It then hands off to Run for the interactive path, or to RunRecompLauncher when
 * RECOMPLAUNCHER=1 selects a console protocol. Both paths extract the embedded player.zip kit into
 * a folder named by its hash. They then check the build generation recorded in player.json (read
 * by Player) against that kit and the stored ROM, rebuilding through Build or BuildHeadless when
 * needed before launching. Most methods read the static InstallParent and State paths, so
 * EnablePortable must reassign them before the kit is extracted or anything is built.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

// Launcher for the Smash T.V. native player. It extracts the embedded player
// kit, builds the player from the user's own L8 ROM ZIP and starts it.
static class PlayerSetup
{
    /// <summary>
    /// Caption for message boxes and progress windows, and the base name of the Start Menu
    /// shortcut.
    /// </summary>
    const string Title = "Smash T.V.";
    /// <summary>
    /// Exit codes 64 to 67 report, in order: a usage error, a failed build, a missing or unverified
    /// player, and a failed start or an unhandled exception outside --prepare.
    /// </summary>
    const int ExitUsage = 64;
    const int ExitPrepare = 65;
    const int ExitPlayer = 66;
    const int ExitLaunch = 67;
    // Dropping a marker file called portable.txt beside SmashTV.exe keeps
    // all data in folders next to the executable instead of in AppData.
    const string PortableMarker = "portable.txt";
    /// <summary>
    /// GetFileAttributesW returns 0xFFFFFFFF (INVALID_FILE_ATTRIBUTES) when a path cannot be
    /// queried, which WinExists treats as absent.
    /// </summary>
    const uint InvalidFileAttributes = 0xffffffffu;
    /// <summary>
    /// Win32 CreateFileW values: write access, CREATE_ALWAYS to create or truncate, and the normal
    /// file attribute.
    /// </summary>
    const uint GenericWrite = 0x40000000;
    const uint CreateAlways = 2;
    const uint FileAttributeNormal = 0x80;
    /// <summary>
    /// Root of the portable data folder; null means the per-user install, and Run and Launch branch
    /// on that.
    /// </summary>
    static string PortableData;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateDirectoryW(string path, IntPtr security);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetFileAttributesW(string path);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileExW(string source, string destination, uint flags);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>
    /// Returns the SHA-256 as 64 lowercase hex characters, the same form Player.Load yields by
    /// lowercasing recorded hashes, so a plain string comparison works.
    /// </summary>
    static string Sha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream f = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    // [STAThread] is required for the file dialog.
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // Only one launcher runs at a time.
            using (Mutex mutex = new Mutex(false, @"Local\SmashTV-Launcher"))
            {
                // Local\ scopes the mutex to the current session. If a previous holder exited
                // without releasing it, WaitOne throws AbandonedMutexException but ownership is
                // still granted, so the exception is ignored and the run continues.
                try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
                try
                {
                    return Run(args);
                }
                finally
                {
                    // Released on every exit from Run, including exceptions, which then reach the
                    // outer catch.
                    mutex.ReleaseMutex();
                }
            }
        }
        catch (Exception ex)
        {
            // Console callers get the full exception on stderr and an exit code: ExitPrepare when
            // --prepare is among the arguments, otherwise ExitLaunch. Interactive users get a
            // message box and exit code 1.
            if (IsRecompLauncher())
            {
                Console.Error.WriteLine(ex.ToString());
                return Array.IndexOf(args, "--prepare") >= 0 ? ExitPrepare : ExitLaunch;
            }
            MessageBox.Show(ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    static bool IsRecompLauncher()
    {
        // Only the exact value "1" selects the console protocol.
        return Environment.GetEnvironmentVariable("RECOMPLAUNCHER") == "1";
    }

    static int Run(string[] args)
    {
        if (IsRecompLauncher())
            return RunRecompLauncher(args);

        // Any argument that is an existing .zip file or an existing directory becomes the ROM
        // path; when several match, the last one wins.
        string rom = null;
        foreach (string argument in args)
        {
            if (argument.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(argument) || Directory.Exists(argument))
                rom = Path.GetFullPath(argument);
        }

        // First portable run: reuse the per-user install's ROM and saves.
        Player imported = null;
        // Importing happens only in portable mode when the portable state has no loadable
        // player.json. The legacy player is read only when no ROM argument was given, and it is
        // adopted only if its kept ROM still matches the recorded hash. Saves are copied either
        // way.
        if (EnablePortable(args) && Player.Load(State) == null)
        {
            Player legacy = rom == null ? Player.Load(Path.Combine(LegacyData, "native-player")) : null;
            if (legacy != null && legacy.RomIntact())
                imported = legacy;
            CopySaves(LegacyData, PortableData);
        }

        // Must follow EnablePortable, which may have moved InstallParent into the portable data
        // folder.
        string kit = ExtractKit(InstallParent, true);
        // Only the per-user install copies the launcher and creates a shortcut.
        if (PortableData == null)
            InstallLauncher(kit);
        // Build writes setup.log into State, so the folder has to exist before any build.
        Directory.CreateDirectory(State);

        // If the imported ROM fails to build or verify, control falls through to the normal checks
        // below.
        if (imported != null && Build(kit, imported.Rom, "Setting up portable Smash T.V. from your imported ROM..."))
        {
            Player built = Player.Load(State);
            if (built != null && built.Verify())
                return Launch(built);
        }

        // Player.Kit records this hash of the extracted manifest, so a mismatch means the stored
        // player came from a different kit.
        string kitHash = Sha256(Path.Combine(kit, "manifest.json"));
        // Holding Shift at start, or passing --select-rom, skips reuse of the existing build and
        // goes straight to the file dialog.
        bool select = Array.IndexOf(args, "--select-rom") >= 0 || (Control.ModifierKeys & Keys.Shift) != 0;
        if (rom != null)
        {
            if (Build(kit, rom, "Building Smash T.V. from your ROM..."))
            {
                Player built = Player.Load(State);
                if (built != null && built.Verify())
                    return Launch(built);
            }
            MessageBox.Show("That ZIP could not be used. Choose a complete retail Smash T.V. L8 set.\n\nDetails: " +
                Path.Combine(State, "setup.log"), Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The ROM argument could not be used, so the dialog is forced and the user can pick
            // another file.
            select = true;
        }

        Player current = Player.Load(State);
        // Fast path: the stored generation matches this kit, and both its executable and ROM still
        // hash correctly.
        if (!select && current != null && current.Kit == kitHash && current.Verify())
            return Launch(current);

        // A new kit: rebuild from the ROM the previous build kept.
        if (!select && current != null && current.RomIntact())
        {
            // The build reads a temporary copy with a fresh GUID name rather than the ROM kept
            // inside the state folder. The copy is deleted whether or not the build succeeds, and
            // an IOException on delete is ignored.
            string kitRom = Path.Combine(Path.GetTempPath(), "SmashTV-" + Guid.NewGuid().ToString("N") + ".zip");
            File.Copy(current.Rom, kitRom);
            try
            {
                if (Build(kit, kitRom, "Updating Smash T.V. for this version..."))
                {
                    current = Player.Load(State);
                    if (current != null && current.Verify())
                        return Launch(current);
                }
            }
            finally
            {
                try { File.Delete(kitRom); } catch (IOException) { }
            }
        }

        // Loops until a chosen ZIP builds and verifies, or until the dialog is cancelled.
        using (OpenFileDialog dialog = new OpenFileDialog())
        {
            dialog.Title = "Smash T.V. - choose your retail L8 ROM ZIP";
            dialog.Filter = "ROM archives (*.zip)|*.zip";
            while (dialog.ShowDialog() == DialogResult.OK)
            {
                if (Build(kit, dialog.FileName, "Building Smash T.V. from your ROM..."))
                {
                    current = Player.Load(State);
                    if (current != null && current.Verify())
                        return Launch(current);
                }
                MessageBox.Show("That ZIP could not be used. Choose a complete retail Smash T.V. L8 set (for a split set, keep the parent smashtv.zip beside it).\n\nDetails: " +
                    Path.Combine(State, "setup.log"), Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // Reached only when the user cancels the dialog, so nothing is launched.
        return 0;
    }

    // Console protocol for an external launcher: --prepare builds the player
    // from a ROM, --play starts the prepared player and waits for it.
    static int RunRecompLauncher(string[] args)
    {
        // Exactly one of --prepare and --play must be given. Both or neither, or no data folder
        // from --data or RECOMPLAUNCHER_DATA, returns ExitUsage.
        bool prepare = Array.IndexOf(args, "--prepare") >= 0;
        bool play = Array.IndexOf(args, "--play") >= 0;
        string data = Argument(args, "--data") ?? Environment.GetEnvironmentVariable("RECOMPLAUNCHER_DATA");
        if (string.IsNullOrEmpty(data) || prepare == play)
            return ExitUsage;

        data = Path.GetFullPath(data);
        Directory.CreateDirectory(data);
        // Layout under the data folder: native-player holds player.json and the generations,
        // cache\kits holds extracted kits, and BuildHeadless writes logs\setup.log.
        string state = Path.Combine(data, "native-player");
        Directory.CreateDirectory(state);
        // No progress window is shown, since this mode reports over the console.
        string kit = ExtractKit(Path.Combine(data, "cache", "kits"), false);

        if (prepare)
        {
            // --rom wins over --game. A value naming neither an existing file nor a directory
            // falls back to the ROM kept by the last build.
            string suppliedRom = Argument(args, "--rom") ?? Argument(args, "--game");
            if (!string.IsNullOrEmpty(suppliedRom) && (File.Exists(suppliedRom) || Directory.Exists(suppliedRom)))
            {
                return BuildHeadless(kit, state, Path.GetFullPath(suppliedRom)) ? 0 : ExitPrepare;
            }
            Player imported = Player.Load(state);
            if (imported == null || !imported.RomIntact())
            {
                Console.Error.WriteLine("The complete retail L8 ROM ZIP was not selected.");
                return ExitUsage;
            }
            // Same temporary-copy pattern as the interactive rebuild; delete failures are ignored.
            string importedRom = Path.Combine(Path.GetTempPath(), "SmashTV-" + Guid.NewGuid().ToString("N") + ".zip");
            File.Copy(imported.Rom, importedRom);
            try
            {
                return BuildHeadless(kit, state, importedRom) ? 0 : ExitPrepare;
            }
            finally
            {
                try { File.Delete(importedRom); } catch (IOException) { }
            }
        }

        Player current = Player.Load(state);
        // Rebuilds only when the kit changed and the kept ROM is intact. A failed rebuild keeps
        // the previously loaded player, which is still verified below.
        if (current != null && current.Kit != Sha256(Path.Combine(kit, "manifest.json")) && current.RomIntact())
        {
            string kitRom = Path.Combine(Path.GetTempPath(), "SmashTV-" + Guid.NewGuid().ToString("N") + ".zip");
            File.Copy(current.Rom, kitRom);
            try
            {
                if (BuildHeadless(kit, state, kitRom))
                {
                    current = Player.Load(state);
                }
                else
                {
                    Console.Error.WriteLine("Updating the player failed; starting the previous build. See logs/setup.log.");
                }
            }
            finally
            {
                try { File.Delete(kitRom); } catch (IOException) { }
            }
        }
        if (current == null || !current.Verify())
        {
            Console.Error.WriteLine("The prepared Smash T.V. player is missing or incomplete.");
            return ExitPlayer;
        }
        // The player's exit code becomes this process's exit code.
        return LaunchAndWait(current, data, PassThrough(args));
    }

    /// <summary>
    /// Accepts both --name=value and --name value forms and returns the first match. A bare --name
    /// as the last argument has no value and is skipped. Example: both --data D:\x and --data=D:\x
    /// yield D:\x.
    /// </summary>
    static string Argument(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
                return args[i].Substring(name.Length + 1);
            if (args[i] == name && i + 1 < args.Length)
                return args[i + 1];
        }
        return null;
    }

    static string[] PassThrough(string[] args)
    {
        // Removes the launcher's own switches and the values of --data, --rom and --game, so only
        // the rest reaches the player. Example: --play --data D:\x --foo becomes just --foo.
        var result = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string argument = args[i];
            if (argument == "--play" || argument == "--prepare")
                continue;
            if (argument == "--data" || argument == "--rom" || argument == "--game")
            {
                // Skips the next element, which holds the switch's value.
                i++;
                continue;
            }
            if (argument.StartsWith("--data=", StringComparison.Ordinal) ||
                argument.StartsWith("--rom=", StringComparison.Ordinal) ||
                argument.StartsWith("--game=", StringComparison.Ordinal))
                continue;
            result.Add(argument);
        }
        return result.ToArray();
    }

    static int Launch(Player player)
    {
        // Starts the player without waiting for it; the launcher returns 0 right after.
        ProcessStartInfo launch = new ProcessStartInfo(player.Exe);
        launch.WorkingDirectory = Path.GetDirectoryName(player.Exe);
        launch.UseShellExecute = false;
        launch.EnvironmentVariables["STV_HOST_ROM_ZIP"] = player.Rom;
        // In portable mode the player gets the data folder both as arguments and through
        // STV_HOST_DATA; otherwise only the ROM path is passed.
        if (PortableData != null)
        {
            launch.Arguments = QuoteArguments(new string[] { "--data=" + PortableData, "--portable" });
            launch.EnvironmentVariables["STV_HOST_DATA"] = PortableData;
        }
        Process.Start(launch).Dispose();
        return 0;
    }
    
    /// <summary>
    /// Portable mode is on when --portable is passed or portable.txt sits beside the executable.
    /// Passing --portable also writes the marker, so later runs stay portable without the switch.
    /// </summary>
    static bool EnablePortable(string[] args)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
        string marker = Path.Combine(folder, PortableMarker);
        bool requested = Array.IndexOf(args, "--portable") >= 0;
        if (!requested && !File.Exists(marker))
            return false;

        string data = Path.Combine(folder, "data");
        try
        {
            Directory.CreateDirectory(data);
            if (!File.Exists(marker))
                File.WriteAllText(marker,
                    "Smash T.V. portable mode: settings, saves and the built player are kept in the data folder beside SmashTV.exe.\r\n" +
                    "Delete this file to go back to the per-user AppData install.\r\n");
        }
        catch (IOException ex)
        {
            // Creating the data folder or the marker fails in read-only or protected locations;
            // both exception kinds become one explanatory IOException.
            throw NotWritable(folder, ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw NotWritable(folder, ex);
        }

        // These assignments redirect every later use of InstallParent and State, including
        // ExtractKit and Build.
        PortableData = data;
        InstallParent = Path.Combine(data, "cache", "kits");
        State = Path.Combine(data, "native-player");
        return true;
    }

    static Exception NotWritable(string folder, Exception inner)
    {
        return new IOException("Portable mode needs a folder you can write to. " +
            "Move SmashTV.exe out of " + folder + " (for example to your Desktop or a USB drive) and try again.", inner);
    }

    // First portable run: adopt saves and local preferences from the
    // per-user install so nobody starts over, but never overwrite.
    static void CopySaves(string from, string to)
    {
        // Nothing is adopted when the per-user folder does not exist.
        if (!Directory.Exists(from))
            return;
        Directory.CreateDirectory(to);
        // Any IO or permission error stops copying silently, so a partial copy is possible and the
        // launch still continues.
        try
        {
            // Candidates are the fixed SaveFiles names plus any room-scores-*.bin files. Missing
            // sources are skipped, and files already present at the destination are kept.
            foreach (string file in SaveFiles.Select(name => Path.Combine(from, name)).Concat(Directory.GetFiles(from, "room-scores-*.bin")))
            {
                string destination = Path.Combine(to, Path.GetFileName(file));
                if (File.Exists(file) && !File.Exists(destination))
                    File.Copy(file, destination);
            }
            // The install identity lives under LocalData outside LegacyData, and goes into a
            // leaderboard subfolder of the portable folder.
            string identity = Path.Combine(LocalData, "RecompLeaderboard", "install-id.txt");
            string portableIdentity = Path.Combine(to, "leaderboard", "install-id.txt");
            if (File.Exists(identity) && !File.Exists(portableIdentity))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(portableIdentity));
                File.Copy(identity, portableIdentity);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Launch and wait, passing through any command-line arguments.
    static int LaunchAndWait(Player player, string data, string[] arguments)
    {
        ProcessStartInfo launch = new ProcessStartInfo(player.Exe);
        launch.WorkingDirectory = Path.GetDirectoryName(player.Exe);
        launch.UseShellExecute = false;
        // --data always comes first, followed by the pass-through arguments in their original
        // order.
        launch.Arguments = QuoteArguments(new[] { "--data=" + data }.Concat(arguments));
        launch.EnvironmentVariables["STV_HOST_ROM_ZIP"] = player.Rom;
        launch.EnvironmentVariables["STV_HOST_DATA"] = data;
        using (Process process = Process.Start(launch))
        {
            // A null process from Process.Start yields ExitLaunch.
            if (process == null)
                return ExitLaunch;
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static string QuoteArguments(IEnumerable<string> arguments)
    {
        // Only empty arguments and those containing a space, tab or quote are quoted. Others pass as
        // they are.
        return string.Join(" ", arguments.Select(arg => arg.Length == 0 || arg.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0
            ? QuoteArgument(arg) : arg));
    }

    // Backslashes before a quote or at the end are doubled so the argument
    // reaches the child process unchanged.
    static string QuoteArgument(string arg)
    {
        // Each run of backslashes directly before a quote is doubled and the quote is escaped, so
        // a\"b becomes a\\\"b.
        string escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
        // Trailing backslashes are doubled so they do not escape the closing quote: C:\My Dir\
        // ends up as "C:\My Dir\\".
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }

    // \\?\ paths lift the MAX_PATH (260) limit for deeply nested kit files.
    static string LongPath(string path)
    {
        // Paths that already carry the prefix pass through unchanged.
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            return path;
        // UNC paths need the UNC form: \\server\share becomes \\?\UNC\server\share.
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
            return @"\\?\UNC\" + path.Substring(2);
        return @"\\?\" + path;
    }

    static bool WinExists(string path)
    {
        return GetFileAttributesW(LongPath(path)) != InvalidFileAttributes;
    }

    static string ParentPath(string path)
    {
        // Either separator counts. An index of 2 or less means only a drive such as C: remains, so
        // ParentPath of C:\a\b is C:\a and ParentPath of C:\a is null, which ends the recursion in
        // WinCreateDirectory.
        int index = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
        if (index <= 2)
            return null;
        return path.Substring(0, index);
    }

    /// <summary>
    /// Creates missing ancestors first, recursing upward until an existing folder or a drive root
    /// is reached, then creates this folder.
    /// </summary>
    static void WinCreateDirectory(string path)
    {
        if (WinExists(path)) return;
        string parent = ParentPath(path);
        if (!string.IsNullOrEmpty(parent) && !WinExists(parent))
            WinCreateDirectory(parent);
        if (!CreateDirectoryW(LongPath(path), IntPtr.Zero) &&
            Marshal.GetLastWin32Error() != 183)  // ERROR_ALREADY_EXISTS
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not create " + path);
    }

    static Stream WinCreateFile(string path)
    {
        // Share mode 0 opens the file exclusively; CREATE_ALWAYS truncates any existing file.
        SafeFileHandle handle = CreateFileW(LongPath(path), GenericWrite, 0, IntPtr.Zero,
            CreateAlways, FileAttributeNormal, IntPtr.Zero);
        if (handle.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not create " + path);
        // The FileStream takes over the handle with a 64 KiB buffer, so disposing the stream
        // closes the handle.
        return new FileStream(handle, FileAccess.Write, 65536, false);
    }

    /// <summary>
    /// Maps a ZIP entry name to a path under root. It rejects empty names, names with a colon,
    /// leading slashes and any . or .. component, so every output stays within root. Example:
    /// python/Lib/os.py becomes root\python\Lib\os.py.
    /// </summary>
    static string KitMemberPath(string root, string member)
    {
        if (member.Length == 0 || member.IndexOf(':') >= 0 ||
            member.StartsWith("/", StringComparison.Ordinal) ||
            member.StartsWith("\\", StringComparison.Ordinal))
            throw new InvalidDataException("Invalid kit path " + member);
        string normalized = member.Replace('/', '\\');
        foreach (string part in normalized.Split('\\'))
        {
            if (part == "." || part == "..")
                throw new InvalidDataException("Invalid kit path " + member);
        }
        return Path.Combine(root, normalized);
    }

    // The embedded kit extracts once into a folder named after its content
    // hash, optionally behind a progress window.
    static string ExtractKit(string installParent, bool showProgress = true)
    {
        Assembly self = Assembly.GetExecutingAssembly();
        using (Stream zip = self.GetManifestResourceStream("player.zip"))
        {
            if (zip == null)
                throw new InvalidDataException("This SmashTV.exe has no player kit.");

            string fingerprint;
            using (SHA256 sha = SHA256.Create())
            {
                // Hashing reads the resource stream to its end, which is why Position is reset to
                // 0 before extraction.
                byte[] digest = sha.ComputeHash(zip);
                // The first 24 uppercase hex characters (12 bytes of the digest) name the folder,
                // so a changed kit extracts beside older ones.
                fingerprint = BitConverter.ToString(digest).Replace("-", "").Substring(0, 24);
            }
            string destination = Path.Combine(installParent, fingerprint);
            // A finished extraction is marked by its manifest.
            if (WinExists(Path.Combine(destination, "manifest.json")))
                return destination;

            WinCreateDirectory(installParent);
            zip.Position = 0;
            // Entries go into a tmp-<guid> folder first and are renamed to the final name only
            // after all of them are written. That way manifest.json appears at the final path only
            // for a complete extraction.
            string temporary = Path.Combine(installParent, "tmp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            // With showProgress false the window is null, which both the using statement and the
            // null checks accept.
            using (ProgressWindow progress = showProgress ? new ProgressWindow("Installing Smash T.V....") : null)
            {
                if (progress != null)
                    progress.Show();
                try
                {
                    using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string output = KitMemberPath(temporary, entry.FullName);
                            // Names ending in / are directory entries and produce only a folder.
                            if (entry.FullName.EndsWith("/"))
                            {
                                WinCreateDirectory(output);
                                continue;
                            }
                            WinCreateDirectory(ParentPath(output));
                            using (Stream input = entry.Open())
                            using (Stream target = WinCreateFile(output))
                                input.CopyTo(target);
                            Application.DoEvents();   // keep the progress bar animating
                        }
                    }
                    // MoveFileExW with flags 0 renames without replacing, so it fails if the
                    // destination already exists.
                    if (!MoveFileExW(LongPath(temporary), LongPath(destination), 0))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not finish extracting the player kit");
                }
                finally
                {
                    // After a successful rename the temporary folder no longer exists and the
                    // delete throws; any error here is ignored.
                    try { Directory.Delete(temporary, true); } catch (Exception) { }
                }
            }
            return destination;
        }
    }

    // Copy this launcher into the install folder when it differs, and point
    // the Start Menu shortcut at the installed copy.
    static void InstallLauncher(string kit)
    {
        string source = Assembly.GetExecutingAssembly().Location;
        string installed = Path.Combine(InstallParent, "SmashTV.exe");
        try
        {
            // Copies only when running from a different path and the installed file is missing or
            // has a different hash. Copy failures end the method before any shortcut work.
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(installed) || Sha256(installed) != Sha256(source))
                    File.Copy(source, installed, true);
            }
        }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        // Test installs (STV_INSTALL_ROOT) stop before creating shortcuts.
        if (!string.IsNullOrEmpty(TestRoot)) return;
        try
        {
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            Directory.CreateDirectory(programs);
            string link = Path.Combine(programs, Title + ".lnk");
            // Remove shortcuts from any previous product name.
            string oldLink = Path.Combine(programs, "Play Smash TV.lnk");
            if (File.Exists(oldLink)) File.Delete(oldLink);
            // The shortcut is made through the WScript.Shell COM object with late binding. Any
            // failure, including a missing COM class, is ignored.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = shell.CreateShortcut(link);
            shortcut.TargetPath = installed;
            shortcut.WorkingDirectory = InstallParent;
            shortcut.IconLocation = installed + ",0";
            shortcut.Description = Title + " native player (your own L8 ROM)";
            shortcut.Save();
        }
        catch (Exception) { }
    }

    // Run the embedded build behind a progress window with an elapsed clock.
    // The build's output is written to setup.log in the state folder.
    static bool Build(string kit, string rom, string message)
    {
        // Runs the kit's bundled python.exe with -I (isolated mode) and -B (no bytecode files) on
        // player_setup.py, passing the current State and the ROM path.
        ProcessStartInfo start = new ProcessStartInfo(
            Path.Combine(kit, "python", "python.exe"),
            QuoteArguments(new[] { "-I", "-B", Path.Combine(kit, "player_setup.py"), "--state", State,
                "--rom", rom, "--prepare-only" }));
        start.WorkingDirectory = kit;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        // PYTHONHOME points at the kit so the bundled interpreter uses its own library.
        start.EnvironmentVariables["PYTHONHOME"] = kit;

        using (ProgressWindow progress = new ProgressWindow(message))
        using (Process process = new Process { StartInfo = start })
        {
            StringBuilder log = new StringBuilder();
            // Output events arrive on pool threads, so appends to the shared StringBuilder are
            // locked; a null Data marks the end of a stream.
            DataReceivedEventHandler output = delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null) { lock (log) { log.AppendLine(e.Data); } }
            };
            process.OutputDataReceived += output;
            process.ErrorDataReceived += output;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            progress.Show();
            Stopwatch clock = Stopwatch.StartNew();
            // Polls every 50 ms to refresh the elapsed time and pump window messages while the
            // build runs.
            while (!process.WaitForExit(50))
            {
                progress.Elapsed(clock.Elapsed);
                Application.DoEvents();
            }
            process.WaitForExit();           // drain the output pumps
            lock (log) { File.WriteAllText(Path.Combine(State, "setup.log"), log.ToString()); }
            // Only exit code 0 counts as success; callers still load and verify player.json
            // afterwards.
            return process.ExitCode == 0;
        }
    }

    // Headless twin of Build: runs the same embedded build, echoing its
    // output on stdout between "progress <fraction> <step>" lines, and
    // writes setup.log to the logs folder beside the state folder.
    static bool BuildHeadless(string kit, string state, string rom)
    {
        // Progress lines carry a fraction between 0 and 1 followed by a step description; the
        // closing 1.0 line is printed only on success.
        Console.WriteLine("progress 0.05 Verifying the selected retail L8 ROM set");
        ProcessStartInfo start = new ProcessStartInfo(
            Path.Combine(kit, "python", "python.exe"),
            QuoteArguments(new[] { "-I", "-B", Path.Combine(kit, "player_setup.py"), "--state", state,
                "--rom", rom, "--prepare-only" }));
        start.WorkingDirectory = kit;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.EnvironmentVariables["PYTHONHOME"] = kit;
        using (Process process = new Process { StartInfo = start })
        {
            StringBuilder log = new StringBuilder();
            DataReceivedEventHandler output = delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                lock (log) { log.AppendLine(e.Data); }
                // Build output is echoed to stdout too, so it interleaves with the progress lines.
                Console.WriteLine(e.Data);
            };
            process.OutputDataReceived += output;
            process.ErrorDataReceived += output;
            if (!process.Start()) return false;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            // The logs folder is the sibling of the state folder, which gives data\logs in the
            // console layout.
            string logs = Path.Combine(Path.GetDirectoryName(state), "logs");
            Directory.CreateDirectory(logs);
            lock (log) { File.WriteAllText(Path.Combine(logs, "setup.log"), log.ToString()); }
            if (process.ExitCode == 0) Console.WriteLine("progress 1.0 Smash T.V. is ready to play");
            return process.ExitCode == 0;
        }
    }
    /// <summary>
    /// STV_INSTALL_ROOT, when set, replaces LocalApplicationData as the base of every per-user
    /// path.
    /// </summary>
    static readonly string TestRoot = Environment.GetEnvironmentVariable("STV_INSTALL_ROOT");
    static readonly string LocalData = string.IsNullOrEmpty(TestRoot)
        ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        : TestRoot;
    static readonly string LegacyData = Path.Combine(LocalData, "SmashTV");
    /// <summary>
    /// InstallParent and State are not readonly because EnablePortable moves them into the portable
    /// data folder.
    /// </summary>
    static string InstallParent = Path.Combine(LocalData, "Programs", "SmashTV");
    static string State = Path.Combine(LegacyData, "native-player");
    /// <summary>
    /// Files CopySaves adopts from the per-user folder into portable mode.
    /// </summary>
    static readonly string[] SaveFiles = {
        "cmos-l8.bin", "cmos-l8-16x9.bin", "pc-settings.cfg", "keys.cfg", "profile.cfg", "net.cfg",
        "leaderboard-url.txt" };

    // A small always-visible window shown while a blocking operation runs.
    sealed class ProgressWindow : Form
    {
        /// <summary>
        /// Keeps the original message so that each Elapsed call rebuilds the label instead of
        /// appending to it.
        /// </summary>
        readonly string text;
        readonly Label status = new Label();
        public ProgressWindow(string message)
        {
            text = message;
            Text = Title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 96);
            // If icon extraction fails, the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch (Exception) { }
            status.SetBounds(16, 14, 388, 36);
            status.Text = message;
            // A marquee bar shows activity without a known fraction.
            ProgressBar bar = new ProgressBar {
                Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
            bar.SetBounds(16, 56, 388, 20);
            Controls.Add(status);
            Controls.Add(bar);
        }
        public void Elapsed(TimeSpan t)
        {
            // Seconds are truncated: 12.7 seconds shows the message, a line break, then 12 s with
            // the hint.
            status.Text = text + "\n" + (int)t.TotalSeconds + " s (first setup takes under a minute)";
        }
    }

    /// <summary>
    /// One build generation read from player.json: the kit hash, plus paths and hashes for the
    /// built executable and the kept ROM under state\&lt;generation&gt;.
    /// </summary>
    sealed class Player
    {
        public string Kit, Exe, Rom, ExeHash, RomHash;
        public static Player Load(string state)
        {
            string file = Path.Combine(state, "player.json");
            if (!File.Exists(file))
                return null;
            string json = File.ReadAllText(file);
            Func<string, string> field = key =>
            {
                // A field counts only when its value is a quoted string of hex digits and hyphens,
                // and it is lowercased; any other value reads as missing.
                Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([0-9a-fA-F-]+)\"");
                return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
            };
            string generation = field("generation");
            if (generation == null || field("kit") == null)
                return null;   // every generation proves its kit
            // The generation must parse as a GUID, and its canonical lowercase form names the
            // folder under state.
            Guid id; if (!Guid.TryParse(generation, out id)) return null;
            string root = Path.Combine(state, id.ToString());
            return new Player {
                Kit = field("kit"),
                Exe = Path.Combine(root, "SmashTV.exe"), ExeHash = field("exe"),
                Rom = Path.Combine(root, "selected-l8.zip"), RomHash = field("rom") };
        }
        // The ROM kept by this generation still matches its recorded hash.
        public bool RomIntact()
        {
            return File.Exists(Rom) && Sha256(Rom) == RomHash;
        }
        public bool Verify()
        {
            // Both the executable and the kept ROM must exist and match their recorded hashes.
            return File.Exists(Exe) && Sha256(Exe) == ExeHash && RomIntact();
        }
    }

}
