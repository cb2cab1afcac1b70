/*
 * Turns query results into one JSON object keyed by each dataset's DatasetKey. Each dataset takes
 * the result list at its own position, and its Type picks the output: Type 1 takes a single field
 * from the first row, Type 2 the first row, any other Type the whole array.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.domain.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace vallanor.collect.plugins.domain.Uploads
{
    public class JsonDataSerializer : IDataSerializer
    {
        public object Serialize(IList<object> list, IEnumerable<Dataset> datasetMaps)
        {
            return Serialize(list, datasetMaps, false);
        }

        public object Serialize(IList<object> list, IEnumerable<Dataset> datasetMaps, bool withHeader)
        {
            // A null or empty list, or no datasets, yields an empty string instead of an object.
            if (list == null || !list.Any() || datasetMaps.IsEmpty())
            {
                return string.Empty;
            }
            JObject result = new JObject();
            for (var i = 0; i < datasetMaps.Count(); i++)
            {
                var dataset = datasetMaps.ElementAt(i);

                // list must hold at least as many entries as there are datasets, since entry i is
                // read for dataset i.
                var jarr = JArray.FromObject(list[i]);

                if (dataset.Type == 1)
                {
                    // Type 1 reads the field named after the DatasetKey from the first row. For
                    // key "total" and first row {"total":"5"} the output has "total":"5"; an empty
                    // list gives null.
                    result[dataset.DatasetKey] = jarr.Count > 0 ? (JToken)jarr[0].Value<string>(dataset.DatasetKey) : JValue.CreateNull();
                }
                else if (dataset.Type == 2)
                {
                    result[dataset.DatasetKey] = jarr.Count > 0 ? jarr[0] : JValue.CreateNull();
                }
                else
                {
                    result[dataset.DatasetKey] = jarr;
                }
            }
            return result;
        }
    }
}
