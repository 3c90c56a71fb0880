using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Cmd4Printer.Jobs
{
    /// <summary>
    /// States are serialised as camel-case strings, not numbers.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), true)]
    public enum ItemState { Planned, Submitted, Failed, Skipped, Cancelled, Unknown }

    /// <summary>
    /// 运行退出码。
    /// 0 成功；1 内部错误；2 参数错误；3 运行环境错误；4 文件处理失败；5 打印结果无法确认；6 用户取消。
    /// 老脚本兼容模式可用 exit_codes:2printer 改成老 2Printer 退出码。
    /// </summary>
    public static class ExitCodes
    {
        /// <summary>
        /// These codes are compared by value in CommandApp.Worst and in the 2printer mapping, so
        /// changing a number changes those results.
        /// </summary>
        public const int Ok = 0;
        public const int Internal = 1;
        public const int Usage = 2;
        public const int Environment = 3;
        public const int FilesFailed = 4;
        public const int Unconfirmed = 5;
        public const int Cancelled = 6;
    }
}
