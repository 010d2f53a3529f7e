/*
 * Keeps a process-wide last-in-first-out stack of open questionnaires, each with a live header id
 * and a name. Callers push with AddQuestionare and pop with FinishQuestionare, which tells the
 * popped item's optional callback whether it was finished; the top item also carries the
 * DoAutoNext flag. Current creates the shared instance on first access and Clear drops it, so the
 * next access to Current starts with an empty stack.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cosmos.CalsaRo.Core
{
    public class QuestionareStackManager: IEnumerable<QuestionareStackManager.QuestionareStackManagerStackItem>
    {
        private static QuestionareStackManager _current;
        public static QuestionareStackManager Current
        {
            get
            {
                if(_current == null)
                {
                    _current = new QuestionareStackManager();
                }
                return _current;
            }
        }
        public static void Clear()
        {
            _current = null;
        }

        public class QuestionareStackManagerStackItem
        {
            public Guid LiveHeaderId { get; internal set; }
            public string Name { get; internal set; }
            public IQuestionareStackManagerCallback Callback { get; internal set; }
            public bool DoAutoNext { get; internal set; }
        }

        protected Stack<QuestionareStackManagerStackItem> _stack;
        public QuestionareStackManager() 
        {
            _stack = new Stack<QuestionareStackManagerStackItem>();
            
        }

        public void AddQuestionare(Guid inLiveHeaderId, string inName)
        {
            QuestionareStackManagerStackItem lItem = new QuestionareStackManagerStackItem
            { LiveHeaderId = inLiveHeaderId, Name = inName };
            _stack.Push(lItem);
        }
        public void AddQuestionare(Guid inLiveHeaderId, string inName, IQuestionareStackManagerCallback inCallBack)
        {
            QuestionareStackManagerStackItem lItem = new QuestionareStackManagerStackItem
                { LiveHeaderId = inLiveHeaderId, Name=inName, Callback = inCallBack};
            _stack.Push(lItem);
        }

        /// <summary>
        /// Does nothing on an empty stack; otherwise the top item is removed before its callback
        /// runs, and the callback gets only the id and the finished flag.
        /// </summary>
        public void FinishQuestionare(bool inItemFinished)
        {
            if (_stack.Count == 0)
                return;

            QuestionareStackManagerStackItem lItem = _stack.Pop();
            //don't hold a reference to the leveHeader for the live questionare as on iOS there is no
            //point recycling the Questionare and this results in the LiveHeader
            //being held by the callback
            if(lItem.Callback != null)
            {
                lItem.Callback.ItemRemovedFromStack(lItem.LiveHeaderId, inItemFinished);
            }
        }

        /// <summary>
        /// Plain flag that nothing in this class reads; it is not tied to the stack contents.
        /// </summary>
        public bool PendingPop { get; set; } = false;

        /// <summary>
        /// Reads the top item without removing it; Stack.Peek throws InvalidOperationException on
        /// an empty stack, so check HasItems first.
        /// </summary>
        public Guid CurrentLiveHeaderId
        {

            get
            {
                return _stack.Peek().LiveHeaderId;
            }
        }

        /// <summary>
        /// Applies only to the top item: reading an empty stack gives false, and setting on an
        /// empty stack is ignored.
        /// </summary>
        public bool DoAutoNext
        {
            get
            {
                if(_stack.Count > 0)
                {
                    return _stack.Peek().DoAutoNext;
                }
                return false;
            }
            set
            {
                if(HasItems)
                {
                    _stack.Peek().DoAutoNext = value;
                }
            }
        }
        public bool HasItems
        {
            get
            {
                return (_stack.Count > 0);
            }
        }

        /// <summary>
        /// Enumerates from top to bottom, the order Stack&lt;T&gt; yields, without changing the
        /// stack.
        /// </summary>
        public IEnumerator<QuestionareStackManagerStackItem> GetEnumerator()
        {
            return (IEnumerator<QuestionareStackManagerStackItem>)_stack.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _stack.GetEnumerator();
        }
    }
}
