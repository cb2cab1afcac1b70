/*
 * Keeps one current scale in the static scales field. ScaleInit uses reflection to find a
 * non-abstract CalulateWeight subclass in the same namespace by class name, creates it and opens
 * it. Each command then forwards to scales, and Take copies the scale's Returns and Messages into
 * the static fields. ScaleInit must succeed before any other command, and the scaleType arguments
 * of the forwarding methods are not used.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Km_CalculateWeightScale.Km_ScaleAll
{
    /// <summary>
    /// 按秤类型（类名）创建电子秤对象并转发命令
    /// </summary>
    public class weightCalculateFactory
    {
        public static int Returns = 1;
        public static string Messages = "";
        /// <summary>
        /// 当前电子秤
        /// </summary>
        public static CalulateWeight scales;

        /// <summary>
        /// 创建并打开秤，arguments 依次为 波特率、数据位、端口、停止位、校验
        /// </summary>
        public static void ScaleInit(string scaleType, string[] arguments)
        {
            // Cleared first so that an unknown type leaves no scale from an earlier call.
            scales = null;
            // The name is resolved inside this assembly, e.g. "X" is looked up as
            // "Km_CalculateWeightScale.Km_ScaleAll.X"; an unknown name gives null.
            Type type = typeof(CalulateWeight).Assembly.GetType(typeof(CalulateWeight).Namespace + "." + scaleType);
            if (type == null || !typeof(CalulateWeight).IsAssignableFrom(type) || type.IsAbstract)
            {
                Returns = -1;
                Messages = "不支持的秤类型：" + scaleType;
                Km_ScaleLog.WriteLog(Messages);
                return;
            }
            try
            {
                // Needs a public parameterless constructor.
                scales = (CalulateWeight)Activator.CreateInstance(type);
                // Only arguments[0] (baud rate) and arguments[2] (port) are used. A non-numeric
                // baud rate or fewer than three elements throws into the catch, and scales stays
                // assigned to the new object.
                scales.BaudRate = int.Parse(arguments[0]);
                scales.PortName = arguments[2];
                scales.Open();
                Take();
            }
            catch (Exception ex)
            {
                Returns = -1;
                Messages = "秤初始化失败：" + ex.Message;
                Km_ScaleLog.WriteLog(Messages);
            }
        }

        public static void GetScaleReturnParams(string scaleType, out Dictionary<string, string> dictParams)
        {
            scales.GetScaleReturnParams(out dictParams);
        }

        public static void SendZero(string scaleType)
        {
            scales.SendZero();
            Take();
        }

        public static void SendTare(string scaleType, string weight)
        {
            scales.SendTare(weight);
            Take();
        }

        public static void CleanTare(string scaleType, string weight)
        {
            scales.CleanTare(weight);
            Take();
        }

        public static void SendPreTare(string scaleType, string tare)
        {
            scales.SendPreTare(tare);
            Take();
        }

        public static void Close(string scaleType)
        {
            scales.Close();
            Take();
        }

        /// <summary>
        /// 秤类型列表（ScaleType 类名, ScaleName 显示名），取自各秤类的 ScaleNameType "显示名*类名"
        /// </summary>
        public static DataTable GetWeightSacleTypeList()
        {
            DataTable table = new DataTable();
            table.Columns.Add("ScaleType");
            table.Columns.Add("ScaleName");
            foreach (Type type in typeof(CalulateWeight).Assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(CalulateWeight).IsAssignableFrom(type))
                {
                    continue;
                }
                // Reads a public static string field named ScaleNameType; types without one are
                // left out of the list.
                string nameType = type.GetField("ScaleNameType")?.GetValue(null) as string;
                if (string.IsNullOrEmpty(nameType))
                {
                    continue;
                }
                string[] parts = nameType.Split('*');
                // The text before the first '*' is the display name and the text after the last
                // '*' is the class name, e.g. "Name*Cls" gives ScaleType "Cls" and ScaleName
                // "Name". A value without '*' puts the same text in both columns.
                table.Rows.Add(parts[parts.Length - 1], parts[0]);
            }
            return table;
        }

        /// <summary>
        /// Runs after every forwarded command, so the static fields always describe the most recent
        /// call.
        /// </summary>
        private static void Take()
        {
            Returns = scales.Returns;
            Messages = scales.Messages;
        }
    }
}
