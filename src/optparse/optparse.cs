// Partial port of Python's optparse module to C#.
// Provides a fairly simple interface for using command-line options.

namespace optparse
{
    using System;
    using System.Collections.Generic;

    internal class optparse
    {
        /// <summary>
        /// Only boolType changes how an option is parsed, because it takes no value. integerType
        /// adds hex and range handling for the short form. floatType and stringType values are
        /// stored as raw text.
        /// </summary>
        public enum optionType
        {
            boolType,
            floatType,
            integerType,
            stringType
        }

        /// <summary>
        /// dest is the key under which parse_args stores the value; metavar is only used in help
        /// text.
        /// </summary>
        struct option
        {
            public string optionName;
            public string longOptionName;
            public optionType type;
            public string dest;
            public string help;
            public string metavar;
        }

        /// <summary>
        /// Prints the usage line, then one entry per option in the order they were added. Bool
        /// options show as "-l, --lvwsn"; value options show their metavar, e.g. "-c COUNT,
        /// --count=COUNT". Entries shorter than 30 characters are padded to a 30-wide column and
        /// followed by the help text. Longer entries put the help text on its own indented line.
        /// </summary>
        public void display_help()
        {
            Console.Error.WriteLine(_usage);
            Console.Error.WriteLine();
            
            string optBuf;
            foreach (option opt in options)
            {
                if (opt.type == optionType.boolType)
                {
                    optBuf = string.Format("  {0}, {1}",
                                     opt.optionName, opt.longOptionName);
                }
                else
                {
                    optBuf = string.Format("  {0} {1}, {2}={1}",
                                     opt.optionName, opt.metavar, opt.longOptionName);
                }
                if (optBuf.Length < 30)
                {
                    Console.Error.WriteLine("{0,-30} {1}", optBuf, opt.help);
                }
                else
                {
                    Console.Error.WriteLine("{0}", optBuf);
                    Console.Error.WriteLine("                               {0}", opt.help);
                }
            }
        }

        /// <summary>
        /// parse_args tries options in this order, and the first match wins.
        /// </summary>
        private List<option> options = new List<option>();
        private string _usage = "";

        public optparse(string usage = "")
        {
            _usage = usage;
        }

        public void add_option(string option, string longOption, optionType type, string help = "", string dest = "", string metavar = "")
        {
            option opt;
            opt.optionName = option;
            opt.longOptionName = longOption;
            opt.type = type;
            opt.dest = dest;
            opt.help = help;
            opt.metavar = metavar;

            // derive metavar and dest from the long option name if they were omitted
            char[] dashes = { '-' };

            // TrimStart removes all leading dashes. For "--lvwsn" the metavar becomes "LVWSN" and
            // dest becomes "lvwsn", which is the key Program reads.
            if (metavar == "")
            {
                opt.metavar = longOption.TrimStart(dashes).ToUpper();
            }

            if (dest == "")
            {
                opt.dest = longOption.TrimStart(dashes);
            }
            options.Add(opt);
        }

        // Return a dictionary of option and remaining non-parse args
        public Dictionary<string, string> parse_args(string[] args, ref List<string> trueArgs)
        {
            // Every value is a string: bools are "true" or "false", and integers are decimal text.
            // Error paths return emptyDict rather than a partly filled result, so callers see no
            // keys at all.
            Dictionary<string, string> optionReturn = new Dictionary<string, string>();
            Dictionary<string, string> emptyDict = new Dictionary<string, string>();

            // Check for help/-h args
            foreach (string arg in args)
            {
                // Help is checked before anything else, case-insensitively and anywhere in the
                // list. It returns an empty dictionary and leaves trueArgs untouched.
                if ((arg.ToLower() == "-h") || (arg.ToLower() == "--help"))
                {
                    display_help();
                    return optionReturn;
                }
            }

            // Only bool options get a default. A value option that is not given has no key, so
            // callers must check for it before indexing.
            foreach (option opt in options)
            {
                if (opt.type == optionType.boolType)
                {
                    // default to false when bool args are not passed
                    optionReturn.Add(opt.dest, "false");
                }
            }
            // The loop works on a copy. Each pass examines the head and removes it at the bottom,
            // with one extra removal when a short option consumes its value.
            List<string> myTrueArgs = new List<string>(args);
            while (myTrueArgs.Count > 0)
            {
                bool found = false;
                foreach (option opt in options)
                {
                    // Look for this option
                    if (myTrueArgs[0].Contains(opt.optionName) &&
                        myTrueArgs[0].Substring(0, opt.optionName.Length).Contains(opt.optionName))
                    {
                        if (opt.type == optionType.boolType)
                        {
                            // Repeating a bool flag is allowed; the value simply stays "true".
                            optionReturn[opt.dest] = "true";
                            found = true;
                            break;
                        }
                        else if (myTrueArgs.Count > 1)
                        {
                            // make sure option hasn't already been used
                            if (optionReturn.ContainsKey(opt.dest))
                            {
                                // A value option may appear only once. A second occurrence, in
                                // either the short or the long form, prints help and fails.
                                display_help();
                                return emptyDict;
                            }                           

                            // if we are dealing with an int type, allow hex input
                            if(opt.type == optionType.integerType)
                            {
                                // A 0x or 0X prefix is read as unsigned 32-bit hex and stored in
                                // decimal, so "0x1F" becomes "31". Bad digits, an empty remainder,
                                // or values above FFFFFFFF land in the catch.
                                if (myTrueArgs[1].Length >= 2 && myTrueArgs[1].Substring(0, 2).ToLower() == "0x")
                                {
                                    uint intVal;
                                    // Try to convert hex values.
                                    try
                                    {
                                        intVal = Convert.ToUInt32(myTrueArgs[1].Substring(2), 16);
                                    }
                                    catch
                                    {
                                        display_help();
                                        return emptyDict;
                                    }
                                    optionReturn.Add(opt.dest, intVal.ToString());
                                }
                                else
                                {
                                    try
                                    {
                                        // Decimal input is only checked to fit a signed 64-bit
                                        // integer. The original text is stored, not the parsed
                                        // number.
                                        Convert.ToInt64(myTrueArgs[1]);
                                    }
                                    catch
                                    {
                                        display_help();
                                        return emptyDict;
                                    }
                                    optionReturn.Add(opt.dest, myTrueArgs[1]);                                                                        
                                }
                            }
                            else
                            {
                                optionReturn.Add(opt.dest, myTrueArgs[1]);
                            }

                            // Remove this arg from the list.
                            myTrueArgs.RemoveAt(0);

                            // The option name is removed just above and its value at the loop
                            // bottom, so "-c 5" consumes both arguments.
                            found = true;
                            break;
                        }
                        else
                        {
                            // invalid input, output help
                            display_help();
                            // A short value option that is the last argument has no value to take.
                            return emptyDict;
                        }
                    }
                    // The same prefix rule as for the short name applies here; a bool long option
                    // takes no value.
                    if (myTrueArgs[0].Contains(opt.longOptionName) &&
                        myTrueArgs[0].Substring(0, opt.longOptionName.Length).Contains(opt.longOptionName))
                    {
                        if (opt.type == optionType.boolType)
                        {
                            optionReturn[opt.dest] = "true";
                            found = true;
                            break;
                        }
                        else
                        {
                            // A long value option needs "=" right after its name: "--count=5"
                            // stores "5", while "--count" alone fails. Unlike the short form,
                            // integers get no hex conversion or range check here.
                            if (myTrueArgs[0].Length < opt.longOptionName.Length + 1 ||
                                myTrueArgs[0][opt.longOptionName.Length] != '=')
                            {
                                display_help();
                                return emptyDict;
                            }
                            if (optionReturn.ContainsKey(opt.dest))
                            {
                                display_help();
                                return emptyDict;
                            }

                            // Add this value to our Dictionary
                            optionReturn.Add(opt.dest, myTrueArgs[0].Substring(opt.longOptionName.Length + 1));

                            // No need to mess with the rest after longOptionName.
                            found = true;
                            break;
                        }
                    }
                }
                // If we didn't find an option (it didn't look like one), then push this onto our returnargs list
                if (!found)
                {
                    // Anything that matched no option, including a lone "-" or an unknown "-x",
                    // becomes a positional argument, kept in order.
                    trueArgs.Add(myTrueArgs[0]);
                }
                // Clobber the first arg, don't bother checking it again
                myTrueArgs.RemoveAt(0);
            }

            return optionReturn;
        }
    }
}
