/*
 * Thread pool wrapper that queues an Action for background execution.
 */
using System;

namespace DalteNo.Wrappers
{
    public interface IThreadPoolWrap
    {
        void QueueUserWorkItem(Action callBack);
    }
}
