/*
 * Receives push messages from the server and deserializes their data into PushData. It runs the
 * matching action while holding that action's busy flag. Once a body is parsed, it answers with
 * respondPush carrying the PushKey, whether the action ran, was skipped or threw.
 */
namespace vallanor.collect.plugins.udp
{
    using System;
    using vallanor.collect.plugins.core.Communication;
    using vallanor.collect.plugins.core.Helper;
    using vallanor.collect.plugins.core.Logging;
    using vallanor.collect.plugins.udp.Actions;

    public class ServerPushReceiver : IReceiver
    {
        public string Command => UdpCommand.ServerPush;

        public void Execute(ISender sender, ResponseContext responseContext)
        {
            BaseSingleton<LoggerManager>.Instance.Debug("udp接收消息" + JsonHelper.ToJsonString(responseContext));
            if (sender == null || responseContext == null || responseContext.Data == null)
            {
                return;
            }

            PushData body = null;
            var locked = false;
            try
            {
                body = JsonHelper.FromJsonString<PushData>(responseContext.Data.ToString());
                if (body == null)
                {
                    return;
                }

                // An action name already marked busy is skipped without running, but the reply in
                // finally is still sent.
                if (!PushActionFactory.LockAction(body.Action))
                {
                    return;
                }

                // Set only after the lock is taken, so finally never clears a flag held by another
                // run.
                locked = true;

                // Create returns null for unknown names. Calling Act then throws, the catch logs
                // it, and finally still unlocks and replies.
                var action = PushActionFactory.Create(body.Action);
                action.Act(body);
            }
            catch (Exception ex)
            {
                BaseSingleton<LoggerManager>.Instance.Error("命令执行失败，参数：" + JsonHelper.ToJsonString(responseContext), ex);
            }
            finally
            {
                if (body != null)
                {
                    if (locked)
                    {
                        PushActionFactory.UnlockAction(body.Action);
                    }
                    sender.Send(UdpCommand.ClientRespond, new RespondPush { PushKey = body.PushKey });
                }
            }
        }
    }
}
