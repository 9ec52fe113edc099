/*
 * Reports how an operation ended. Exactly one of Success or Aborted is true, so a false flag is
 * reported as Aborted.
 */
using System;

namespace ZenraTo
{
    public class OperationFinishedEventArgs : EventArgs
    {
        public bool Success { get; private set; }
        public bool Aborted { get; private set; }

        public OperationFinishedEventArgs(bool success)
        {
            if (success)
            {
                Success = true;
            }
            else
            {
                Aborted = true;
            }
        }
    }
}
