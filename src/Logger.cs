using System;
using log4net;

namespace Logger
{
    /// <summary>
    /// 日志类，交由log4net输出
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// 获取指定类型的日志记录器
        /// </summary>
        /// <param name="type">记录日志的类型</param>
        /// <returns>日志记录器</returns>
        public static ILog GetLogger(Type type)
        {
            return LogManager.GetLogger(type);
        }
    }
}
