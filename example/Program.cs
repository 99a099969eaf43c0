using System;
using System.Runtime.InteropServices;
using KeychainManagerExDLL;

namespace HostExample
{
    /// <summary>
    /// Does the plug-in host's part: creates the component, calls Init with the command-line
    /// arguments, then for each line "<command> [<json args>]" read from standard input calls
    /// Execute with UTF-16 strings and prints the JSON it returns.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            IKeychainManagerExDLL dll = new KeychainManagerExDLLImpl();
            dll.Init(args);
            // Ctrl+C cancels the running command, as the plug-in host calls Cancel from another thread
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; dll.Cancel(); };

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                int split = line.IndexOf(' ');
                Console.WriteLine(split < 0 ? Execute(dll, line, null) : Execute(dll, line.Substring(0, split), line.Substring(split + 1)));
            }
        }

        /// <summary>
        /// One call as the host makes it: UTF-16 strings in, a BSTR with the JSON result out, which
        /// the caller frees.
        /// </summary>
        public static string Execute(IKeychainManagerExDLL dll, string command, string jsonArgs)
        {
            IntPtr pCommand = Marshal.StringToHGlobalUni(command);
            IntPtr pArgs = jsonArgs == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(jsonArgs);
            try
            {
                IntPtr result = dll.Execute(pCommand, pArgs);
                string json = Marshal.PtrToStringBSTR(result);
                Marshal.FreeBSTR(result);
                return json;
            }
            finally
            {
                Marshal.FreeHGlobal(pCommand);
                if (pArgs != IntPtr.Zero)
                    Marshal.FreeHGlobal(pArgs);
            }
        }
    }
}
