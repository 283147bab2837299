namespace DalteNo.Model
{
    /// <summary>
    /// PROPAGATION is 0, TAG is set to 2 and METHOD follows as 3; 1 is unused.
    /// </summary>
    public enum SensorEventType
    {
        /**
         * A behavior that indicates data flow progress.
         */
        PROPAGATION,


        /**
         * A behavior that indicates adding a validation.
         */
        TAG = 2,


        /**
         * A general method execution that is part of data flow.
         */
        METHOD
    }
}
