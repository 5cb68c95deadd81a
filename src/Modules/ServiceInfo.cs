/*
 * Describes one service by its start and end handles and an ordered list of identifier-keyed
 * characteristics.
 */
using System.Collections.Generic;

namespace galtaFen.Modules
{
    public class ServiceInfo
    {
        public ushort start { get; set; }
        public ushort end { get; set; }

        /// <summary>
        /// Kept as a list, not a dictionary, so insertion order survives and keys may repeat.
        /// Device's descriptor lookup depends on that order.
        /// </summary>
        public List<KeyValuePair<string, Characteristic>> characteristics { get; set; }

        public ServiceInfo()
        {
            characteristics = new List<KeyValuePair<string, Characteristic>>();
        }
    }
}
