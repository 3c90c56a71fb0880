/*
 * Holds a table of bilingual message templates and returns the Chinese or English half of each
 * pair based on one process-wide language flag. SetLanguageFromArgs or SetLanguage should run
 * first; until then the flag is false and lookups of known keys yield the Chinese text. Get,
 * Format and Fail all read the same table and fall back to the key or code itself when it has no
 * entry. L and the two property-grid attributes bypass the table and choose between strings
 * supplied by the caller. Because the attributes read the flag each time their text is requested,
 * a later language switch also changes captions already attached to properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Cmd4Printer
{
    /// <summary>
    /// All user-facing strings in both languages ("messages (C/E)").
    /// Language priority: lang:xx switch, then UI culture / culture / default encoding (Chinese -> zh-cn, otherwise English).
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// Each value is a two-element array, Chinese at index 0 and English at index 1; Get
        /// depends on this order and on both elements being present. Keys are grouped by prefix
        /// (warn., err., con., fail., engine., job., lic.), and fail. keys end with the exact
        /// failure code that Fail receives. Placeholders such as {0} are filled by Format, so both
        /// variants of one key must use the same argument indexes; for example, err.invalid_value
        /// takes four arguments in both languages.
        /// </summary>
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            ["warn.prefix"] = new[] { "警告：", "Warning: " },
            ["warn.unknown_switch"] = new[] { "未知开关 \"{0}\" 已忽略。{1}", "Unknown switch \"{0}\" ignored. {1}" },
            ["warn.unknown_param"] = new[] { "未知参数 \"{0}\" 已忽略。{1}", "Unknown parameter \"{0}\" ignored. {1}" },
            ["warn.did_you_mean"] = new[] { "是否想输入 \"{0}\"？", "Did you mean \"{0}\"?" },
            ["warn.stray_value"] = new[] { "无法识别的内容 \"{0}\" 已忽略。", "Unrecognized token \"{0}\" ignored." },
            ["warn.not_implemented"] = new[] { "参数 \"{0}\" 在当前版本中尚未支持，已忽略。", "Parameter \"{0}\" is not supported in this version and was ignored." },
            ["err.prefix"] = new[] { "错误：", "Error: " },
            ["err.missing_value"] = new[] { "参数 \"{0}\" 缺少值。", "Parameter \"{0}\" requires a value." },
            ["err.invalid_value"] = new[] { "{0} 的值 \"{1}\" 无效。\n可选值：{2}\n示例：{3}", "Invalid value \"{1}\" for {0}.\nAllowed: {2}\nExample: {3}" },
            ["err.no_source"] = new[] { "未指定源文件（-src）。", "No source specified (-src)." },
            ["err.printer_not_found"] = new[] { "找不到打印机 \"{0}\"。可用 cmd4printer.exe -options showprnlist 查看打印机名称。", "Printer \"{0}\" not found. Use cmd4printer.exe -options showprnlist to list printers." },
            ["err.no_default_printer"] = new[] { "未指定打印机，且系统没有默认打印机。", "No printer specified and no default printer is set." },
            ["err.no_files"] = new[] { "没有找到可打印的文件。", "No files to print were found." },
            ["err.ini_not_found"] = new[] { "找不到配置文件 \"{0}\"。", "Settings file \"{0}\" not found." },
            ["err.cmdlines_not_found"] = new[] { "找不到命令文件 \"{0}\"。", "Command file \"{0}\" not found." },
            ["err.modes"] = new[] { "查询选项、-ini 与打印（-src）不能同时使用。", "Query options, -ini and printing (-src) cannot be combined." },
            ["err.prompt_port"] = new[] { "打印机 \"{0}\" 会弹出“另存为”对话框，静默/无人值守模式下无法使用。请用 -options outputfile:\"路径\" 指定输出文件。", "Printer \"{0}\" shows a Save As dialog and cannot be used silently. Use -options outputfile:\"path\"." },
            ["err.tray_not_found"] = new[] { "打印机 \"{0}\" 没有纸盒 \"{1}\"。可用纸盒：{2}", "Printer \"{0}\" has no tray \"{1}\". Available: {2}" },
            ["err.paper_not_found"] = new[] { "打印机 \"{0}\" 不支持纸张 \"{1}\"。用 -options showpapersizelist 查看。", "Printer \"{0}\" does not support paper size \"{1}\". Use -options showpapersizelist." },
            ["err.internal"] = new[] { "内部错误：{0}", "Internal error: {0}" },
            ["err.ini_window"] = new[] { "无法在没有桌面会话的环境中打开设置窗口。", "The settings window cannot be opened without an interactive desktop session." },

            ["con.print_on"] = new[] { "打印到 \"{0}\"", "Print on \"{0}\"" },
            ["con.file_line"] = new[] { "文件 {0}/{1}。打印 \"{2}\"", "File {0} of {1}. Print \"{2}\"" },
            ["con.plan_line"] = new[] { "文件 {0}/{1}。预检 \"{2}\"", "File {0} of {1}. Check \"{2}\"" },
            ["con.ok"] = new[] { "成功", "Ok" },
            ["con.planned"] = new[] { "可打印：{0} 页", "Printable: {0} page(s)" },
            ["con.failed"] = new[] { "失败：{0} ({1})", "Failed: {0} ({1})" },
            ["con.skipped"] = new[] { "已跳过", "Skipped" },
            ["con.cancelled"] = new[] { "已取消", "Cancelled" },
            ["con.unknown"] = new[] { "待核对：提交结果未知 (jobId {0})", "Unconfirmed: submit result unknown (jobId {0})" },
            ["con.stage"] = new[] { "阶段 {0}/{1}，打印中", "Stage {0} of {1}, printing" },
            ["con.spjob"] = new[] { "提交单一作业 \"{0}\"", "Submitting single print job \"{0}\"" },
            ["con.spjob_ok"] = new[] { "已入队 (jobId {0})", "Queued (jobId {0})" },
            ["con.summary"] = new[] { "完成：已提交 {0}   失败 {1}   跳过 {2}   待核对 {3}   用时 {4:0.0}s   退出码 {5}", "Done: submitted {0}   failed {1}   skipped {2}   unconfirmed {3}   time {4:0.0}s   exit code {5}" },
            ["con.dry_summary"] = new[] { "预检完成：文件 {0}   失败 {1}   预计作业 {2}   预计页数 {3}   预计纸张 {4}", "Dry run: files {0}   failed {1}   jobs {2}   pages {3}   sheets {4}" },
            ["con.printers"] = new[] { "已安装的打印机：", "Installed printers:" },
            ["con.local_printers"] = new[] { "本地打印机：", "Local printers:" },
            ["con.network_printers"] = new[] { "网络打印机：", "Network printers:" },
            ["con.default_mark"] = new[] { "（默认）", " (default)" },
            ["con.trays_of"] = new[] { "打印机 \"{0}\" 的纸盒：", "Trays of \"{0}\":" },
            ["con.papers_of"] = new[] { "打印机 \"{0}\" 的纸张尺寸：", "Paper sizes of \"{0}\":" },
            ["con.queue"] = new[] { "；队列中有 {0} 个作业等待（如长时间不减少，请检查打印机电源、网线和纸张）", "; {0} job(s) waiting in the queue (if this does not go down, check power, network and paper)" },
            ["con.status"] = new[] { "打印机 \"{0}\" 状态：{1}", "Printer \"{0}\" status: {1}" },
            ["con.skipped_count"] = new[] { "已跳过不支持的文件 {0} 个", "{0} unsupported file(s) skipped" },

            ["fail.FILE_NOT_FOUND"] = new[] { "文件不存在", "File not found" },
            ["fail.ACCESS_DENIED"] = new[] { "没有访问权限", "Access denied" },
            ["fail.FILE_LOCKED"] = new[] { "文件被占用", "File is locked" },
            ["fail.UNSUPPORTED_FORMAT"] = new[] { "不支持的文件格式", "Unsupported file format" },
            ["fail.CORRUPTED_FILE"] = new[] { "文件已损坏或无法读取", "File is corrupted or unreadable" },
            ["fail.PASSWORD_REQUIRED"] = new[] { "文件受密码保护", "File is password protected" },
            ["fail.PAGE_RANGE_EMPTY"] = new[] { "所选页码范围内没有可打印的页", "No pages in the selected range" },
            ["fail.SPOOLER_ERROR"] = new[] { "提交到打印队列失败", "Failed to submit to the print queue" },
            ["fail.SUBMIT_UNCONFIRMED"] = new[] { "提交结果未知", "Submit result unknown" },
            ["fail.BATCH_ABORTED"] = new[] { "单作业中其他文件失败，整批未提交", "Another file in the single job failed; batch not submitted" },
            ["fail.ENGINE_FAILED"] = new[] { "渲染失败", "Rendering failed" },
            ["fail.CANCELLED"] = new[] { "已取消", "Cancelled" },
            ["fail.BREAK_ON_ERROR"] = new[] { "因 break_on_error 停止", "Stopped by break_on_error" },
            ["fail.POSTPROC_FAILED"] = new[] { "后处理失败", "Post-processing failed" },
            ["fail.ENGINE_MISSING"] = new[] { "缺少处理该格式所需的组件", "The engine for this format is not available" },
            ["fail.TIMEOUT"] = new[] { "超时", "Timed out" },
            ["fail.SCRIPT_FAILED"] = new[] { "打印前脚本失败", "Pre-print script failed" },
            ["fail.LOCKED"] = new[] { "文件正被其他程序写入，已跳过", "File is locked by another program; skipped" },
            ["fail.TOO_NEW"] = new[] { "文件修改时间晚于 min_age，已跳过", "File is newer than min_age; skipped" },
            ["fail.URL_FAILED"] = new[] { "网址无法打开", "URL could not be loaded" },
            ["fail.BARCODE_FAILED"] = new[] { "条码内容无法按所选码制生成", "Barcode cannot be generated with this format" },

            ["warn.invalid_ignored"] = new[] { "\"{0}\" 的值无效，已忽略，使用默认值 \"{1}\"。可选值：{2}", "Invalid value \"{0}\" ignored; default \"{1}\" is used. Allowed: {2}" },
            ["warn.printer_column_spjob"] = new[] { "单作业模式下忽略清单中的打印机 \"{0}\"，全部打印到 -prn 指定的打印机。", "Single job mode: printer \"{0}\" from the list is ignored; everything goes to -prn." },
            ["fail.PRINTER_NOT_FOUND"] = new[] { "清单中指定的打印机不存在", "Printer named in the list not found" },
            ["err.spooler_stopped"] = new[] { "Windows 打印后台处理程序（Print Spooler）没有运行，无法打印。请在“服务”中启动它，或以管理员身份运行：net start spooler", "The Windows Print Spooler service is not running. Start it in Services, or run as administrator: net start spooler" },
            ["warn.no_effect"] = new[] { "参数 \"{0}\" 已接受，但在本产品中没有作用。", "Parameter \"{0}\" is accepted but has no effect in this product." },
            ["err.printer_not_ready"] = new[] { "打印机 \"{0}\" 在 {1} 秒内没有就绪。", "Printer \"{0}\" was not ready within {1} s." },
            ["err.template_not_found"] = new[] { "找不到封面模板 \"{0}\"。", "Cover page template \"{0}\" not found." },
            ["err.watermark_image"] = new[] { "找不到水印图片 \"{0}\"。", "Watermark image \"{0}\" not found." },


            ["engine.browser_missing"] = new[]{ "需要 Microsoft Edge 或 Google Chrome 来打印网页类文件", "Microsoft Edge or Google Chrome is required for HTML-based formats" },
            ["engine.office_missing"] = new[]{ "需要 Microsoft Office（{0}）", "Microsoft Office ({0}) is required" },
            ["engine.codec_missing"] = new[]{ "Windows 没有安装该图片格式的解码器（如 HEIF/WebP 图像扩展）", "No Windows codec installed for this image format (e.g. HEIF/WebP extensions)" },
            ["engine.dwg_missing"] = new[]{ "DWG/DWF 需要商业 CAD 组件（ODA），当前版本未内置；请先另存为 DXF 或 PDF", "DWG/DWF need a commercial CAD engine (ODA) that is not bundled; save as DXF or PDF first" },
            ["engine.unknown"] = new[]{ "引擎 \"{0}\" 不能处理 {1}", "Engine \"{0}\" cannot handle {1}" },

            ["job.cover"] = new[] { "封面", "Cover page" },
            ["job.summary"] = new[] { "Cmd4Printer 批次汇总", "Cmd4Printer batch summary" },

            ["lic.invalid"] = new[] { "许可证密钥无效。", "The license key is not valid." },
            ["lic.expired"] = new[] { "许可证已于 {0} 到期。", "The license expired on {0}." },
            ["lic.version"] = new[] { "许可证适用于 {0}.x 版，当前为 {1}.x 版。", "The license is for version {0}.x; this is version {1}.x." },
            ["lic.activation_mismatch"] = new[] { "激活响应码与本机/本用户不匹配。", "The activation response does not match this user and computer." },
            ["lic.ok"] = new[] { "已激活：{0}", "Activated: {0}" },
            ["lic.request"] = new[] { "离线激活请求码：{0}\n把请求码和许可证序列号发给我们，换取激活响应码后执行：\ncmd4printer -register <密钥> <响应码>", "Offline activation request code: {0}\nSend it with your license serial to get a response code, then run:\ncmd4printer -register <key> <response>" },
            ["lic.removed"] = new[] { "已移除许可证，恢复为试用版。", "License removed; back to trial mode." },
            ["con.exported"] = new[] { "已导出：{0}", "Exported: {0}" }
        };

        /// <summary>
        /// Written only by SetLanguage. Because a bool defaults to false, every text is Chinese
        /// until a language has been set.
        /// </summary>
        public static bool English { get; private set; }

        /// <summary>
        /// Accepts en-us or zh-cn in any letter case. Null, auto and any other value fall through
        /// to detection from the environment, so after this call the flag is always set one way or
        /// the other.
        /// </summary>
        public static void SetLanguage(string lang)
        {
            lang = (lang ?? "auto").ToLowerInvariant();
            if (lang == "en-us") { English = true; return; }
            if (lang == "zh-cn") { English = false; return; }
            // Detection picks Chinese if the UI culture name or the formatting culture name begins
            // with zh, or if the default ANSI code page is one of the three listed. For example, a
            // process with an English UI culture but culture zh-TW still gets Chinese.
            int cp = System.Text.Encoding.Default.CodePage;
            English = !(CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                     || CultureInfo.CurrentCulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                     || cp == 936 || cp == 950 || cp == 54936);
        }

        /// <summary>Call early with the raw command line (lang: switch).</summary>
        public static void SetLanguageFromArgs(string rawArgs)
        {
            // Case-insensitive. The switch must sit at the start of the string or after whitespace
            // and must end at a word boundary. So "-options lang:EN-US" matches and yields EN-US,
            // which SetLanguage lowercases. "x,lang:en-us" does not match because of the comma,
            // and "lang:en-usa" fails the boundary.
            var m = Regex.Match(rawArgs ?? "", @"(?i)(?:^|\s)lang:(zh-cn|en-us|auto)\b");
            // A null command line, or one without a recognised switch, still runs environment
            // detection through auto.
            SetLanguage(m.Success ? m.Groups[1].Value : "auto");
        }

        /// <summary>
        /// Returns the key unchanged when it is not in the table, so a misspelt key shows up as its
        /// own text instead of throwing. For example, Get("con.okk") returns "con.okk".
        /// </summary>
        public static string Get(string key)
        {
            string[] v;
            return Texts.TryGetValue(key, out v) ? (English ? v[1] : v[0]) : key;
        }

        public static string Format(string key, params object[] args)
        {
            // Uses the invariant culture so numeric formats in templates do not depend on the
            // user's locale: the {4:0.0} in con.summary renders 12.34 seconds as 12.3 with a dot.
            // An unknown key becomes the format string itself. string.Format throws
            // FormatException if a template refers to more arguments than are passed.
            return string.Format(CultureInfo.InvariantCulture, Get(key), args);
        }

        public static string Fail(string code)
        {
            // Maps a failure code to its localized description by prefixing fail. and looking it
            // up. Codes without an entry come back unchanged. For example, Fail("TIMEOUT") gives
            // "Timed out" in English, while Fail("XYZ") gives "XYZ". The dictionary lookup is
            // case-sensitive, so the code must match the upper-case key suffix exactly.
            return Texts.ContainsKey("fail." + code) ? Get("fail." + code) : code;
        }

        /// <summary>Language-aware pick between a Chinese and an English text.</summary>
        public static string L(string zh, string en)
        {
            // Serves texts that live with the caller rather than in the table. Unlike Get there is
            // no key fallback: whichever argument is chosen is returned as given, including null.
            return English ? en : zh;
        }
    }

    /// <summary>Property-grid attribute that picks the caption by language at access time.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LocDisplayNameAttribute : DisplayNameAttribute
    {
        /// <summary>
        /// Both captions are fixed from the attribute arguments; only the choice between them is
        /// deferred to each read.
        /// </summary>
        private readonly string _zh, _en;
        public LocDisplayNameAttribute(string zh, string en) { _zh = zh; _en = en; }
        /// <summary>
        /// Overriding the getter, rather than handing a string to the base constructor, is what
        /// lets the caption follow the current language whenever the property grid asks for it.
        /// </summary>
        public override string DisplayName => Messages.L(_zh, _en);
    }

    /// <summary>
    /// Applies the same deferred language choice as LocDisplayNameAttribute, here to the
    /// description text shown for a property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LocDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _zh, _en;
        public LocDescriptionAttribute(string zh, string en) { _zh = zh; _en = en; }
        public override string Description => Messages.L(_zh, _en);
    }
}
