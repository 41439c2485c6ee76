/*
 * Stores at most one object per type, keyed by the type argument given to SetValue rather than the
 * object's runtime type. TryGetValue<T> therefore finds only values stored with that same T.
 */
using System;
using System.Collections.Generic;

namespace AxUnit.Analyzer
{
    public class AxUnitAnalyzerResult : IAxUnitAnalyzerResult
    {
        private readonly IDictionary<Type, object> m_Instances = new Dictionary<Type, object>();

        public bool TryGetValue<TValue>(out TValue value) where TValue : class
        {
            if ( m_Instances.TryGetValue(typeof(TValue), out var result) )
            {
                // The value was stored under typeof(TValue), so the cast keeps it. A stored null
                // still returns true, with a null value.
                value = result as TValue;
                return true;
            }
            else
            {
                value = default(TValue);
                return false;
            }
        }

        public void SetValue<TValue>(TValue value)
        {
            m_Instances[typeof(TValue)] = value;
        }

        public bool HasErrors { get; set; }

    }
}
