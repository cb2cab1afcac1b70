using System;
using System.IO;

namespace Km_CalculateWeightScale.Common
{
    /// <summary>
    /// kernel32 MoveFileEx 的托管实现
    /// </summary>
    public class WinAPI
    {
        [Flags]
        public enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 1
        }

        /// <summary>
        /// 移动文件；带 MOVEFILE_REPLACE_EXISTING 时替换已有的目标。成功返回 true
        /// </summary>
        public static bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags)
        {
            try
            {
                // The target is deleted first only when the flag is set. Without the flag,
                // File.Move fails on an existing target and the method returns false.
                if ((dwFlags & MoveFileFlags.MOVEFILE_REPLACE_EXISTING) != 0 && File.Exists(lpNewFileName))
                {
                    File.Delete(lpNewFileName);
                }
                File.Move(lpExistingFileName, lpNewFileName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
