/*
 * Status event for tag combination list synchronization, carrying the kind of change and, for
 * errors, the exception. Started, Completed and Canceled are shared static instances with no
 * exception, reused for every run. ErrorOccured builds a new instance for each failure so that it
 * can carry that failure's exception.
 */
using System;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationListSynchronizationStatusChanged
    {
        public static readonly ServerTagCombinationListSynchronizationStatusChanged Started =
            new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.Started, null);

        public static readonly ServerTagCombinationListSynchronizationStatusChanged Completed =
            new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.Completed, null);

        public static readonly ServerTagCombinationListSynchronizationStatusChanged Canceled =
            new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.Canceled, null);

        public ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType changeType,
                                                                    Exception exception)
        {
            ChangeType = changeType;
            Exception = exception;
        }

        public ServerTagCombinationListSynchronizationStatusChangeType ChangeType { get; }

        public Exception Exception { get; }

        /// <summary>
        /// The synchronization service calls this right after logging the error and before
        /// rethrowing it.
        /// </summary>
        public static ServerTagCombinationListSynchronizationStatusChanged ErrorOccured(Exception exception)
        {
            return new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.ErrorOccured,
                                                                            exception);
        }
    }
}
