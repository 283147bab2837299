namespace DalteNo.Configurations.Util
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The retry aggregate exception.
    /// </summary>
    public class RetryAggregateException : Exception
    {
        /// <summary>
        /// The task exception collection.
        /// </summary>
        private List<Exception> taskExceptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="RetryAggregateException"/> 
        /// class.
        /// </summary>
        public RetryAggregateException()
        {
            // An empty list rather than null, so TaskExceptions is never null on this path.
            this.TaskExceptions = new List<Exception>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RetryAggregateException"/> 
        /// class.
        /// </summary>
        /// <param name="taskExceptions">
        /// The task exceptions.
        /// </param>
        public RetryAggregateException(List<Exception> taskExceptions)
        {
            // The list is stored as given, not copied; null is accepted and is exposed as-is.
            this.TaskExceptions = taskExceptions;
        }

        /// <summary>
        /// Gets the task exceptions.
        /// </summary>
        public List<Exception> TaskExceptions
        {
            get
            {
                return this.taskExceptions; 
            }

            // The setter is private, but the list itself is mutable by holders of the reference.
            private set
            {
                this.taskExceptions = value;
            }
        }
    }
}
