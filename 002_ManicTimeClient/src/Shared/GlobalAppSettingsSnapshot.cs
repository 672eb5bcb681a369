using System;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    public class GlobalAppSettingsSnapshot
    {
        private readonly JObject _values;

        public GlobalAppSettingsSnapshot(JObject values)
        {
            _values = values;
        }

        /// <summary>
        /// The setting of that name (in any casing), or the type's default when it is not set.
        /// </summary>
        public T Get<T>(string name)
        {
            var value = _values.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>();
        }
    }
}
