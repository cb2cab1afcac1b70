/*
 * Turns a row list into an upload payload using dataset maps, optionally with a header.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Uploads
{
    public interface IDataSerializer
    {
        object Serialize(IList<object> list, IEnumerable<Dataset> datasetMaps);

        object Serialize(IList<object> list, IEnumerable<Dataset> datasetMaps, bool withHeader);
    }
}
