/*
 * Fetches the job list from the control-flow JobUpgrade endpoint with a signed request and
 * registers it with the JobManager singleton, returning true only when jobs were registered.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.domain.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace vallanor.collect.plugins.domain.init.Job
{
    public class JobInitService : IJobInitService
    {
        public bool JobUpgrade()
        {
            var url = GlobalEnvironment.Api.ControlFlow.JobUpgrade;
            var signKey = GlobalEnvironment.Api.ControlFlow.SignKey;
            var result = RequestHelper.PostApi(url, new JobUpgradeParameter(), signKey);

            // Requires a non-null response with a data field and code 0; an empty deserialized
            // list also gives false.
            if (result?["data"] == null || result.Value<int>("code") != 0)
            {
                return false;
            }

            IEnumerable<JobInfo> jobInfos =
                JsonHelper.FromJsonString<IEnumerable<JobInfo>>(result["data"].ToString());
            if (QuartzHelper.IsEmpty(jobInfos))
            {
                return false;
            }

            BaseSingleton<JobManager>.Instance.RegisterJobs(jobInfos);

            return true;
        }
    }
}
