/*
 * Carries an operation's progress to event handlers as an integer percentage, stored without any
 * range check.
 */
using System;
namespace SkyDriveClient.EventArgClasses
{
    public class OperationProgressEventArgs:EventArgs
    {
            public int Percentage;
            public OperationProgressEventArgs(int percentage)
            {
                    Percentage = percentage;
            }
    }
}
