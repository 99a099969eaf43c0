/*
 * Declares a COM-visible contract: initialize with arguments, execute pointer-based commands, and
 * cancel.
 */
using System;
using System.Runtime.InteropServices;

namespace KeychainManagerExDLL
{
    [ComVisible(true)]
    public interface IKeychainManagerExDLL
    {
        void Init(string[] args);

        /// <summary>
        /// Command, arguments and result cross as raw pointers.
        /// </summary>
        IntPtr Execute(IntPtr command, IntPtr args);

        void Cancel();
    }
}
