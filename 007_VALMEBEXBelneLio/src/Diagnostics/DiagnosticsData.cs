/*
 * Collects named values for one component and renders them as JSON. ToString writes componentName
 * and a data object in which each value becomes a string through its own ToString, and a null
 * value stays null. Add uses Dictionary.Add, so adding a name that already exists throws.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Diagnostics
{
    public class DiagnosticsData
    {
        public string ComponentName { get; private set; }

        public Dictionary<string, object> Data { get; private set; }

        public DiagnosticsData(string componentName)
        {
            ComponentName = componentName;
            Data = new Dictionary<string, object>();
        }

        public void Add(string name, object value)
        {
            Data.Add(name, value);
        }

        public override string ToString()
        {
            return JsonSerializer.SerializeObject(
                this,
                (obj, jsonObject) =>
                {
                    jsonObject["componentName"] = JsonSerializer.SerializeString(obj.ComponentName);
                    jsonObject["data"] = JsonSerializer.SerializeObject(
                        Data,
                        (_, jsonDict) =>
                        {
                            // Each value is serialized as a JSON string, so numbers and booleans
                            // come out quoted.
                            foreach (var key in Data.Keys)
                            {
                                var valueString = Data.ContainsKey(key) ? Data[key]?.ToString() : null;
                                jsonDict[key] = JsonSerializer.SerializeString(valueString);
                            }
                        }
                    );
                }
            );
        }
    }
}
