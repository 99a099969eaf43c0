/*
 * Carries the progress of one keychain activity phase, named by StateType, with optional item
 * counts where -1 means not supplied. GetCountString turns whichever counts are set into a suffix
 * that ToString appends to the phase name.
 */
using Quatetec.Cloud;
using System;

namespace Quatetec.PasswordManager
{
    public class KeychainActivityInfoChangedEventArgs : EventArgs
    {
        public enum StateType
        {
            Undefined = 0,
            RefreshCloud = 1,
            SyncHeader = 2,
            OpenHeader = 3,
            SyncContainer = 4,
            SyncEntries = 5,
            CleanupCloud = 6,
            OpenEntries = 7,
            SyncAttachments = 8,
        };

        public StateType Type { get; }
        /// <summary>
        /// Settable on its own, since the constructor does not fill it.
        /// </summary>
        public string Name { get; set; }
        public int TotalItemCount { get; }
        public int CompletedItemCount { get; }
        public int FailedItemCount { get; }

        public KeychainActivityInfoChangedEventArgs(StateType type
            , int totalItemCount = -1
            , int completedItemCount = -1
            , int failedItemCount = -1)
        {
            Type = type;
            TotalItemCount = totalItemCount;
            CompletedItemCount = completedItemCount;
            FailedItemCount = failedItemCount;
        }

        /// <summary>
        /// Completed plus total gives " (4 / 10)", total alone " (10 Items)", and completed alone "
        /// Completed: 4". A failure count adds " Failed: 1", so ToString for SyncEntries with 4, 10
        /// and 1 is "SyncEntries (4 / 10) Failed: 1".
        /// </summary>
        public string GetCountString()
        {
            var result = "";

            if (TotalItemCount != -1)
            {
                if(CompletedItemCount != -1)
                    result += " (" + CompletedItemCount + " / " + TotalItemCount + ")";
                else
                    result += " (" + TotalItemCount + " Items)";
            }
            else
            {
                if (CompletedItemCount != -1)
                {
                    result += " Completed: " + CompletedItemCount;
                }
            }

            if (FailedItemCount != -1)
            {
                result += " Failed: " + FailedItemCount;
            }

            return result;
        }

        public override string ToString()
        {
            return Type.ToString() + GetCountString();
        }
    }
}
