/*
 * Builds an action made of a type string and a free-form payload, either empty for deserialization
 * or from a data path and a variant value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Finch
{
    public class FinchAction
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("payload")]
        public object Payload { get; set; }

        public FinchAction()
        {
        }

        /// <summary>
        /// Both Download tables must contain dataPath, or an Exception naming the path is thrown
        /// before any property is set.
        /// </summary>
        public FinchAction(string dataPath, VariantData variantData)
        {
            if (!Download.DATA_PATH_TO_ACTION_MAPPING.ContainsKey(dataPath))
                throw new Exception($"No Action mapped to dataPath {dataPath}");
            if (!Download.DATA_PATH_TO_PAYLOAD.ContainsKey(dataPath))
                throw new Exception($"No Payload mapped to dataPath {dataPath}");

            Type = Download.DATA_PATH_TO_ACTION_MAPPING[dataPath];
            // The payload is a one-entry dictionary whose key is the payload name mapped to this
            // path and whose value is variantData.Value.
            Payload = new Dictionary<string, object> { { Download.DATA_PATH_TO_PAYLOAD[dataPath], variantData.Value } };
        }
    }
}
