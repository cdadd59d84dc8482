// Stand-in for the AdvancedInspector package's data types (package not available here): UDictionary is a plain
// Dictionary, RangeFloat a min/max pair, IDataChanged the change-notification contract.
using System;
using System.Collections.Generic;

namespace AdvancedInspector
{
    public delegate void GenericEventHandler();

    public interface IDataChanged
    {
        event GenericEventHandler OnDataChanged;
        void DataChanged();
    }

    [Serializable]
    public class UDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    [Serializable]
    public struct RangeFloat
    {
        public float min;
        public float max;

        public RangeFloat(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }
}
