/*
 * Carries an operation's progress percentage, stored as given without range checks.
 */
using System;

namespace ZenraTo
{
    public class OperationProgressUpdateEventArgs : EventArgs
    {
        public int ProgressPercent { get; private set; }

        public OperationProgressUpdateEventArgs(int progressPercent)
        {
            ProgressPercent = progressPercent;
        }
    }
}
