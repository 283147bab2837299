/*
 * Pairs a Success flag with a Directories list that starts out null.
 */
namespace DalteNo.SensorsMessages
{
    using System;
    using System.Collections.Generic;

    public class ChildDirectoryList
    {
        public Boolean Success { get; set; }

        public List<String> Directories { get; set; }
    }
}
