/*
 * Supplies the machine name as the string the experiment hash is computed from.
 */
using System;

namespace DalteNo.Product.Protect
{
    public class HashDataProvider: IHashDataProvider
    {
        public string GetHashData()
        {
            return System.Environment.MachineName;
        }
    }
}
