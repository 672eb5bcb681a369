/*
 * Synchronizes a timeline's change log between a local and a remote database. SynchronizeAsync
 * gets the current states of both sides from the state handler and runs one pass; on failure the
 * handler decides whether to retry with fresh states or rethrow. Each pass compares the last
 * public change ids and moves changes in batches: remote public changes down to local, local
 * public changes up to remote, or local private changes up to remote once both sides agree.
 * Garbage-collection checks guard every transfer, and a remote lock taken for full batches is
 * released when the pass ends.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
    public class TimelineSynchronizationService
    {
        public async Task SynchronizeAsync(
            IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            ITimelineSynchronizationStateHandler stateHandler,
            TimelineSynchronizationDirection synchronizationDirection,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            CancellationToken cancellationToken)
        {
            // Each iteration starts from freshly initialized states. The loop ends on success,
            // when the handler returns no states, or when the handler declines an exception.
            while (true)
            {
                var timelineStates = await stateHandler
                    .InitializeStatesAsync(local, remote, cancellationToken)
                    .ConfigureAwait(false);

                // A null state set means there is nothing to synchronize, so the call returns
                // without error.
                if (timelineStates == null)
                {
                    return;
                }

                try
                {
                    await DoSynchronizeAsync(
                            remote,
                            local,
                            timelineStates,
                            synchronizationDirection,
                            maxBatchSize,
                            enableRemoteLocking,
                            maxChangeIdFilterProvider,
                            cancellationToken)
                        .ConfigureAwait(false);
                    break;
                }
                catch (Exception ex)
                {
                    // If the handler returns true, the loop retries from InitializeStatesAsync;
                    // otherwise throw rethrows the original exception with its stack trace.
                    if (!await stateHandler
                        .HandleSynchronizationExceptionAsync(ex, local, remote, timelineStates, cancellationToken)
                        .ConfigureAwait(false))
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Loops over batches and rebuilds states from the values each database returns after every
        /// transfer, so the next comparison sees the new last public change ids. It returns when
        /// both logs are equal and no private changes are to be sent, and throws for any state it
        /// cannot reconcile.
        /// </summary>
        private async Task DoSynchronizeAsync(
            IRemoteTimelineSynchronizationDatabase remote,
            ILocalTimelineSynchronizationDatabase local,
            TimelineSynchronizationStates states,
            TimelineSynchronizationDirection synchronizationDirection,
            int maxBatchSize,
            bool enableRemoteLocking,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider,
            CancellationToken cancellationToken)
        {
            // Stays null until a full batch is sent with locking enabled. Once set, the same key
            // is reused for every later batch in this pass and is used for the unlock in finally.
            string remoteLockKey = null;
            try
            {
                while (true)
                {
                    // These checks run again on every iteration because states is replaced after
                    // each batch.
                    if (states.Local == null)
                    {
                        throw new LocalTimelineNotFoundException(null);
                    }

                    // A master local timeline may only be pushed to the remote; pulling and
                    // private-change pushes require a replica.
                    if (states.Local.IsMaster && synchronizationDirection != TimelineSynchronizationDirection.LocalToRemote)
                    {
                        throw new InvalidOperationException("Local timeline must be replica.");
                    }

                    if (states.Remote == null)
                    {
                        throw new RemoteTimelineNotFoundException(null);
                    }

                    // Both timelines must share the same home environment id.
                    if (states.Remote.HomeEnvironment.EnvironmentId != states.Local.HomeEnvironment.EnvironmentId)
                    {
                        throw new InvalidRemoteTimelineEnvironmentException(
                            states.Local.TimelineKey,
                            states.Local.HomeEnvironment.EnvironmentId,
                            states.Remote.HomeEnvironment.EnvironmentId);
                    }

                    // The static Equals treats two nulls as equal, so two empty public logs count
                    // as in step.
                    if (Equals(states.Local.LastPublicChangeId, states.Remote.LastPublicChangeId))
                    {
                        // Sequences equal
                        if (!states.Local.PrivateChangesExist ||
                            synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
                        {
                            return;
                        }

                        // Reached only when both logs agree, private changes exist and the
                        // direction is not LocalToRemote. Up to maxBatchSize private changes are
                        // requested after the current last public change id.
                        var localPrivateChanges = await local
                            .PrepareAndGetPrivateChangesAsync(
                                states.Local.TimelineKey,
                                states.Local.LastPublicChangeId,
                                maxBatchSize,
                                cancellationToken)
                            .ConfigureAwait(false);

                        var stop = false;

                        // The optional filter can cap the batch. A null max id drops every change;
                        // a max id short of the last one keeps changes up to its sequence. For
                        // example, with changes at 5, 6 and 7 and a max id at 6, only 5 and 6 are
                        // sent. The filter can also set stop to end the pass after this batch.
                        if (maxChangeIdFilterProvider != null && localPrivateChanges.Any())
                        {
                            var maxChangeId = maxChangeIdFilterProvider.GetMaxChangeId(localPrivateChanges, out stop);

                            if (maxChangeId == null)
                            {
                                localPrivateChanges = new Change[0];
                            }
                            else if (!maxChangeId.Equals(localPrivateChanges.Last().ChangeId))
                            {
                                localPrivateChanges = localPrivateChanges
                                    .TakeWhile(c => c.ChangeId.Sequence <= maxChangeId.Sequence)
                                    .ToArray();
                            }
                        }

                        // An empty batch, whether from the database or after filtering, ends the
                        // pass without touching the remote.
                        if (localPrivateChanges.Length == 0)
                        {
                            return;
                        }

                        // Only a full batch, which may be followed by more, creates a lock key.
                        // Partial batches reuse a key that already exists, or send with none.
                        if (enableRemoteLocking && localPrivateChanges.Length == maxBatchSize)
                        {
                            remoteLockKey = remoteLockKey ?? Guid.NewGuid().ToString();
                        }

                        // The remote is written first, so a failure there leaves the changes
                        // private locally and they can be sent again on a retry.
                        var newRemoteState = await remote
                            .AddPublicChangesAsync(
                                states.Local.TimelineKey,
                                states.Local.SchemaType,
                                states.Remote.HomeEnvironment.EnvironmentId,
                                states.Remote.LastPublicChangeId,
                                localPrivateChanges,
                                remoteLockKey,
                                cancellationToken)
                            .ConfigureAwait(false);

                        // The same changes are then recorded locally as public after local's last
                        // public id, together with the remote's new last sequence when it has one.
                        var newLocalState = await local
                            .AddPublicChangesAsync(
                                states.Local.TimelineKey,
                                states.Local.LastPublicChangeId,
                                localPrivateChanges,
                                newRemoteState.LastPublicChangeId?.Sequence,
                                cancellationToken)
                            .ConfigureAwait(false);

                        // The filter's stop flag ends the pass after this batch, even if more
                        // private changes remain.
                        states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

                        if (stop)
                        {
                            return;
                        }

                        continue;
                    }

                    // The remote is ahead when it has a last public id and local has none or a
                    // lower sequence. For example, with local at 10 and remote at 15, changes
                    // after 10 are pulled.
                    if (states.Remote.LastPublicChangeId != null &&
                        (states.Local.LastPublicChangeId == null ||
                         states.Local.LastPublicChangeId.Sequence < states.Remote.LastPublicChangeId.Sequence))
                    {
                        // Remote sequence is after local sequence
                        if (synchronizationDirection == TimelineSynchronizationDirection.LocalToRemote)
                        {
                            // A push-only pass never pulls, so a remote that is ahead is treated
                            // as an error.
                            throw new TimelineSynchronizationException(
                                "Remote timeline contains more public changes than local.");
                        }

                        // If the remote has garbage-collected past local's last public id, the
                        // changes local needs are gone. This is checked before the fetch and again
                        // against the state returned with it.
                        if (!IsGarbageCollectedChangeIdValid(
                            states.Local.LastPublicChangeId,
                            states.Remote.LastGarbageCollectedChangeId))
                        {
                            throw new TimelineSynchronizationException(
                                "Remote last garbage collected change ID has moved beyond last local public change ID.");
                        }

                        var publicChanges = await remote
                            .GetNewPublicChangesAsync(
                                states.Local.TimelineKey,
                                states.Local.LastPublicChangeId,
                                maxBatchSize,
                                cancellationToken)
                            .ConfigureAwait(false);

                        // A null result means the remote no longer lists local's last public id,
                        // so there is no point from which to continue.
                        if (publicChanges == null)
                        {
                            throw new TimelineSynchronizationException(
                                "Local last public change ID not present in remote public changes.");
                        }

                        var newRemoteState = publicChanges.TimelineSynchronizationState;

                        // Checked again against the state returned with the changes, which may
                        // differ from the state read before the fetch.
                        if (!IsGarbageCollectedChangeIdValid(
                            states.Local.LastPublicChangeId,
                            newRemoteState.LastGarbageCollectedChangeId))
                        {
                            throw new TimelineSynchronizationException(
                                "Remote last garbage collected change ID has moved beyond last local public change ID.");
                        }

                        // Pulled changes are appended locally after local's last public id, and
                        // the next iteration compares the new states.
                        var newLocalState = await local
                            .AddPublicChangesAsync(
                                states.Local.TimelineKey,
                                states.Local.LastPublicChangeId,
                                publicChanges.Changes,
                                newRemoteState.LastPublicChangeId?.Sequence,
                                cancellationToken)
                            .ConfigureAwait(false);

                        states = new TimelineSynchronizationStates(newLocalState, newRemoteState);

                        continue;
                    }

                    // By this point, an equal or higher remote sequence can only mean equal
                    // sequences with different ids, because the branches above handle every other
                    // case. That case leaves the loop for the exception below.
                    if (states.Local.LastPublicChangeId == null ||
                        (states.Remote.LastPublicChangeId != null &&
                         states.Remote.LastPublicChangeId.Sequence >= states.Local.LastPublicChangeId.Sequence))
                    {
                        break;
                    }

                    // Local sequence is after remote sequence

                    if (!IsGarbageCollectedChangeIdValid(
                        states.Remote.LastPublicChangeId,
                        states.Local.LastGarbageCollectedChangeId))
                    {
                        // Local is ahead here. If local has garbage-collected past the remote's
                        // last public id, the remote can no longer be brought up to date from
                        // local.
                        throw new TimelineSynchronizationException(
                            "Local last garbage collected change ID has moved beyond last remote public change ID.");
                    }

                    // Requests at most maxBatchSize local public changes after the remote's last
                    // public id, using the remote's timeline key.
                    var localChanges = await local
                        .GetNewPublicChangesAsync(
                            states.Remote.TimelineKey,
                            states.Remote.LastPublicChangeId,
                            maxBatchSize,
                            cancellationToken)
                        .ConfigureAwait(false);

                    // A null result means local no longer lists the remote's last public id.
                    if (localChanges == null)
                    {
                        throw new TimelineSynchronizationException(
                            "Remote last change ID not present in local public changes.");
                    }

                    var localState = localChanges.TimelineSynchronizationState;

                    // Checked again against the local state returned with the changes.
                    if (!IsGarbageCollectedChangeIdValid(
                        states.Remote.LastPublicChangeId,
                        localState.LastGarbageCollectedChangeId))
                    {
                        throw new TimelineSynchronizationException(
                            "Local last garbage collected change ID has moved beyond last remote public change ID.");
                    }

                    // Same rule as for private batches: a full batch creates the key, and later
                    // batches reuse it.
                    if (enableRemoteLocking && localChanges.Changes.Length == maxBatchSize)
                    {
                        remoteLockKey = remoteLockKey ?? Guid.NewGuid().ToString();
                    }

                    // Pushes the batch after the remote's last public id. The new local state is
                    // taken from the fetch, because nothing was written locally.
                    var remoteState = await remote
                        .AddPublicChangesAsync(
                            states.Local.TimelineKey,
                            states.Local.SchemaType,
                            states.Remote.HomeEnvironment.EnvironmentId,
                            states.Remote.LastPublicChangeId,
                            localChanges.Changes,
                            remoteLockKey,
                            cancellationToken)
                        .ConfigureAwait(false);

                    states = new TimelineSynchronizationStates(localState, remoteState);
                }

                // Reached only through the break above, when both sequences match but the ids
                // differ.
                throw new TimelineSynchronizationException(
                    "Sequences equal, but remote last change ID not present in local public changes.");
            }
            finally
            {
                // Runs on every exit, whether by return or by throw. It uses the latest states and
                // is skipped when no remote timeline was found. Wait blocks until the unlock
                // finishes, or throws if the token is cancelled.
                if (states.Remote?.TimelineKey != null)
                {
                    UnlockIfLockedAsync(remote, states.Remote.TimelineKey, remoteLockKey, cancellationToken)
                        .Wait(cancellationToken);
                }
            }
        }

        private async Task UnlockIfLockedAsync(
            IRemoteTimelineSynchronizationDatabase service,
            string timelineKey,
            string lockKey,
            CancellationToken cancellationToken)
        {
            // A null key means no lock was taken during this pass.
            if (lockKey == null)
            {
                return;
            }

            // Unlock failures are only logged, so an exception from finally cannot replace the
            // outcome of the synchronization.
            try
            {
                await service.UnlockPublicIfLockedAsync(
                    timelineKey,
                    lockKey,
                    cancellationToken);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        /// <summary>
        /// True when the source has not garbage-collected past the target's last change: either id
        /// is null, the ids are equal, or the collected sequence is lower. For example, with a
        /// target at 10, a collected id at 8 or equal to the target passes, and a collected id at
        /// 12 fails.
        /// </summary>
        private bool IsGarbageCollectedChangeIdValid(
            RandomSequence targetLastChangeId,
            RandomSequence sourceLastGarbageCollectedChangeId)
        {
            return
                targetLastChangeId == null ||
                sourceLastGarbageCollectedChangeId == null ||
                Equals(sourceLastGarbageCollectedChangeId, targetLastChangeId) ||
                sourceLastGarbageCollectedChangeId.Sequence < targetLastChangeId.Sequence;
        }
    }

    /// <summary>
    /// Immutable snapshot of one side's timeline, compared in each synchronization step: its key
    /// and name, home environment, schema type, last public and last garbage-collected change ids,
    /// whether private changes exist, and whether it is the master.
    /// </summary>
    public class TimelineSynchronizationState
    {
        public string TimelineKey { get; }
        public string TimelineName { get; }
        public Oblatix.ManicTime.Shared.SystemInformation.SystemEnvironment HomeEnvironment { get; }
        public ChangeLogSchemaType SchemaType { get; }
        public RandomSequence LastPublicChangeId { get; }
        public bool PrivateChangesExist { get; }
        public RandomSequence LastGarbageCollectedChangeId { get; }
        public bool IsMaster { get; }

        public TimelineSynchronizationState(
            string timelineKey,
            string timelineName,
            Oblatix.ManicTime.Shared.SystemInformation.SystemEnvironment homeEnvironment,
            ChangeLogSchemaType schemaType,
            RandomSequence lastPublicChangeId,
            bool privateChangesExist,
            RandomSequence lastGarbageCollectedChangeId,
            bool isMaster)
        {
            TimelineKey = timelineKey;
            TimelineName = timelineName;
            HomeEnvironment = homeEnvironment;
            SchemaType = schemaType;
            LastPublicChangeId = lastPublicChangeId;
            PrivateChangesExist = privateChangesExist;
            LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
            IsMaster = isMaster;
        }
    }
}
