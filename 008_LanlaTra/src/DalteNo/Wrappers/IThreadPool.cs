using System;

namespace DalteNo.Wrappers
{
    public interface IThreadPool
    {
        void QueueUserWorkItem(Action callBack);
    }
}
