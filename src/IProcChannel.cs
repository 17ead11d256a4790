/*
 * Declares a one-method contract for passing a key-value message dictionary onward.
 */
using System.Collections.Generic;

namespace AutoUpgradeUtils
{
    public interface IProcChannel
    {
        /// <summary>
        /// 通知消息
        /// </summary>
        /// <param name="message">消息内容</param>
        void SendMessage(Dictionary<string, object> message);
    }
}
