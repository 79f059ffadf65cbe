/*
 * Runs the built channel generator as a child process against small MIS files and checks its exit
 * code, its standard error and the C sources it writes. Each test builds an MIS file with
 * WriteMis, calls Run with options, source and destination, then reads results with Output. The
 * shared folder lives only for one test: xUnit makes a new instance per test, so the constructor
 * creates it and Dispose deletes it. The Node set expands to five channels, AI0, AI1, Wave,
 * Message and DIO, which the expected sizes and addresses are traced from.
 */
namespace WsnBuild.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// Every error path ends in Environment.Exit, so these tests run the built program in a child
    /// process, the way users do, on small MIS files written to a temp folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Placeholders are, in order, the cis type, reps, name and depth.
        /// </summary>
        private const string Scalar = "<cis type=\"{0}\" reps=\"{1}\"><name>{2}</name><depth>{3}</depth><range type=\"f32\"/></cis>";

        // Scalar input AI (reps 2, depth 4), 100-point f32 waveform, 20-point string, output DIO.
        private static readonly string[] Node =
        {
            string.Format(Scalar, "ai", 2, "AI", 4),
            "<cis type=\"wo\" reps=\"1\" points=\"100\"><name>Wave</name><depth>1</depth><range type=\"f32\"/></cis>",
            "<cis type=\"so\" reps=\"1\" points=\"20\"><name>Message</name><depth>1</depth><range type=\"u8\"/></cis>",
            "<cis type=\"do\" reps=\"1\"><name>DIO</name><depth>1</depth><range type=\"u8\"/></cis>"
        };

        /// <summary>
        /// A fresh GUID per instance keeps tests that run in parallel from sharing files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "wsnbuild-" + Guid.NewGuid().ToString("N"));
        private readonly string outDir;

        public ProgramTests()
        {
            // The output folder is nested inside dir, so the recursive delete in Dispose removes
            // it too.
            outDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(outDir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string WriteMis(string architecture, IEnumerable<string> cis)
        {
            // Every call writes the same path, so a second call in one test overwrites the first
            // file.
            string path = Path.Combine(dir, "node.xml");
            File.WriteAllText(path, "<?xml version=\"1.0\"?>\n<mis architecture=\"" + architecture + "\">\n<name>Test node</name>\n" +
                String.Join("\n", cis) + "\n</mis>\n");
            return path;
        }

        private static (int exitCode, string stderr) Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            // The program DLL is expected beside the test assembly and is started through the
            // dotnet host.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WsnMakeChannelsC.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Standard error is read to the end before waiting, so a full pipe cannot block
                // the child while the parent waits for it to exit.
                string stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, stderr);
            }
        }

        private string[] Output(string file)
        {
            return File.ReadAllLines(Path.Combine(outDir, file));
        }

        [Fact]
        public void NiwsnWritesNiChannelsIntoTheDestination()
        {
            var result = Run("--niwsn", WriteMis("varsity", Node), outDir);

            Assert.Equal(0, result.exitCode);
            // niwsn writes only the C file and no header.
            Assert.Equal(new[] { "NiChannels.c" }, Directory.GetFiles(outDir).Select(Path.GetFileName));
            string[] c = Output("NiChannels.c");
            // The count is five because AI with reps 2 becomes AI0 and AI1, plus the three single
            // channels.
            Assert.Contains("EXTERN const u8 niwsn_iovNumChannels = 5;", c);
            Assert.Contains(c, l => l.StartsWith("    /* AI0 ") && l.EndsWith("IOVAttr_Input,"));
            Assert.Contains(c, l => l.StartsWith("    /* AI1 "));
            Assert.Contains("EXTERN const ChannelSize niwsn_iovChannelSize[] = {0x0004, 0x0004, 0x01a0, 0x0018, 0x0001};", c);
            // Scalars stay local on varsity for niwsn; the waveform is external, top down from 2 MB.
            Assert.Contains("static f32 niwsn_iovData_0_lo[4];", c);
            // The two halves join to 0x801ffe60, and 0x80200000 minus that is 0x1a0, the
            // waveform's 416-byte channel size, so the buffer ends exactly at the top of 2 MB.
            Assert.Contains("#define niwsn_iovData_2_lo 0xfe60", c);
            Assert.Contains("#define niwsn_iovData_2_hi 0x801f", c);
            Assert.Contains("#define WAVE_A_RAMREF 0x80000000", c);
            // The B copy starts 0x190 (400 bytes, 100 f32 points) after A, and the plain reference
            // another 400 bytes on.
            Assert.Contains("#define WAVE_B_RAMREF 0x80000190", c);
            Assert.Contains("#define WAVE_RAMREF 0x80000320", c);
        }

        [Fact]
        public void LvwsnWritesLvChannelsWithEveryChannelExternal()
        {
            var result = Run("--lvwsn", WriteMis("varsity", Node), outDir);

            Assert.Equal(0, result.exitCode);
            string[] c = Output("LvChannels.c");
            string[] h = Output("LvChannels.h");
            Assert.Contains("#define viotn_iovTimeStamp_0_lo 0xffe8", c);
            Assert.Contains("#define viotn_iovTimeStamp_0_hi 0x801f", c);
            Assert.Contains("#define viotn_iovData_0_lo 0xffc0", c);
            // Channel 4 (DIO) sits lowest, at 0x801ffdf7, and that address reappears below as the
            // read/write end.
            Assert.Contains("#define viotn_iovData_4_lo 0xfdf7", c);
            // Only non-passthrough outputs get a token slot; DIO is passthrough.
            Assert.Contains("EXTERN const u8 lvwsn_iovTokenIndexArray[] = {0, 0, 0, 1, 0};", c);
            Assert.DoesNotContain(c, l => l.Contains("_RAMREF 0x"));
            // Read area: the A/B copies from 0; write area: from their end to the lowest IOV buffer.
            Assert.Contains("EXTERN const ramReference viotn_ExtRamStartReadAddress = 0x80000000;", c);
            Assert.Contains("EXTERN const ramReference viotn_ExtRamStartWriteAddress = 0x80000320;", c);
            Assert.Contains("EXTERN const ramReference viotn_ExtRamReadWriteEndAddress = 0x801ffdf7;", c);
            // The header's free area runs from the end of the EIO regions to the lowest IOV buffer.
            Assert.Contains("#define LVWSN_EXTRAM_START    0x800004c0", h);
            // The length is 0x801ffdf7 minus 0x800004c0, which is 0x1ff937.
            Assert.Contains("#define LVWSN_EXTRAM_LENGTH   0x001ff937", h);
        }

        [Fact]
        public void PeeweeKeepsEveryBufferLocal()
        {
            var result = Run("--niwsn", WriteMis("peewee", Node), outDir);

            Assert.Equal(0, result.exitCode);
            string[] c = Output("NiChannels.c");
            // The inner sizes 416 and 24 equal the channel sizes 0x1a0 and 0x18 seen for the
            // waveform and the string.
            Assert.Contains("static f32 niwsn_iovData_2_lo[1][416];", c);
            Assert.Contains("static u8 niwsn_iovData_3_lo[1][24];", c);
            Assert.DoesNotContain(c, l => l.Contains("EIO locations") || l.Contains("RAMREF"));
        }

        [Fact]
        public void CommandLineMistakesPrintUsageAndExit1()
        {
            string mis = WriteMis("varsity", Node);

            // A missing mode option and two mode options both give the same message.
            foreach (string[] args in new[] { new[] { mis, outDir }, new[] { "--niwsn", "--lvwsn", mis, outDir } })
            {
                var result = Run(args);
                Assert.Equal(1, result.exitCode);
                Assert.Contains("exactly one of the options --niwsn or --lvwsn", result.stderr);
            }

            // A missing destination, and -h even with otherwise valid arguments, both print usage.
            foreach (string[] args in new[] { new[] { "--niwsn", mis }, new[] { "-h", "--niwsn", mis, outDir } })
            {
                var result = Run(args);
                Assert.Equal(1, result.exitCode);
                Assert.StartsWith("Usage: WsnMakeChannelsC.exe", result.stderr);
            }
            // No failed run may leave a file behind.
            Assert.Empty(Directory.GetFiles(outDir));
        }

        [Fact]
        public void UnreadableXmlIsRefused()
        {
            // A missing file and a malformed file give the same error prefix, and the second case
            // also checks that the path is named.
            var missing = Run("--niwsn", Path.Combine(dir, "none.xml"), outDir);
            Assert.Equal(1, missing.exitCode);
            Assert.Contains("Error: Could not open XML source file", missing.stderr);

            string malformed = Path.Combine(dir, "bad.xml");
            File.WriteAllText(malformed, "<mis architecture=\"varsity\"><cis>");
            var result = Run("--niwsn", malformed, outDir);
            Assert.Equal(1, result.exitCode);
            Assert.Contains("Error: Could not open XML source file " + malformed, result.stderr);
        }

        [Fact]
        public void UnknownArchitectureIsRefused()
        {
            // The architecture name must match exactly, so a name that only begins with varsity is
            // refused.
            var result = Run("--niwsn", WriteMis("varsity2", Node), outDir);

            Assert.Equal(1, result.exitCode);
            Assert.Contains("Error: MIS architecture must be varsity or peewee: varsity2", result.stderr);
        }

        [Fact]
        public void AtMost32MisEntriesAreTakenBeforeRepsAreExpanded()
        {
            // 32 entries with reps 2 give 64 channels, so the limit counts MIS entries before
            // expansion.
            var taken = Run("--niwsn", WriteMis("peewee", Enumerable.Range(0, 32).Select(i => string.Format(Scalar, "ai", 2, "AI" + i, 1))), outDir);
            Assert.Equal(0, taken.exitCode);
            Assert.Contains("EXTERN const u8 niwsn_iovNumChannels = 64;", Output("NiChannels.c"));

            // 33 entries with reps 1 still fail, and the message reports entries, not channels.
            var refused = Run("--niwsn", WriteMis("peewee", Enumerable.Range(0, 33).Select(i => string.Format(Scalar, "ai", 1, "AI" + i, 1))), outDir);
            Assert.Equal(1, refused.exitCode);
            Assert.Contains("Error: MIS contains too many channels: 33 found, but only 32 allowed", refused.stderr);
        }

        [Fact]
        public void LvwsnIovBuffersReachingIntoTheEioAreaAreOutOfMemory()
        {
            // 104 deep 5000-point waveforms take 2081664 bytes from the top of the 2 MB RAM, down
            // to 15488, while the EIO area from 0 takes 60016.
            string wave = "<cis type=\"wo\" reps=\"1\" points=\"5000\"><name>Wave</name><depth>104</depth><range type=\"f32\"/></cis>";
            // The lowest IOV buffer at 15488 falls below the EIO end at 60016, which is the
            // overlap the program must refuse.
            var result = Run("--lvwsn", WriteMis("varsity", new[] { wave }), outDir);

            Assert.Equal(1, result.exitCode);
            Assert.Contains("Error: External RAM IOV buffers are too deep.  Out of memory.", result.stderr);
        }
    }
}
