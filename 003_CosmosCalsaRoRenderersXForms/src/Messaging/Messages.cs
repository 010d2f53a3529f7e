using System;
using MvvmCross.Plugin.Messenger;

namespace Cosmos.CalsaRo.Renderers.XForms.Messaging
{
    /// <summary>
    /// Published by the app when the idle session times out.
    /// </summary>
    public class IdleSessionMessage : MvxMessage
    {
        public IdleSessionMessage(object sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Asks the checklist lists to refresh.
    /// </summary>
    public class RefreshMessage : MvxMessage
    {
        public RefreshMessage(object sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Tells the checklist lists that their next refresh must go to the server.
    /// </summary>
    public class SetServerRefreshRequiredStateMessage : MvxMessage
    {
        public SetServerRefreshRequiredStateMessage(object sender) : base(sender)
        {
        }
    }

    /// <summary>
    /// Tells the checklist lists to drop the checklist with this live id.
    /// </summary>
    public class RemoveLiveIdFromViewMessage : MvxMessage
    {
        public RemoveLiveIdFromViewMessage(object sender, Guid liveId) : base(sender)
        {
            LiveId = liveId;
        }

        public Guid LiveId { get; private set; }
    }
}
