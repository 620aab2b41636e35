/*
 * Wraps a thread-safe string-keyed dictionary of DeviceInfo that the constructor creates. Callers
 * add and remove devices directly on the exposed Items.
 */
using System.Collections.Concurrent;

namespace TAPIManager
{
    public class DeviceInfoCollection
    {
        private ConcurrentDictionary<string, DeviceInfo> _items;

        public ConcurrentDictionary<string, DeviceInfo> Items
        {
            get { return _items; }
        }

        public DeviceInfoCollection()
        {
            _items = new ConcurrentDictionary<string, DeviceInfo>();
        }
    }
}
