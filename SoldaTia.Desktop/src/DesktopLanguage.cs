/*
 * Loads Danish-to-English string tables from embedded JSON, picks a UI language from a saved
 * preference or the Windows UI culture, and pushes translated strings into a window's resources.
 * Danish text is the lookup key everywhere, and each table entry becomes a resource whose key is
 * derived from a hash of that Danish text. The enrollment part checks a one-time code and
 * administrator rights, then starts a PowerShell install script. It passes the code to the script
 * through an access-restricted named pipe rather than on the command line. A small row type holds
 * disk details as strings.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Markup;
using System.Reflection;

namespace SoldaTia.Desktop
{
    public static class DesktopLanguage
    {
        /// <summary>
        /// Maps Danish source text to its English translation; the Danish text itself is the
        /// fallback when no entry exists.
        /// </summary>
        static readonly Dictionary<string, string> English;
        /// <summary>
        /// Rows of free-edition text keyed by Danish text, where index 0 is Danish and index 1 is
        /// English.
        /// </summary>
        static readonly Dictionary<string, string[]> FreeText;
        /// <summary>
        /// While set, Text and TranslateExisting check FreeText before English, and Installer
        /// throws instead of building a start info.
        /// </summary>
        public static readonly bool FreeEdition = true;
        static readonly string Preference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaTia", "Desktop", "language.txt");
        public static string Current { get; private set; }

        static DesktopLanguage()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("translations.json"))
            using (var source = new StreamReader(stream, Encoding.UTF8))
                English = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(source.ReadToEnd());
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("free-vhd-text.json"))
            using (var source = new StreamReader(stream, Encoding.UTF8))
                FreeText = new JavaScriptSerializer().Deserialize<Dictionary<string, string[]>>(source.ReadToEnd());
            // The default is "da" only for a Danish UI culture; every other culture falls back to
            // "en".
            Current = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "da" ? "da" : "en";
            // A saved value overrides the default only if it is exactly "da" or "en" after
            // trimming; a missing file raises an IOException subtype and is ignored.
            try { var saved = File.ReadAllText(Preference).Trim(); if (saved == "da" || saved == "en") Current = saved; }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        /// <summary>
        /// Builds a stable resource key: "Text" followed by the 64 uppercase hex digits of the
        /// SHA-256 of the UTF-8 text, with the dashes from BitConverter removed.
        /// </summary>
        public static string Key(string text)
        {
            using (var hash = SHA256.Create())
                return "Text" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        public static string Text(string danish)
        {
            string[] freeRow;
            // The free-edition row wins over the English table; for "da" this returns row index 0.
            if (FreeEdition && FreeText.TryGetValue(danish, out freeRow)) return freeRow[Current == "en" ? 1 : 0];
            string value;
            return Current == "en" && English.TryGetValue(danish, out value) ? value : danish;
        }

        public static void Apply(Window window, string language, bool save)
        {
            // Current must be assigned before the loop so that Text returns strings in the new
            // language.
            if (language != "da" && language != "en") throw new ArgumentException("Unsupported language");
            Current = language;
            // Only keys present in the English table become window resources; FreeText-only
            // entries are not added here.
            foreach (var pair in English) window.Resources[Key(pair.Key)] = Text(pair.Key);
            // Sets the culture that WPF uses for formatting and bindings in this window.
            window.Language = XmlLanguage.GetLanguage(language == "da" ? "da-DK" : "en-GB");
            // Saving is best effort: a failure to create the folder or write the file leaves the
            // in-memory language switched anyway.
            if (save) try { Directory.CreateDirectory(Path.GetDirectoryName(Preference)); File.WriteAllText(Preference, language, Encoding.ASCII); }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
        }

        /// <summary>
        /// Re-renders an already displayed string in Current by finding which Danish key produced
        /// it under the previous language, for example an English label shown while previous is
        /// "en". Unmatched values are returned unchanged.
        /// </summary>
        public static string TranslateExisting(string value, string previous)
        {
            if (FreeEdition)
                foreach (var pair in FreeText)
                    if (value == pair.Value[previous == "en" ? 1 : 0]) return Text(pair.Key);
            foreach (var pair in English)
                if (value == (previous == "da" ? pair.Key : pair.Value)) return Text(pair.Key);
            return value;
        }
    }

    public static class Enrollment
    {
        public const string Portal = "https://soldatia.example/";

        /// <summary>Accept only the raw 40-hex one-time code shown by the portal.</summary>
        public static bool ValidCode(string value) { return value != null && System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[a-f0-9]{40}\z"); }
        public static bool Admin() { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }

        public static ProcessStartInfo Installer(string directory)
        {
            return Installer(directory, null);
        }

        public static ProcessStartInfo Installer(string directory, string pipeName)
        {
            // Install reaches this through the Process initializer, so the exception surfaces
            // before any process starts.
            if (DesktopLanguage.FreeEdition) throw new NotSupportedException("FREE_VHD_EDITION_HAS_NO_INSTALLER");
            var script = Path.GetFullPath(Path.Combine(directory, "install.ps1"));
            if (!File.Exists(script) || !File.Exists(Path.Combine(directory, "DalvaLio.Agent.exe"))) throw new InvalidOperationException("PACKAGE_MISSING");
            // Prevent extracted locations containing a quote from altering argv.
            if (script.IndexOf('"') >= 0) throw new InvalidOperationException("PACKAGE_PATH");
            // The accepted form matches what Install generates: the prefix plus
            // Guid.ToString("N"), which is 32 lowercase hex digits.
            if (pipeName != null && !System.Text.RegularExpressions.Regex.IsMatch(pipeName, @"\Asoldatia-enroll-[a-f0-9]{32}\z")) throw new InvalidOperationException("PIPE_NAME");
            return new ProcessStartInfo {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script
                    + "\" -Endpoint " + Portal + " -EnrollmentFromStdin" + (pipeName == null ? "" : " -EnrollmentPipe " + pipeName),
                WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
        }

        /// <summary>Pipe the one-time code to the installer instead of argv.</summary>
        public static async System.Threading.Tasks.Task<int> Install(string directory, string code)
        {
            // Validation and the admin check run before any pipe or process is created.
            if (!ValidCode(code)) throw new InvalidOperationException("INVALID_CODE");
            if (!Admin()) throw new InvalidOperationException("ADMIN_REQUIRED");
            var pipe = "soldatia-enroll-" + Guid.NewGuid().ToString("N");
            // Only the current user and SYSTEM may open the pipe.
            var access = new System.IO.Pipes.PipeSecurity();
            // Drops inherited rules so that only the two rules added below apply.
            access.SetAccessRuleProtection(true, false);
            access.AddAccessRule(new System.IO.Pipes.PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            access.AddAccessRule(new System.IO.Pipes.PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), System.IO.Pipes.PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            // The server is write-only and allows a single instance, so at most one client can
            // connect.
            using (var server = new System.IO.Pipes.NamedPipeServerStream(pipe, System.IO.Pipes.PipeDirection.Out, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous, 1024, 1024, access))
            using (var process = new Process { StartInfo = Installer(directory, pipe) }) {
                process.Start();
                // Both output streams are drained asynchronously so the child cannot block on a
                // full pipe buffer while this method waits.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Closing stdin gives the script end-of-file at once, since the code travels over
                // the named pipe instead.
                process.StandardInput.Close();
                // Bound the wait for the installer to connect to the pipe.
                var connected = server.BeginWaitForConnection(null, null);
                bool accepted;
                // The connection wait is capped at 30000 ms (30 seconds); if it times out, a
                // TimeoutException leaves both using blocks and disposes the pipe and the process
                // handle.
                try { accepted = await System.Threading.Tasks.Task.Run(() => connected.AsyncWaitHandle.WaitOne(30000)); if (!accepted) throw new TimeoutException("Installer did not connect"); server.EndWaitForConnection(connected); }
                finally { connected.AsyncWaitHandle.Close(); }
                // leaveOpen is true, so the using on server still owns and closes the pipe; the
                // flush sends the line before the writer is disposed.
                using (var writer = new System.IO.StreamWriter(server, Encoding.ASCII, 1024, true)) { writer.WriteLine(code); writer.Flush(); }
                code = null;
                // WaitForExit blocks, so it runs on the thread pool to keep the caller's thread
                // free.
                await System.Threading.Tasks.Task.Run(new Action(process.WaitForExit));
                await System.Threading.Tasks.Task.WhenAll(output, error);
                return process.ExitCode;
            }
        }
    }

    /// <summary>
    /// Holds disk details for display; every property is a string, so any formatting has to be done
    /// before assignment.
    /// </summary>
    public sealed class DiskRow
    {
        public string Number { get; set; }
        public string Model { get; set; }
        public string Size { get; set; }
        public string Sector { get; set; }
        public string Identity { get; set; }
        public string Bytes { get; set; }
    }
}
