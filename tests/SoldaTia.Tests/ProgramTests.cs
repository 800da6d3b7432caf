/*
 * Runs the command-line entry points of the probes and the exporter in process, with redirected
 * console streams, and checks their exit codes and printed output. It then covers the desktop
 * language tables and the enrollment code check. Run is the shared harness, and DesktopTests sets
 * the static current language through reflection before each lookup.
 */
using System;
using System.IO;
using DalvaLio.Lab;
using SoldaTia.Desktop;
using SoldaTia.Export;
using Xunit;

namespace SoldaTia.Tests
{
    public class ProgramTests
    {
        static int Run(Func<string[], int> main, string input, out string output, params string[] args)
        {
            // Saving all three streams lets the finally block restore them, so a failing Main
            // cannot leave later tests writing into this writer.
            TextWriter oldOut = Console.Out, oldError = Console.Error; TextReader oldIn = Console.In;
            var writer = new StringWriter();
            // Standard output and standard error share one writer, so error messages land in the
            // same captured text, in the order they were written.
            Console.SetOut(writer); Console.SetError(writer); Console.SetIn(new StringReader(input));
            // Output is captured in the finally block, so it is assigned even when main throws.
            try { return main(args); }
            finally { Console.SetOut(oldOut); Console.SetError(oldError); Console.SetIn(oldIn); output = writer.ToString(); }
        }

        [Fact]
        public void VolumeProbeSelfTestPasses()
        {
            string output;
            Assert.Equal(0, Run(VolumeProbe.Main, "", out output, "--self-test"));
            Assert.StartsWith("PASS: volume extent ABI", output);
        }

        [Fact]
        public void VssProbeFindsTheSnapshotRuntime()
        {
            string output;
            Assert.Equal(0, Run(VssProbe.Main, "", out output, "--check-runtime"));
            Assert.Equal("SNAPSHOT_RUNTIME_READY", output.Trim());
        }

        [Fact]
        public void VssProbeLabCommandRefusesOffTheLabGuest()
        {
            string output;
            // Off the lab guest, the lab command exits with 1 and still prints a JSON result with
            // passed false and the reason.
            Assert.Equal(1, Run(VssProbe.Main, "", out output, "--providers"));
            Assert.Contains("\"passed\":false", output);
            Assert.Contains("Not the disposable lab guest", output);
        }

        [Fact]
        public void LocalVhdExportRefusesWrongArgumentsAndAnEmptySelection()
        {
            string output;
            // Calling with no arguments gives exit code 2, which differs from the 1 returned for a
            // refused request.
            Assert.Equal(2, Run(LocalVhdExport.Main, "", out output));
            // The request is one JSON line on stdin; an empty disks list fails with SELECT_DISKS
            // and a null directory.
            Assert.Equal(1, Run(LocalVhdExport.Main, "{\"destination\":\"/tmp\",\"disks\":[]}\n", out output, "--export-stdin"));
            Assert.Equal("{\"type\":\"error\",\"code\":\"SELECT_DISKS\",\"directory\":null}", output.Trim());
        }
    }

    public class DesktopTests
    {
        /// <summary>
        /// Current is set through reflection on the static property, so the change holds for every
        /// later Text and TranslateExisting call in the process.
        /// </summary>
        static void Language(string language) { typeof(DesktopLanguage).GetProperty("Current").SetValue(null, language); }

        [Fact]
        public void TextFollowsTheLanguageAndFreeRowsComeFirst()
        {
            Language("en");
            // Keys are the Danish texts. In English they map to translations. In Danish, Sektor
            // comes back unchanged while Størrelse becomes VHD-størrelse. A key with no entry,
            // such as Ukendt, comes back as given.
            Assert.Equal("Sector", DesktopLanguage.Text("Sektor"));
            Assert.Equal("VHD size", DesktopLanguage.Text("Størrelse"));
            Assert.Equal("Ukendt", DesktopLanguage.Text("Ukendt"));
            Language("da");
            Assert.Equal("Sektor", DesktopLanguage.Text("Sektor"));
            Assert.Equal("VHD-størrelse", DesktopLanguage.Text("Størrelse"));
        }

        [Fact]
        public void TranslateExistingMapsShownTextToTheCurrentLanguage()
        {
            Language("da");
            // The second argument names the language the text is shown in; the text is mapped back
            // to its key and then into the current language, and text with no entry passes
            // through.
            Assert.Equal("Sektor", DesktopLanguage.TranslateExisting("Sector", "en"));
            Assert.Equal("VHD-størrelse", DesktopLanguage.TranslateExisting("VHD size", "en"));
            Assert.Equal("Ukendt", DesktopLanguage.TranslateExisting("Ukendt", "en"));
            Language("en");
            Assert.Equal("Identity", DesktopLanguage.TranslateExisting("Identitet", "da"));
        }

        [Fact]
        public void EnrollmentTakesOnlyTheRawCodeAndTheFreeEditionHasNoInstaller()
        {
            // A 40-character lowercase hex code passes; uppercase letters, a trailing newline or
            // null are refused.
            Assert.True(Enrollment.ValidCode("0123456789abcdef0123456789abcdef01234567"));
            Assert.False(Enrollment.ValidCode("0123456789ABCDEF0123456789abcdef01234567"));
            Assert.False(Enrollment.ValidCode("0123456789abcdef0123456789abcdef01234567\n"));
            Assert.False(Enrollment.ValidCode(null));
            // Installer refuses with a NotSupportedException whose message is a fixed code.
            var refusal = Assert.Throws<NotSupportedException>(() => Enrollment.Installer(Path.GetTempPath()));
            Assert.Equal("FREE_VHD_EDITION_HAS_NO_INSTALLER", refusal.Message);
        }
    }
}
