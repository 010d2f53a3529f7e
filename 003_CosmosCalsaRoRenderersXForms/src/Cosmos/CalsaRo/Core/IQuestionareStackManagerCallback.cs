using System;

namespace Cosmos.CalsaRo.Core
{
    /// <summary>
    /// Told when its questionnaire is popped from the QuestionareStackManager, and whether it was
    /// finished.
    /// </summary>
    public interface IQuestionareStackManagerCallback
    {
        void ItemRemovedFromStack(Guid liveHeaderId, bool itemFinished);
    }
}
