/*
 * Runs the command-line generator. It parses options, and needs exactly two positional arguments
 * (the XML source path, then the destination directory) and exactly one of --lvwsn or --niwsn. It
 * deserializes the XML into a MisDocument and hands that to MakeChannelC, which writes a C
 * channels file into the directory. In lvwsn mode it writes LvChannels.c and a matching
 * LvChannels.h; otherwise it writes NiChannels.c alone. Every failure prints to standard error and
 * exits with code 1.
 */
namespace WsnBuild
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Globalization;

    internal class Program
    {
        private static void Main(string[] args)
        {
            // The invariant culture makes culture-sensitive formatting and parsing on this thread,
            // such as float and decimal text, independent of the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            
            string usage = "Usage: WsnMakeChannelsC.exe <options> <sourcefilepath.xml> <dstdirectorypath>";
            optparse.optparse parser = new optparse.optparse(usage);
            // Add options to parse.
            parser.add_option("-l", "--lvwsn", optparse.optparse.optionType.boolType, "Generate LvwsnChannels.c and LvwsnChannels.h");
            parser.add_option("-n", "--niwsn", optparse.optparse.optionType.boolType, "Generate NiwsnChannels.c only");

            // Call parse_args().
            List<string> remainingArgs = new List<string>();
            Dictionary<string, string> options = parser.parse_args(args, ref remainingArgs);
            // Positional arguments are whatever parse_args did not take as options, in their
            // original order. A -h or --help run also ends here, because parse_args then leaves
            // the list empty.
            if (remainingArgs.Count != 2)
            {
                parser.display_help();
                Environment.Exit(1);
                return;
            }

            // Only bool options are registered, so parse_args has already put "false" under both
            // keys and these lookups cannot miss. Setting both flags, or neither, is rejected.
            if ((options["niwsn"] == "true" && options["lvwsn"] == "true") ||
                (options["niwsn"] == "false" && options["lvwsn"] == "false"))
            {
                Console.Error.WriteLine("Error: you must use exactly one of the options --niwsn or --lvwsn");
                parser.display_help();
                Environment.Exit(1);
                return;
            }

            XmlMis.MisDocument misDoc = null;
            try
            {
                misDoc = new XmlMis.MisDocument(remainingArgs[0]);
            }
            catch
            {
                Console.Error.WriteLine("Error: Could not open XML source file " + remainingArgs[0]);
                // Exit does not return, so misDoc is never used while it is still null.
                Environment.Exit(1);
            }

            bool lvwsn = false;
            if (options["lvwsn"] == "true")
            {
                lvwsn = true;
            }

            MakeChannelC makeChannel = new MakeChannelC(misDoc, lvwsn);

            // ready to create the new files
            string dstChannel;
            if (lvwsn)
            {
                // Path.Combine uses the separator of the running system; the file is overwritten,
                // not appended.
                dstChannel = System.IO.Path.Combine(remainingArgs[1], "LvChannels.c");
            }
            else
            {
                dstChannel = System.IO.Path.Combine(remainingArgs[1], "NiChannels.c");
            }

            try
            {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(dstChannel, false))
                {
                    // The using block flushes and closes the .c file before the header step
                    // starts. An exception thrown during generation is reported the same way as an
                    // I/O error.
                    makeChannel.EmitChannelsC(writer, lvwsn);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error opening/writing to file. Exception: {0}", e);
                Environment.Exit(1);
            }

            // Only lvwsn mode gets a header. If writing it fails, the LvChannels.c already written
            // stays on disk.
            if (lvwsn)
            {
                string dstHeader = System.IO.Path.Combine(remainingArgs[1], "LvChannels.h");
                try
                {
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(dstHeader, false))
                    {
                        makeChannel.EmitLvChannelsH(writer);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Error opening/writing to file. Exception: {0}", e);
                    Environment.Exit(1);
                }
            }
        }
    }
}
