using System;
using System.Collections;

namespace Quatetec.AppBase
{
    /// <summary>
    /// Parses the command line. An argument starting with a dash is an option; a following
    /// argument without a dash is taken as its value, otherwise the option is set to true.
    ///
    /// Usage:
    /// AppArgs args = new AppArgs( vsArgs );
    /// bool bResult = args.GetBoolOption( "-Portable" ); // true if given without value, or with a value like "yes"
    /// string sResult = args.GetStringOption( "-d" ); // the following, space separated argument as value
    /// string[] vFreeArgs = args.FileArgs // non-option arguments, typically file paths
    /// </summary>
    public class AppArgs
    {
        private ArrayList m_vFileArgs = new ArrayList();
        private Hashtable m_vOptions = new Hashtable();

        /// <summary>
        /// A dash argument always starts an option. A non-dash argument becomes the value of the
        /// pending option if there is one, otherwise a file argument. Example: "-d out a.txt
        /// -Portable" gives -d = "out", -Portable = true and file args ["a.txt"].
        /// </summary>
        public AppArgs(string[] vsArgs)
        {
            string sOption = null;

            for (int i = 0; i < vsArgs.Length; i++)
            {
                string arg = vsArgs[i];
                bool option = arg.StartsWith("-");

                // No option is waiting for a value, so this argument either opens a new option or
                // is a plain file argument.
                if (sOption == null)
                {
                    if (option)
                        sOption = arg;
                    else
                        m_vFileArgs.Add(arg);
                }
                else
                {
                    if (option)
                    {
                        // previous option takes no parameters and has no value
                        this.SetOption(sOption, true);
                        // The new option now waits for its own value. The previous one was stored
                        // as true just above.
                        sOption = arg;
                    }
                    else
                    {
                        this.SetOption(sOption, arg);
                        // The value has been consumed, so the next non-dash argument counts as a
                        // file argument again.
                        sOption = null;
                    }
                }
            }

            // A trailing option has no value left to take, so it is stored as a boolean flag.
            if (sOption != null) // still waiting for a value, but no value was supplied
            {
                this.SetOption(sOption, true);
                sOption = null;
            }
        }

        /// <summary>
        /// Non-option arguments (typically file paths), in the order they were supplied.
        /// </summary>
        public string[] FileArgs
        {
            get { return (string[])m_vFileArgs.ToArray(typeof(string)); }
        }

        public object GetOption(string sOption)
        {
            return m_vOptions[sOption];
        }

        internal void SetOption(string sOption, object aValue)
        {
            // A repeated option overwrites the earlier value, so the last occurrence wins.
            m_vOptions[sOption] = aValue;
        }

        public string GetStringOption(string sOption)
        {
            object v = m_vOptions[sOption];
            if (v == null)
                return null;
            // An option given as a flag holds a bool, not a string, and so reads as null here.
            return (v is string) ? (string)v : null;
        }

        public bool GetBoolOption(string sOption, bool fDefault = false)
        {
            object v = m_vOptions[sOption];
            if (v == null)
                return fDefault;
            if (v is bool)
                return (bool)v;
            if (v is string)
            {
                // The comparison is case-insensitive, so "YES" and "True" are accepted.
                string s = ((string)v).ToLower();
                if (s == "true" || s == "1" || s == "yes")
                    return true;
                if (s == "false" || s == "0" || s == "no")
                    return false;
            }
            // An unrecognised string such as "maybe" returns false, not fDefault. fDefault applies
            // only when the option is absent.
            return false;
        }
    }
}
