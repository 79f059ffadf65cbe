/*
 * Generates C source that describes a set of I/O channels, plus a small header for the free
 * external RAM left over, from a parsed MIS document. The constructor expands each MIS entry into
 * one Channel record per repetition and decides each record's direction, passthrough, size and
 * whether its buffers are local or in external RAM. EmitChannelsC writes parallel per-channel C
 * arrays, all indexed by channel number. On varsity it takes IOV buffers downward from the top of
 * a 2 MiB external RAM and lays EIO regions upward from its base. It leaves the lowest IOV address
 * and the EIO end in fields, so EmitLvChannelsH must be called after EmitChannelsC on the same
 * instance to report the gap between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace WsnBuild
{
    class MakeChannelC
    {
        //From QuadIoCtrl.h in WSN Core
        public enum ChannelLocation
        {
            local, external
        }

        //From QuadIoCtrl.h in WSN Core
        public enum ChannelDirection
        {
            input, output
        }

        /// <summary>
        /// 2 MiB, which is 0x200000. EmitChannelsC allocates external IOV buffers downward from
        /// this address, and EmitLvChannelsH rejects a lowest IOV address above it.
        /// </summary>
        public static uint SIZE_OF_VARSITY_EXTRAM = 2 * 1024* 1024; //2048KB

        /// <summary>
        /// Added to a waveform's iovSize, and subtracted again when sizing the EIO A/B copies,
        /// which hold only the sample payload.
        /// </summary>
        public static uint SIZE_OF_WAVEFORM_HEADER = 16; //4 u32's, ssh SIZE_OF_WAVEFORM_HEADER
        
        /// <summary>
        /// Added to a string channel's iovSize in front of one byte per point.
        /// </summary>
        public static uint SIZE_OF_STRING_HEADER = 4; //4 bytes

        /// <summary>
        /// Maps each core type to the one-letter descriptor emitted per channel: 4-byte types give
        /// "d", 2-byte types "b" and 1-byte types "a". A core type missing here makes the
        /// Dictionary indexer throw KeyNotFoundException during emission.
        /// </summary>
        public static Dictionary<String, String> MisDescriptor = new Dictionary<String, String>() {
                                                                                                    { "f32",  "d" },
                                                                                                    { "u32",  "d" },
                                                                                                    { "u16",  "b" },
                                                                                                    { "u8",   "a" },
                                                                                                    { "i32",  "d" },
                                                                                                    { "i16",  "b" },
                                                                                                    { "i8",   "a" }};

        /// <summary>
        /// Byte width of each core type, used by iovSize. An unknown core type throws here as well.
        /// </summary>
        public static Dictionary<String, Int32> SizeMap = new Dictionary<String, Int32>() {
                                                                                           {"f32", sizeof(Single)},
                                                                                           {"u32", sizeof(UInt32)},
                                                                                           {"u16", sizeof(UInt16)},
                                                                                           {"u8", sizeof(byte)},
                                                                                           {"i32", sizeof(Int32)},
                                                                                           {"i16", sizeof(Int16)},
                                                                                           {"i8", sizeof(sbyte)}};

        public static String[] TypeSize = {"local", "external"};

        public static String[] validLocs = {"local", "external"};

        public static String[] validDirections = {"input", "output"};

        public static String[] validKeys = {"direction", "number", "location", "type", "depth", "relaxedTimeStamp", "passthrough"};

        /// <summary>
        /// One record per repetition of a MIS entry. The constructor keeps number equal to the
        /// record's index in the channel list, so every emitted array lines up by number.
        /// </summary>
        [Serializable]
        public class Channel
        {
            public String name;
            public Int32 number;
            public ChannelLocation location;
            public String coreType;
            public String misType; // includes "i" or "o"
            /// <summary>
            /// Equal to name, with the repetition index appended when the MIS entry has more than
            /// one rep, for example "AI0", "AI1".
            /// </summary>
            public String humanName;
            /// <summary>
            /// Number of entries in each FIFO; it multiplies every buffer size and becomes a C
            /// array dimension.
            /// </summary>
            public Int32 depth;
            public ChannelDirection direction;
            public bool relaxedTimeStamp;
            /// <summary>
            /// -1 means not passthrough. Emission reads only its sign (&gt;= 0), not the stored
            /// number.
            /// </summary>
            public Int32 passthrough;

            /// <summary>
            /// String and waveform channels need a per-entry buffer of iovSize bytes rather than a
            /// single scalar.
            /// </summary>
            public bool bigType { get { return strType || wfmType; } }
            public bool wfmType;
            public bool strType;
            /// <summary>
            /// Sample count for waveforms, or character count for strings; scalars ignore it.
            /// </summary>
            public Int32 points;
            /// <summary>
            /// Set only on varsity for waveform entries whose name lacks "User". These channels get
            /// A, B and full-size regions in EIO RAM.
            /// </summary>
            public bool allocateExtEio;

            /// <summary>
            /// Bytes per FIFO entry. For a string of 32 points this is 4 + 32 = 36. For a u16
            /// waveform of 50 points it is 16 + 2*50 = 116. Any other channel gets just the width
            /// of its core type, for example 4 for f32.
            /// </summary>
            public UInt32 iovSize
            {
                get
                {
                    if (strType)
                    {
                        return SIZE_OF_STRING_HEADER + (UInt32) points;
                    }
                    else
                    {
                        if (wfmType)
                        {
                            return SIZE_OF_WAVEFORM_HEADER + (UInt32) (SizeMap[coreType]*points);
                        }
                    }
                    return (UInt32) SizeMap[coreType];
                }
            }

            /// <summary>
            /// Every field is a value type or an immutable string, so the shallow memberwise copy
            /// shares no state that can change under it.
            /// </summary>
            public Channel Clone()
            {
                return (Channel)MemberwiseClone();
            }
        }

        /// <summary>
        /// Filled only by the constructor, in the order channels are numbered.
        /// </summary>
        private List<Channel> channels;
        /// <summary>
        /// Trimmed and lowercased; an empty value behaves like "peewee".
        /// </summary>
        private String architecture;
        private String name;
        /// <summary>
        /// EmitChannelsC sets this to the lowest IOV buffer address on varsity, or leaves it 0
        /// otherwise; EmitLvChannelsH reads it.
        /// </summary>
        private UInt32 startOfIovRam = 0;    // Byte address of LV WSN IOV start
        /// <summary>
        /// Base of the EIO A/B regions. The class never assigns it after its initial 0, so those
        /// regions start at the bottom of external RAM.
        /// </summary>
        private UInt32 startOfEioRam = 0;    // Byte address of LV WSN EIO start
        /// <summary>
        /// EmitChannelsC computes this as the end of the full-size EIO region on varsity; it marks
        /// where the LV WSN free area begins.
        /// </summary>
        private UInt32 endOfEioRam = 0;      // Byte address of LV WSN EIO end

        /// <summary>
        /// Gives each repetition of a MIS entry its own record, so the copies can carry different
        /// number and humanName values.
        /// </summary>
        public static Channel DeepChannelCopy(Channel c)
        {
            return c.Clone();
        }

        /// <summary>
        /// Keeps the class from being built without a MIS document.
        /// </summary>
        private MakeChannelC()
        {
        }

        /// <summary>
        /// Builds the channel list from src. It ends the process with exit code 1 on too many MIS
        /// entries or an unknown architecture. An empty type string or an empty range array throws
        /// on the first indexing below.
        /// </summary>
        public MakeChannelC(WsnBuild.XmlMis.MisDocument src, bool lvwsn)
        {
            // The limit is on MIS entries before reps are expanded, so the final channel count can
            // still exceed 32.
            if (src.cis.Length > 32)
            {
                Console.Error.WriteLine("Error: MIS contains too many channels: " + src.cis.Length + " found, but only 32 allowed");
                System.Environment.Exit(1);
            }

            this.name = src.name;

            this.startOfIovRam = 0; 
            this.endOfEioRam = 0;

            if (src.architecture == null)
            {
                src.architecture = "";
            }
            this.architecture = src.architecture.Trim().ToLower();

            channels = new List<Channel>();
            foreach (var ch in src.cis)
            {
                // The base number is the count so far, so an entry follows every repetition of the
                // entries before it. For example, A with 3 reps takes 0, 1 and 2, and the next
                // entry B takes 3.
                Int32 number = channels.Count;
                Channel channel = new Channel();

                channel.name = ch.name;
                channel.number = number;
                channel.depth = ch.depth;
                channel.points = (int) ch.points;

                channel.allocateExtEio = false;

                // Tests the raw first character of the type, case-sensitive and untrimmed, unlike
                // the trimmed, lowercased test in the switch below.
                if (ch.type[0] == 'w' && (!ch.name.Contains("User")) && (architecture == "varsity"))
                {
                    channel.allocateExtEio = true;
                }

                channel.wfmType = false;
                channel.strType = false;
                // Only a leading 's' or 'w' marks a big type; any other first character leaves the
                // channel scalar.
                switch (ch.type.Trim().ToLower()[0])
                {
                    case 's':
                        channel.strType = true;
                        break;
                    case 'w':
                        channel.wfmType = true;
                        break;
                }

                // The element type comes from the first range only; it drives sizes, descriptors
                // and the C array element type.
                channel.coreType = ch.range[0].type;
                channel.misType = ch.type;

                // The architecture decides where buffers live. Only varsity can place channels in
                // external RAM, and any value not listed here ends the process.
                switch (architecture)
                {
                    case "varsity":
                        channel.location = ChannelLocation.local; //default
                        //Nifpga only needs bignum channels for big types
                        if (channel.bigType)
                        {
                            channel.location = ChannelLocation.external;
                        }
                        //lvwsn RT/FPGA needs all channels set to external
                        if (lvwsn)
                        {
                            channel.location = ChannelLocation.external;
                        }
                        break;
                    case "peewee":
                    case "":
                    case "scrimmage":
                        channel.location = ChannelLocation.local;
                        break;
                    default:
                        Console.Error.WriteLine("Error: MIS architecture must be varsity or peewee: " + src.architecture);
                        System.Environment.Exit(1);
                        break;
                }


                //Determine channel direction and passthrough specification
                var type = ch.type.Trim();
                // Direction comes from the last character of the trimmed type. Only a lowercase
                // 'i' gives input; anything else is output.
                channel.direction = ChannelDirection.output;
                if (type[type.Length - 1] == 'i')
                {
                    channel.direction = ChannelDirection.input;
                }

                channel.passthrough = -1;
                // The name must be longer than the 10-character prefix, so a name of exactly
                // "__config__" does not qualify.
                if (channel.direction == ChannelDirection.output && channel.name.Length > 10 &&
                    channel.name.Substring(0, 10) == "__config__")
                {
                    channel.passthrough = channel.number;
                }

                //Need this for viotn slot3 wiring back to viotn slot7 pin 14
                if (channel.direction == ChannelDirection.output && channel.name.Equals("DIO"))
                {
                    channel.passthrough = channel.number;
                }

                //Outside lvwsn all output tokens are passthrough
                if (channel.direction == ChannelDirection.output && !lvwsn)
                {
                    channel.passthrough = channel.number;
                }

                // Only the value 1 counts as set; any other value clears the flag.
                channel.relaxedTimeStamp = (ch.relaxedTimeStamp == 1);

                //Handle channel deeper than a single deep
                for (Int32 loopCtr = 0; loopCtr < ch.reps; loopCtr++)
                {
                    // A reps value of 0 adds no channel for this entry, and the next entry then
                    // reuses the same base number.
                    Channel childChannel = DeepChannelCopy(channel);

                    // Copy k gets base + k, which keeps number equal to the list index.
                    childChannel.number = channel.number + loopCtr;
                    childChannel.humanName = childChannel.name;
                    if (ch.reps > 1)
                    {
                        childChannel.humanName += loopCtr.ToString();
                    }

                    channels.Add(childChannel);
                }
            }
        }

        /// <summary>
        /// Writes the whole C file in one pass. Every per-channel array uses list order, so entry i
        /// describes channel i. On varsity it also lays out external RAM and stores startOfIovRam
        /// and endOfEioRam for EmitLvChannelsH. With lvwsn every public symbol is written twice:
        /// once with the viotn prefix and once with the lvwsn prefix.
        /// </summary>
        public void EmitChannelsC(StreamWriter f, bool lvwsn)
        {
            // Plain LF line ends; "\n" inside a string adds blank lines, while the enum text below
            // carries its own "\r\n".
            f.NewLine = "\n";

            // Buffered memory-map table with number, name, address and length columns. It is
            // written to the file only on varsity, after all allocations are known.
            StringWriter lvWsnDefCommentBlock = new StringWriter();

            lvWsnDefCommentBlock.NewLine = "\n";
            lvWsnDefCommentBlock.WriteLine("//---------------------------------------------------------------");
            lvWsnDefCommentBlock.WriteLine("// {0,-2} {1,-30} {2:x8} {3:x}",
                "#", "Channel type", "Address", "Length");
            lvWsnDefCommentBlock.WriteLine("//");

            String objectName = null;
            if (lvwsn)
            {
                objectName = "viotn";
            }
            else
            {
                objectName = "niwsn";
            }

            //Used to maintain a "top of VIOTN mem" pointer for allocating arrays
            UInt32 varsityIovEioArraySz = SIZE_OF_VARSITY_EXTRAM;

            //Cursor through the EIO A/B read regions; it ends as the start of the write area
            UInt32 startOfEioWrite = startOfEioRam;

            // Reset so that a repeated call lays out memory from scratch; endOfEioRam is
            // recomputed only on varsity.
            startOfIovRam = 0;
            endOfEioRam = 0;

            String niDataSection = null;
            if (objectName == "viotn")
            {
                niDataSection = "#pragma DATA_SECTION(\".lvbss\")";
            }
            else
            {
                niDataSection = "#pragma DATA_SECTION(\".niwsn\")";
            }

            //The array pragma follows the "wsnchannels.c" format, do not change case or formatting
            f.WriteLine("//=====================================================================");
            // Uses the local clock, so the generated file changes on every run.
            f.WriteLine("//  Autogenerated at {0}", System.DateTime.Now);
            f.WriteLine("//  {0}", name);
            f.WriteLine("//  Copyright Contoso Corporation.  All Rights Reserved.");
            f.WriteLine("//=====================================================================\n\n");

            f.WriteLine("//=====================================================================");
            f.WriteLine("//  Includes and Defines");
            f.WriteLine("//=====================================================================");
            //lvwsn/reset.c must include firmware.h FIRST, others must not
            if (lvwsn)
            {
                f.WriteLine("#include \"firmware.h\"\n");
                f.WriteLine("typedef enum IOVAttr_enum {\r\n" +
                    "IOVAttr_Big = 1 << 0,\r\n" +
                    "IOVAttr_ExtRam = 1 << 1,\r\n" +
                    "IOVAttr_Input = 1 << 2,\r\n" +
                    "IOVAttr_Output = 1 << 3,\r\n" +
                    "IOVAttr_RelaxedTimestamp = 1 << 4,\r\n" +
                    "IOVAttr_Passthrough = 1 << 5,\r\n" +
                    "IOVAttr_Waveform = 1 << 6,\r\n" +
                    "IOVAttr_String = 1 << 7\r\n" +
                    "} IOVAttr;\r\n");
            }
            else
            {
                f.WriteLine("#include \"Common.h\"");
                f.WriteLine("#define DECLARING_IOV_FIFOS");
                f.WriteLine("#include \"Channels.h\"\n");
            }

            f.WriteLine("#if defined(__cplusplus)");
            f.WriteLine("    #define EXTERN extern \"C\"");
            f.WriteLine("#else");
            f.WriteLine("    #define EXTERN");
            f.WriteLine("#endif\n");

            f.WriteLine("//=====================================================================");
            f.WriteLine("//  Describe the channels");
            f.WriteLine("//=====================================================================");
            if (lvwsn)
            {
                f.WriteLine("\n");
                f.WriteLine("//NOTE: in process of migrating from viotn prefix to lvwsn prefix");
                f.WriteLine("//      NI WSN will migrate at some future point and deprecate viotn.");
                f.WriteLine("//      Meanwhile, all symbols for LV WSN are duplicated with lvwsn prefix.");
            }
            // Counts channels after repetitions are expanded, not MIS entries.
            f.WriteLine("EXTERN const u8 " + objectName + "_iovNumChannels = " + channels.Count + ";");
            if (lvwsn)
            {
                f.WriteLine("EXTERN const u8 lvwsn_iovNumChannels = " + channels.Count + ";");
            }

            List<String> sizeList = new List<string>();
            foreach (Channel ch in this.channels)
            {
                // At least four hex digits; for example, an iovSize of 416 prints as 0x01a0.
                sizeList.Add("0x" + ch.iovSize.ToString("x4"));
            }
            f.WriteLine("EXTERN const ChannelSize " + objectName + "_iovChannelSize[] = {" + String.Join(", ", sizeList.ToArray()) + "};");
            if (lvwsn)
            {
                f.WriteLine("EXTERN const ChannelSize lvwsn_iovChannelSize[] = {" + String.Join(", ", sizeList.ToArray()) + "};");
            }

            List<String> depthList = new List<string>();
            foreach (Channel ch in this.channels)
            {
                depthList.Add(ch.depth.ToString());
            }
            f.WriteLine("EXTERN const u8 " + objectName + "_iovChannelDepth[] = {" + String.Join(", ", depthList.ToArray()) + "};");
            if (lvwsn)
            {
                f.WriteLine("EXTERN const u8 lvwsn_iovChannelDepth[] = {" + String.Join(", ", depthList.ToArray()) + "};");
            }

            List<String> attrList = new List<string>();
            foreach (Channel ch in this.channels)
            {
                // Each channel's flags are OR'd together. Direction always adds Input or Output,
                // so no entry is empty; a waveform input gives "IOVAttr_Input | IOVAttr_Big |
                // IOVAttr_Waveform". The padded humanName goes into a C comment ahead of each
                // entry.
                var channelAttrs = new List<string>();
                if (ch.direction == ChannelDirection.input)
                {
                    channelAttrs.Add("IOVAttr_Input");
                }
                if (ch.direction == ChannelDirection.output)
                {
                    channelAttrs.Add("IOVAttr_Output");
                }
                if (ch.bigType)
                {
                    channelAttrs.Add("IOVAttr_Big");
                }
                if (ch.relaxedTimeStamp)
                {
                    channelAttrs.Add("IOVAttr_RelaxedTimestamp");
                }
                if (ch.passthrough >= 0)
                {
                    channelAttrs.Add("IOVAttr_Passthrough");
                }
                if (ch.wfmType)
                {
                    channelAttrs.Add("IOVAttr_Waveform");
                }
                if (ch.strType)
                {
                    channelAttrs.Add("IOVAttr_String");
                }
                attrList.Add("/* " + ch.humanName.PadRight(25) + " */ " + String.Join(" | ", channelAttrs.ToArray()));
            }
            f.WriteLine("EXTERN const u8 " + objectName + "_iovChannelAttrs[] = {\n    " + String.Join(",\n    ", attrList.ToArray()) + "\n};");
            if (lvwsn)
            {
                f.WriteLine("EXTERN const u8 lvwsn_iovChannelAttrs[] = {\n    " + String.Join(",\n    ", attrList.ToArray()) + "\n};");
            }

            // Each channel gets its core type's letter as a quoted C string, so a u16 channel
            // emits "b".
            List<String> descriptorList = new List<string>();
            foreach (Channel ch in this.channels)
            {
                switch (ch.misType[0])
                {
                    case 's':
                    case 'w':
                        descriptorList.Add("\"" + MisDescriptor[ch.coreType] + "\"");
                        break;
                    default:
                        descriptorList.Add("\"" + MisDescriptor[ch.coreType] + "\"");
                        break;
                }
            }
            f.WriteLine("EXTERN const char* const " + objectName + "_iovChannelDescriptor[] = {" + String.Join(", ", descriptorList.ToArray()) + "};");
            if (lvwsn)
            {
                f.WriteLine("EXTERN const char* const lvwsn_iovChannelDescriptor[] = {" + String.Join(", ", descriptorList.ToArray()) + "};");
            }

            if (lvwsn)
            {
                f.WriteLine("\n");

                List<String> coreTypeList = new List<String>();
                foreach (Channel ch in this.channels)
                {
                    // Strings are labelled char whatever their core type, types starting with 'd'
                    // become bool, and the rest use the core type name, for example
                    // IOVCoreType_f32.
                    if (ch.strType)
                    {
                        // handle char/string by ignoring real type, labeling as char
                        coreTypeList.Add("    IOVCoreType_char");
                    }
                    else
                    {
                        if (ch.misType[0] == 'd')
                            coreTypeList.Add("    IOVCoreType_bool");
                        else
                            coreTypeList.Add("    IOVCoreType_" + ch.coreType);
                    }
                }
                f.WriteLine("EXTERN const u8 lvwsn_iovChannelCoreTypes[] = {\n" + String.Join(",\n", coreTypeList.ToArray()) + "\n};\n");
            }

            if (lvwsn)
            {
                List<String> nameList = new List<string>();
                foreach (Channel ch in this.channels)
                {
                    // Quoted as stored, in channel order, to match the other per-channel arrays.
                    nameList.Add("    " + '"' + ch.humanName + '"');
                }

                f.WriteLine("EXTERN const char* const lvwsn_iovChannelName[] = {\n" + String.Join(",\n", nameList.ToArray()) + "\n};\n");
            }

            f.WriteLine("\n\n//=====================================================================");
            f.WriteLine("//  Declare the timestamp FIFOs");
            f.WriteLine("//=====================================================================");

            var fifoList = new List<string>();
            foreach (Channel ch in this.channels)
            {
                // Output channels get no timestamp storage; both halves are 0.
                if (ch.direction == ChannelDirection.output)
                {
                    f.WriteLine("#define " + objectName + "_iovTimeStamp_" + ch.number + "_lo 0");
                    f.WriteLine("#define " + objectName + "_iovTimeStamp_" + ch.number + "_hi 0");
                }
                else if (objectName == "niwsn" || (objectName == "viotn" && architecture != "varsity"))
                {
                    f.WriteLine(niDataSection);
                    f.WriteLine("static TimeStamp " + objectName + "_iovTimeStamp_" + ch.number + "_lo[" + ch.depth + "];");
                    f.WriteLine("#define " + objectName + "_iovTimeStamp_" + ch.number + "_hi 0");
                }
                else
                {
                    // With depth 4 this takes 24 bytes: 0x200000 - 0x18 = 0x1FFFE8.
                    UInt32 iovTsSize = 6 * (UInt32)ch.depth; // 6 bytes per timestamp
                    // No floor check is made here; running below the EIO end or wrapping below
                    // zero is caught in EmitLvChannelsH.
                    varsityIovEioArraySz -= iovTsSize;
                    // The 32-bit address is split into u16 words. For 0x1FFFE8 the low word is
                    // 0xffe8, and the high word is 0x001f with bit 15 set, giving 0x801f. Bit 15
                    // of the high word is bit 31 of the address, the same bit OR'd into the RAMREF
                    // and ExtRam values below.
                    f.WriteLine("#define " + objectName + "_iovTimeStamp_" + ch.number + "_lo 0x{0:x4}", (UInt16)(varsityIovEioArraySz & 0xffff));
                    f.WriteLine("#define " + objectName + "_iovTimeStamp_" + ch.number + "_hi 0x{0:x4}", (UInt16)(((varsityIovEioArraySz >> 16) & 0xffff) | 0x8000));
                    lvWsnDefCommentBlock.WriteLine("// {0,-2} {1,-30} {2:x8} {3:x}", ch.number, ch.humanName + "_iovTimeStamp", varsityIovEioArraySz, iovTsSize);
                }
                // Each channel adds a (lo, hi) pair; for static arrays the lo entry is the array
                // address cast to u16.
                fifoList.Add("(u16)" + objectName + "_iovTimeStamp_" + ch.number + "_lo, (u16)" + objectName + "_iovTimeStamp_" + ch.number + "_hi");
            }
            f.WriteLine("\nEXTERN const u16 " + objectName + "_iovTimeStampFifo[] = {\n    " + String.Join(",\n    ", fifoList.ToArray()) + "\n};\n");
            if (lvwsn)
            {
                f.WriteLine("\nEXTERN const u16 lvwsn_iovTimeStampFifo[] = {\n    " + String.Join(",\n    ", fifoList.ToArray()) + "\n};\n");
            }


            f.WriteLine("\n\n//=====================================================================");
            f.WriteLine("//  Declare the data FIFOs");
            f.WriteLine("//=====================================================================");

            fifoList = new List<string>();
            foreach (Channel ch in this.channels)
            {
                // Local channels get static arrays. External channels, which only varsity
                // produces, are carved downward from the same running top used for timestamps.
                if (ch.location == ChannelLocation.local)
                {
                    f.WriteLine(niDataSection);
                    if (ch.bigType)
                    {
                        // Big types get one row of iovSize elements per FIFO entry.
                        f.WriteLine("static " + ch.coreType + " " + objectName + "_iovData_" + ch.number + "_lo[" + ch.depth + "][" + ch.iovSize + "];");
                    }
                    else
                    {
                        f.WriteLine("static " + ch.coreType + " " + objectName + "_iovData_" + ch.number + "_lo[" + ch.depth + "];");
                    }
                    f.WriteLine("#define " + objectName + "_iovData_" + ch.number + "_hi 0");
                }
                else
                {
                    // An f32 waveform of 100 points with depth 2 takes 416 * 2 = 832 bytes below
                    // the current top.
                    UInt32 iovDataSize = ch.iovSize * (UInt32)ch.depth;
                    varsityIovEioArraySz -= iovDataSize;

                    f.WriteLine("#define " + objectName + "_iovData_" + ch.number + "_lo 0x{0:x4}", (UInt16)(varsityIovEioArraySz & 0xffff));
                    f.WriteLine("#define " + objectName + "_iovData_" + ch.number + "_hi 0x{0:x4}", (UInt16)(((varsityIovEioArraySz >> 16) & 0xffff) | 0x8000));

                    lvWsnDefCommentBlock.WriteLine("// {0,-2} {1,-30} {2:x8} {3:x}", ch.number, ch.humanName, varsityIovEioArraySz, iovDataSize);
                }
                fifoList.Add("(u16)" + objectName + "_iovData_" + ch.number + "_lo, (u16)" + objectName + "_iovData_" + ch.number + "_hi");
            }
            f.WriteLine("\nEXTERN const u16 " + objectName + "_iovDataFifo[] = {\n    " + String.Join(",\n    ", fifoList.ToArray()) + "\n};\n");
            if (lvwsn)
            {
                f.WriteLine("\nEXTERN const u16 lvwsn_iovDataFifo[] = {\n    " + String.Join(",\n    ", fifoList.ToArray()) + "\n};\n");
            }


            f.WriteLine("\n\n//=====================================================================");
            f.WriteLine("//  Declare the output tokens information");
            f.WriteLine("//=====================================================================");

            // Only non-passthrough outputs get a slot in the token arrays, numbered in order.
            // Every other channel gets index 0. For in, out, in, out the index array is {0, 0, 0,
            // 1} and the size is 2. Outside lvwsn every output is passthrough, so the size is 0.
            var nOutputChannels = 0;
            var tokenIndexList = new List<String>();
            foreach (Channel ch in this.channels)
            {
                if (ch.direction == ChannelDirection.output && ch.passthrough < 0)
                {
                    tokenIndexList.Add(nOutputChannels.ToString());
                    ++nOutputChannels;
                }
                else
                {
                    tokenIndexList.Add("0");
                }
            }
            f.WriteLine("EXTERN const u8 " + objectName + "_iovTokenArraySize = " + nOutputChannels.ToString() + ";\n");
            if (lvwsn)
            {
                f.WriteLine("EXTERN const u8 lvwsn_iovTokenArraySize = " + nOutputChannels.ToString() + ";\n");
            }

            //Avoid zero size arrays: use null pointers instead
            if (nOutputChannels == 0)
            {
                f.WriteLine("#define " + objectName + "_iovLatchedTokenArray_lo ((u8*)0)");
                f.WriteLine("#define " + objectName + "_iovAccumTokenArray_lo ((u8*)0)");
            }
            else
            {
                f.WriteLine(niDataSection);
                f.WriteLine("static u8 " + objectName + "_iovLatchedTokenArray_lo[" + nOutputChannels.ToString() + "];");

                f.WriteLine(niDataSection);
                f.WriteLine("static u8 " + objectName + "_iovAccumTokenArray_lo[" + nOutputChannels.ToString() + "];");
            }

            // Points at the static array, or at the null-pointer macro when there are no token
            // slots.
            f.WriteLine("EXTERN u8* const " + objectName + "_iovLatchedTokenArray = " + objectName + "_iovLatchedTokenArray_lo;");
            if (lvwsn)
            {
                f.WriteLine("EXTERN u8* const lvwsn_iovLatchedTokenArray = " + objectName + "_iovLatchedTokenArray_lo;");
            }
            f.WriteLine("EXTERN u8* const " + objectName + "_iovAccumTokenArray = " + objectName + "_iovAccumTokenArray_lo;");
            if (lvwsn)
            {
                f.WriteLine("EXTERN u8* const lvwsn_iovAccumTokenArray = " + objectName + "_iovAccumTokenArray_lo;");
            }

            f.WriteLine();

            f.WriteLine("EXTERN const u8 " + objectName + "_iovTokenIndexArray[] = {" + String.Join(", ", tokenIndexList.ToArray()) + "};");
            if (lvwsn)
            {
                f.WriteLine("EXTERN const u8 lvwsn_iovTokenIndexArray[] = {" + String.Join(", ", tokenIndexList.ToArray()) + "};");
            }

            f.WriteLine();

            //Unprotect memory regions for Varsity use if needed
            if (this.architecture == "varsity")
            {
                if (!lvwsn)  //LV WSN has this written already
                {
                    f.WriteLine("\n\n//=====================================================================");
                    f.WriteLine("//  Declare the EIO locations");
                    f.WriteLine("//=====================================================================");
                }

                lvWsnDefCommentBlock.WriteLine("//");
                foreach (var ab in "AB")
                {
                    foreach (Channel ch in this.channels)
                    {
                        if (ch.allocateExtEio)
                        {
                            // The A/B copies hold the payload without the waveform header. An f32
                            // waveform of 100 points has iovSize 416, so each copy takes 400
                            // bytes. With one such channel, A spans 0 to 400 and B spans 400 to
                            // 800.
                            UInt32 iovDataSize = ch.iovSize - SIZE_OF_WAVEFORM_HEADER;

                            if (!lvwsn)  //LV WSN has this written already
                            {
                                // The value has bit 31 set, so x4 still prints all eight hex
                                // digits.
                                f.WriteLine("#define " + ch.humanName.ToUpper() + "_" + ab + "_RAMREF 0x{0:x4}", (startOfEioWrite | 0x80000000));
                                lvWsnDefCommentBlock.WriteLine("// {0,-2} {1,-30} {2:x8} {3:x}", ch.number, ch.humanName + "_" + ab + "_RAMREF", startOfEioWrite, iovDataSize);
                            }
                            // Advanced even in lvwsn mode, where no defines are written, so the
                            // boundaries emitted later stay correct.
                            startOfEioWrite += iovDataSize;
                        }
                    }
                }

                // The full-size regions follow the B copies. In the example above the region
                // starts at 800 (0x320) and, at 416 bytes, ends at 1216 (0x4C0).
                endOfEioRam = startOfEioWrite;
                foreach (var ch in this.channels)
                {
                    if (ch.allocateExtEio)
                    {
                        UInt32 iovDataSize = ch.iovSize;

                        if (!lvwsn)  //LV WSN has this written already
                        {
                            f.WriteLine("#define " + ch.humanName.ToUpper() + "_RAMREF 0x{0:x4}", (endOfEioRam | 0x80000000));
                            lvWsnDefCommentBlock.WriteLine("// {0,-2} {1,-30} {2:x8} {3:x}", ch.number, ch.humanName + "_RAMREF", endOfEioRam, iovDataSize);
                        }
                        endOfEioRam += iovDataSize;
                    }
                }
                f.WriteLine("\n\n");
            }


            lvWsnDefCommentBlock.WriteLine("//---------------------------------------------------------------");
            
            if (this.architecture == "varsity")
            {
                if (lvwsn)
                {
                    f.WriteLine("//=====================================================================");
                    f.WriteLine("//  Declare the Ext RAM user boundaries");
                    f.WriteLine("//=====================================================================");
                    // Read area is startOfEioRam to startOfEioWrite (the A/B copies) and write area
                    // is startOfEioWrite to the lowest IOV buffer; the third value is that lowest
                    // IOV address.
                    f.WriteLine("EXTERN const ramReference viotn_ExtRamStartReadAddress = 0x{0:x8};", (startOfEioRam | 0x80000000));
                    f.WriteLine("EXTERN const ramReference viotn_ExtRamStartWriteAddress = 0x{0:x8};", (startOfEioWrite | 0x80000000));
                    f.WriteLine("EXTERN const ramReference viotn_ExtRamReadWriteEndAddress = 0x{0:x8};", (varsityIovEioArraySz | 0x80000000));
                    f.WriteLine("\n\n");

                    f.WriteLine("//=====================================================================");
                    f.WriteLine("//  Declare the IOV locations");
                    f.WriteLine("//=====================================================================");
                }
                f.Write(lvWsnDefCommentBlock.ToString());

                // Records the lowest IOV address for EmitLvChannelsH. On other architectures it
                // stays 0 from the reset above.
                startOfIovRam = varsityIovEioArraySz;
            }
        }

        /// <summary>
        /// Depends on the fields set by EmitChannelsC, so it must follow that call on the same
        /// instance. The free area runs from the EIO end up to the lowest IOV buffer. Off varsity
        /// both values are 0, which gives start 0x80000000, length 0, and passes the check.
        /// </summary>
        public void EmitLvChannelsH(StreamWriter f)
        {
            f.NewLine = "\n";
            f.WriteLine("//---------------------------------------------------------------");
            f.WriteLine("//  Autogenerated at {0}", System.DateTime.Now);
            f.WriteLine("//  {0}", name);
            f.WriteLine("//  External RAM area accessible to LV WSN memory allocation");
            f.WriteLine("//  Copyright Contoso Corporation.  All Rights Reserved.");
            f.WriteLine("//---------------------------------------------------------------");

            f.WriteLine("#define LVWSN_EXTRAM_START    0x{0:x8}", ((endOfEioRam) | 0x80000000));
            // Subtracted before the check below, so when the IOV buffers have grown down past the
            // EIO end this wraps to a huge unsigned length; the exit after it stops the header
            // from being used, but the line is already written. IOV buffers that wrapped below
            // zero leave startOfIovRam above the external RAM size.
            f.WriteLine("#define LVWSN_EXTRAM_LENGTH   0x{0:x8}", startOfIovRam - endOfEioRam);

            // The exit code 1 signals a failed build; the header text has already been written by
            // then.
            if (endOfEioRam > startOfIovRam || startOfIovRam > SIZE_OF_VARSITY_EXTRAM)
            {
                Console.Error.WriteLine("Error: External RAM IOV buffers are too deep.  Out of memory.");
                System.Environment.Exit(1);
            }
        }
    }
}
