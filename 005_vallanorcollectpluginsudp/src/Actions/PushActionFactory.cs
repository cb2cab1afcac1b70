/*
 * Maps push action names to handlers and keeps a per-name busy flag in the shared cache.
 * ServerPushReceiver locks a name, creates and runs its handler, then unlocks the name.
 */
namespace vallanor.collect.plugins.udp.Actions
{
    using System;
    using vallanor.collect.plugins.core.Cache;

    public class PushActionFactory
    {
        public static readonly string UploadLogAction = "upload_log";
        public static readonly string LoadDataAction = "load_data";
        public static readonly string UploadDataAction = "upload_data";
        public static readonly string ResendCheckFile = "resend_checkfile";
        public static readonly string ResendTestData = "upload_testdata";

        protected PushActionFactory()
        {
        }

        /// <summary>
        /// Matching ignores case. Only upload_log and upload_testdata yield a handler; any other
        /// name, null included, returns null.
        /// </summary>
        public static IPushAction Create(string actionName)
        {
            if (UploadLogAction.Equals(actionName, StringComparison.OrdinalIgnoreCase))
            {
                return new UploadLogAction();
            }

            if (ResendTestData.Equals(actionName, StringComparison.OrdinalIgnoreCase))
            {
                return new UploadTestDataAction();
            }

            return null;
        }

        /// <summary>
        /// Returns true and caches true under the action name for five minutes when no true flag is
        /// stored. Returns false when one is already there, so the caller skips that run.
        /// </summary>
        public static bool LockAction(string actionName)
        {
            var isLocked = false;
            if (CacheManager.KeyExists(actionName))
            {
                isLocked = CacheManager.Get<bool>(actionName);
            }

            if (!isLocked)
            {
                CacheManager.Set(actionName, true, TimeSpan.FromMinutes(5));
            }

            return !isLocked;
        }

        /// <summary>
        /// Removes the flag so the next push with this name can run.
        /// </summary>
        public static void UnlockAction(string actionName)
        {
            if (CacheManager.KeyExists(actionName))
            {
                CacheManager.Remove(actionName);
            }
        }
    }
}
