/*
 * Carries a finished CloudAction inside AsyncCompletedEventArgs, so the standard Error, Cancelled
 * and UserState fields travel with it, and formats a one-line outcome summary.
 */
using System;
using System.ComponentModel;

namespace Quatetec.Cloud
{
    public class CloudActionCompletedEventArgs : AsyncCompletedEventArgs
    {
        public CloudAction Action { get; protected set; }

        /// <summary>
        /// Error, cancellation and user state come from aArgs when one is given and are empty
        /// otherwise; an error is also written onto the action.
        /// </summary>
        internal CloudActionCompletedEventArgs(CloudAction action, AsyncCompletedEventArgs aArgs = null)
            : base(aArgs != null ? aArgs.Error : null,
                   aArgs != null ? aArgs.Cancelled : false,
                   aArgs != null ? aArgs.UserState : null)
        {
            Action = action;
            if (aArgs != null && aArgs.Error != null)
                action.Error = aArgs.Error;
        }

        internal CloudActionCompletedEventArgs(CloudAction action, bool cancelled) : base(null, cancelled, null)
        {
            Action = action;
        }

        internal CloudActionCompletedEventArgs(CloudAction action, Exception x) : base(x, false, null)
        {
            Action = action;
        }

        public override string ToString()
        {
            // Error takes precedence over Cancelled, which takes precedence over the result text.
            string actionStr = Action != null ? Action.Type.ToString() : "NoAction";
            if (Error != null)
                return actionStr + " completed with Error " + Error.ToString();
            if (Cancelled)
                return actionStr + " cancelled";
            // GetResult is null for an action that never completed, which shows as "incomplete".
            return actionStr + " completed " + (Action != null ? Action.GetResult()?.ToString() ?? "incomplete" : "NoAction");
        }
    }
}
