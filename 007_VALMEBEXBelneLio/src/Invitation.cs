/*
 * Tracks one invitation sent on a channel to a user under a protocol, moving it from Pending
 * through states driven by Cancel and by feedback. Cancel sends a cancel message and returns a
 * promise that ProcessFeedback settles later, or that is rejected if the send fails. Each state
 * change is reported to OnStateChanging through ManagedThread.Dispatch.
 */
using System;
using System.Numerics;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An invite tracker.
    /// </summary>
    public class Invitation
    {
        private Promise<object> _cancelPromise;
        private Channel _channel;

        internal Invitation(Channel channel, string userId, string protocol)
        {
            _channel = channel;
            UserId = userId;
            Protocol = protocol;
            // A new invitation starts Pending with no reason.
            State = InvitationState.Pending;
        }

        public string ChannelId { get => _channel.Id; }

        public string UserId { get; private set; }

        public string Protocol { get; private set; }

        public string Reason { get; private set; }

        /// <summary>
        /// Built from the channel id, user id and protocol; for c1, u2 and p the key is c1|u2|p.
        /// </summary>
        public string InviteKey { get => GetInviteKey(ChannelId, UserId, Protocol); }

        public InvitationState State { get; private set; }

        public event Action1<Invitation> OnStateChanging;

        /// <summary>
        /// Cancels an invitation. Only works for outgoing invitations and
        /// if it has not been processed yet.
        /// </summary>
        public Future<object> Cancel()
        {
            // Only Pending or Proceeding invitations can be cancelled; Cancelling and every other
            // state get a future that is already rejected.
            if (State == InvitationState.Pending ||
                State == InvitationState.Proceeding)
            {
                lock (_lock)
                {
                    State = InvitationState.Cancelling;
                    OnStateChange(this, OnStateChanging);

                    // The promise is created after the Cancelling change is dispatched and stays
                    // pending until feedback arrives or the send fails.
                    _cancelPromise = new Promise<object>();

                    var cancelInviteMessage = Message.CreateCancelInviteMessage(UserId, Protocol);
                    _channel.Send(cancelInviteMessage).Fail(ex =>
                    {
                        _cancelPromise.Reject(ex);
                    });

                    return _cancelPromise;
                }
            }
            else if (State == InvitationState.Cancelling)
            {
                return PromiseBase<object>.RejectNow<object>(new Exception("Already cancelling."));
            }

            return PromiseBase<object>.RejectNow<object>(new Exception("The Invitation is in a state where it cannot be canceled."));
        }

        private object _lock = new object();

        /// <summary>
        /// Applies the feedback's state and reason, settles any pending cancel promise, and returns
        /// true only when the new state is Proceeding or Cancelling.
        /// </summary>
        internal bool ProcessFeedback(InviteFeedback feedback)
        {
            lock (_lock)
            {
                State = feedback.State;
                Reason = feedback.Reason;

                // Cancelled resolves the cancel promise, Cancelling leaves it pending, and any
                // other state rejects it because the invitation was acted on first.
                if (_cancelPromise != null)
                {
                    if (State == InvitationState.Cancelled)
                    {
                        _cancelPromise.Resolve(null);
                    }
                    else if (State != InvitationState.Cancelling)
                    {
                        _cancelPromise.Reject(new Exception("The invitation was acted upon before canceled."));
                    }
                }

                OnStateChange(this, OnStateChanging);

                return State == InvitationState.Proceeding || State == InvitationState.Cancelling;
            }
        }

        /// <summary>
        /// A common method for firing events on an invitation in a managed thread.
        /// </summary>
        /// <param name="invitation">The invitation instance.</param>
        /// <param name="handler">The actions for the event.</param>
        private void OnStateChange(Invitation invitation, Action1<Invitation> handler)
        {
            // A null handler means nothing is dispatched; otherwise the handler runs through
            // ManagedThread.Dispatch instead of being called directly.
            if (handler != null)
            {
                ManagedThread.Dispatch(() =>
                {
                    handler(invitation);
                });
            }
        }

        internal static string GetInviteKey(string channelId, string userId, string protocol)
        {
            return string.Format("{0}|{1}|{2}", channelId, userId, protocol);
        }
    }
}
