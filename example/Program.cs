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

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                int split = line.IndexOf(' ');
                IntPtr command = Marshal.StringToHGlobalUni(split < 0 ? line : line.Substring(0, split));
                IntPtr jsonArgs = split < 0 ? IntPtr.Zero : Marshal.StringToHGlobalUni(line.Substring(split + 1));
                try
                {
                    IntPtr result = dll.Execute(command, jsonArgs);
                    Console.WriteLine(Marshal.PtrToStringBSTR(result));
                    Marshal.FreeBSTR(result);
                }
                finally
                {
                    Marshal.FreeHGlobal(command);
                    if (jsonArgs != IntPtr.Zero)
                        Marshal.FreeHGlobal(jsonArgs);
                }
            }
        }
    }
}
