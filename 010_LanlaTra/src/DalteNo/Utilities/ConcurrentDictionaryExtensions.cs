using System;
using System.Collections.Concurrent;

namespace DalteNo.Utilities
{
    public static class ConcurrentDictionaryExtensions
    {
        /// <summary>
        ///   This is the optimized version of the ConcurrentDictionary.GetOrAdd extension method
        ///   which doesn't need need to locks the dictionary.
        /// </summary>
        /// <typeparam name="TArg"> Type of the argument </typeparam>
        /// <typeparam name="TKey"> Type of the key </typeparam>
        /// <typeparam name="TValue"> Type of the value </typeparam>
        /// <param name="dictionary"> Target dictionary </param>
        /// <param name="key"> Key for the target element </param>
        /// <param name="factoryArgument"> Argument for the target element creation </param>
        /// <returns> Returns the target element </returns>
        public static TValue GetOrAdd<TArg, TKey, TValue>(
            this ConcurrentDictionary<TKey, TValue> dictionary,
            TKey key,
            Func<TKey, TArg, TValue> valueFactory,
            TArg factoryArgument)
        {
            // Checks for an existing value first so the factory is not invoked when the key is
            // already present.
            TValue result;
            if (dictionary.TryGetValue(key, out result))
            {
                return result;
            }

            // The factory runs before GetOrAdd, so under a race it may run and its value be
            // discarded; the value already stored wins.
            return dictionary.GetOrAdd(key, valueFactory.Invoke(key, factoryArgument));
        }

        /// <summary>
        ///   This is the optimized version of the ConcurrentDictionary.AddOrUpdate extension
        ///   method which doesn't need to create unneeded temporal objects.
        /// </summary>
        /// <typeparam name="TArg"> Type of the argument </typeparam>
        /// <typeparam name="TKey"> Type of the key </typeparam>
        /// <typeparam name="TValue"> Type of the value </typeparam>
        /// <param name="dictionary"> Target dictionary </param>
        /// <param name="key"> Key for the added/updated element </param>
        /// <param name="factoryArgument"> Argument for the element creation </param>
        /// <returns> Returns the element </returns>
        public static TValue AddOrUpdate<TArg, TKey, TValue>(
            this ConcurrentDictionary<TKey, TValue> dictionary,
            TKey key,
            Func<TKey, TArg, TValue> addValueFactory,
            Func<TKey, TValue, TArg, TValue> updateValueFactory, 
            TArg factoryArgument)
        {
            if (key == null)
            {
                throw new ArgumentNullException( "key" );
            }

            if (addValueFactory == null)
            {
                throw new ArgumentNullException( "addValueFactory" );
            }

            if (updateValueFactory == null)
            {
                throw new ArgumentNullException( "updateValueFactory" );
            }

            // Retries until an add or compare-and-swap update succeeds; another thread changing
            // the key between read and write causes another pass.
            while (true)
            {
                TValue oldValue;
                if (!dictionary.TryGetValue( key, out oldValue ))
                {
                    // May run more than once per call when TryAdd loses a race, so the factory
                    // should tolerate repeated calls.
                    var newValue = addValueFactory( key, factoryArgument );
                    if (dictionary.TryAdd( key, newValue ))
                    {
                        return newValue;
                    }
                }
                else
                {
                    var newValue = updateValueFactory( key, oldValue, factoryArgument );
                    // Succeeds only if the stored value still equals oldValue, so a concurrent
                    // update forces the update factory to run again.
                    if (dictionary.TryUpdate( key, newValue, oldValue ))
                    {
                        return newValue;
                    }
                }
            }
        }

        /// <summary>
        ///   This is the version of ConcurrentDictionary.AddOrUpdate extension method
        ///   without value factories.
        /// </summary>
        /// <typeparam name="TKey"> Type of the key </typeparam>
        /// <typeparam name="TValue"> Type of the value </typeparam>
        /// <param name="dictionary"> Target dictionary </param>
        /// <param name="key"> Key for the added/updated element </param>
        /// <returns> Returns the element </returns>
        public static TValue AddOrUpdate<TKey, TValue>(
            this ConcurrentDictionary<TKey, TValue> dictionary, 
            TKey key, 
            TValue newValue)
        {
            // Same retry pattern without factories: the key ends up holding newValue whether it
            // was absent or present.
            while (true)
            {
                TValue oldValue;
                if (dictionary.TryGetValue( key, out oldValue ))
                {
                    // Fails if the value changed since the read, and the loop rereads it.
                    if (dictionary.TryUpdate( key, newValue, oldValue ))
                    {
                        return newValue;
                    }
                }
                else
                {
                    if (dictionary.TryAdd( key, newValue ))
                    {
                        return newValue;
                    }
                }
            }
        }
    }
}
