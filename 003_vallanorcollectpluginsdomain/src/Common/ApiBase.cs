/*
 * Holds API settings: ApiBase carries a host, a settable signing key and a subclass-supplied
 * public key; ApiInfo creates its control-flow and data-flow APIs on construction.
 */
namespace vallanor.collect.plugins.domain.Common
{
    public abstract class ApiBase
    {
        public abstract string PublicKey { get; }
        public string SignKey { get; set; }
        public string Host { get; set; }

        protected ApiBase()
        {

        }
    }

    public class ApiInfo
    {
        public ApiInfo()
        {
            ControlFlow = new ControlFlowApi();
            DataFlow = new DataFlowApi();
        }

        public ControlFlowApi ControlFlow { get; set; }

        public DataFlowApi DataFlow { get; set; }
    }
}
