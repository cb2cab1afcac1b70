namespace vallanor.collect.plugins.core.Model
{
    /// <summary>
    /// 接口应答 {code, data}
    /// </summary>
    public class BaseResult<T>
    {
        public int Code { get; set; }

        public T Data { get; set; }
    }
}
