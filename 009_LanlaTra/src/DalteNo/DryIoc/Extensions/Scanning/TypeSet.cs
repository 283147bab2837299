using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalteNo.DryIoc.Extensions.Scanning
{
    /// <summary>
    /// The types a scan collects; a type is handed to the conventions only when every filter
    /// accepts it.
    /// </summary>
    public class TypeSet
    {
        private readonly HashSet<Type> types = new HashSet<Type>();
        private readonly List<Func<Type, bool>> filters = new List<Func<Type, bool>>();

        public void AddTypesFromAssembly(Assembly assembly, Func<Assembly, IEnumerable<Type>> typesOf)
        {
            AddTypes(typesOf(assembly).ToArray());
        }

        public void AddTypes(params Type[] typesToAdd)
        {
            foreach (var type in typesToAdd)
            {
                types.Add(type);
            }
        }

        public void AddFilter(Func<Type, bool> predicate)
        {
            filters.Add(predicate);
        }

        public IEnumerable<Type> GetTypes(Func<Type, bool> predicate)
        {
            return types.Where(type => filters.All(filter => filter(type)) && predicate(type)).ToList();
        }
    }
}
