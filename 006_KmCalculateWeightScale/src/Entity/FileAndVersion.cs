namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// FVersion is parsed with System.Version, so it must be two to four dot-separated numbers.
    /// </summary>
    public class FileAndVersion
    {
        /// <summary>
        /// 文件路径 ScaleAIFile\WmAceKG-x86.dll
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// 文件定义的版本号
        /// </summary>
        public string FVersion { get; set; }
    }
}
