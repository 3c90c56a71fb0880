/*
 * Holds the table that key:value pairs for most switches are checked against. Each ParamDef in All
 * pairs a switch and key with a value kind, a default, Chinese and English descriptions and, where
 * given, allowed values, an integer range, and repeatable or enhanced flags. CommandLineParser
 * calls IsSwitch to recognize switches, Find to resolve keys through the case-insensitive ById
 * index, and Suggest or SuggestSwitch for did-you-mean hints ranked by Levenshtein edit distance.
 * Switches lists all nineteen switch spellings. ValueSwitches and PairSwitches split them by value
 * form, leaving out ini, about and version, which take no value. Enum values are written in
 * lowercase, because the parser lowercases input before matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cmd4Printer.CommandLine
{
    /// <summary>
    /// All switches, keys, value kinds, enumerated values and defaults.
    /// </summary>
    public static class ParamCatalog
    {
        /// <summary>默认值.</summary>
        public const string DefaultJobName = @"{SrcFileName}{sppgroup("" - part {0} of {1}"")}.{SrcFileExt}";

        // Switch names are case-insensitive; these are the canonical spellings.
        public static readonly string[] Switches =
        {
            "src", "prn", "props", "options", "spops", "multipps", "postproc",
            "fls", "stat", "oper", "engine", "cmdlines", "ini", "inipath",
            "about", "help", "version", "register", "?",
        };

        /// <summary>是否为开关.</summary>
        public static bool IsSwitch(string name) =>
            Switches.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));

        // Switches that take a plain value (no key:value pair).
        public static readonly HashSet<string> ValueSwitches = new(StringComparer.OrdinalIgnoreCase)
        {
            "src", "prn", "cmdlines", "inipath", "help", "register", "?",
        };

        // Switches that take a "key:value" pair.
        public static readonly HashSet<string> PairSwitches = new(StringComparer.OrdinalIgnoreCase)
        {
            "props", "options", "spops", "multipps", "postproc", "fls", "stat", "oper", "engine",
        };

        /// <summary>
        /// These are the allowed values for Bool entries, and they appear in the invalid-value
        /// warning as yes | no. Validate also accepts true, on and 1 or false, off and 0, but
        /// stores only these two words.
        /// </summary>
        private static readonly string[] YesNo = { "yes", "no" };

        // ---------------------------------------------------------------
        //  The catalog
        // ---------------------------------------------------------------

        public static readonly List<ParamDef> All = new()
        {
            // ============ -props ============
            new ParamDef("props", "print_via_cnv", ParamType.Bool, "no",
                "疑难文件先转换（光栅化）再打印，较慢但更可靠",
                "Print problematic files via conversion", YesNo),
            new ParamDef("props", "print_with_check", ParamType.Bool, "no",
                "打印前逐页预渲染检查 PDF，较慢但更可靠",
                "Check problematic PDF files before printing", YesNo),
            new ParamDef("props", "prjob_name", ParamType.Text, DefaultJobName,
                "逐文件作业名称（支持宏）", "Print job name (macros allowed)"),
            new ParamDef("props", "copies", ParamType.Int, "1",
                "打印份数", "Number of copies", minInt: 1, maxInt: 9999),
            new ParamDef("props", "collation", ParamType.Enum, "bydocuments", "多份时的排序：bydocuments 逐份 / bypages 逐页 / asinprinter 跟随打印机",
                "Collation", new[] { "bypages", "bydocuments", "asinprinter" }),
            new ParamDef("props", "duplex", ParamType.Enum, "default", "双面：default 跟随打印机、simplex 单面、vertical 长边、horizontal 短边",
                "Duplex mode", new[] { "default", "simplex", "vertical", "horizontal" }),
            new ParamDef("props", "color", ParamType.Enum, "default", "颜色：default 跟随打印机 / color / grayscale / asindocument 按页检测",
                "Color mode", new[] { "default", "color", "grayscale", "asindocument", "asinprinter" }),
            new ParamDef("props", "printer_res", ParamType.Enum, "asinprinter", "打印分辨率：draft / low / medium / high / asinprinter",
                "Printer resolution", new[] { "draft", "low", "medium", "high", "asinprinter" }),
            new ParamDef("props", "print_as_image", ParamType.Bool, "no",
                "按图像打印（先光栅化）", "Print as image", YesNo),
            new ParamDef("props", "res", ParamType.Int, "300",
                "光栅化分辨率（dpi）", "Rasterization resolution (dpi)",
                minInt: 72, maxInt: 4096),
            new ParamDef("props", "orient", ParamType.Enum, "asindocument", "方向：portrait / landscape / asindocument / asinprinter",
                "Orientation", new[] { "portrait", "landscape", "asindocument", "asinprinter" }),
            new ParamDef("props", "auto_rotation", ParamType.Enum, "cw", "页面方向与纸张不符时自动旋转：none / cw / ccw",
                "Auto rotation", new[] { "none", "cw", "ccw" }),
            new ParamDef("props", "revpo", ParamType.Enum, "direct", "页序：direct 正序 / reverse 反序",
                "Page order", new[] { "direct", "reverse" }),
            new ParamDef("props", "papersize", ParamType.Text, "-1", "纸张 ID 或名称；-1 跟随打印机，-2 按页面尺寸匹配",
                "Paper size ID or name (-1 as in printer, -2 page size based)"),
            new ParamDef("props", "pages", ParamType.Text, "all", "页码范围，如 1,3,5-12、last、last1",
                "Page range, e.g. 1,3,5-12, last, last1"),
            new ParamDef("props", "scale", ParamType.Enum, "shrink", "缩放：shrink / fit / original / fill / booklet / zoom",
                "Scaling mode", new[] { "shrink", "fit", "original", "fill", "booklet", "zoom" }),
            new ParamDef("props", "zoom_percent", ParamType.Int, "100",
                "scale:zoom 时的缩放百分比", "Zoom level in percents", minInt: 1, maxInt: 1000),
            new ParamDef("props", "tray", ParamType.Text, "",
                "纸盒名称或 ID（showtraylist 查看）", "Printer tray name or ID"),
            new ParamDef("props", "pssp", ParamType.Text, "",
                "按页选纸盒，如 \"1=Drawer 1;2-last=Drawer 2\"",
                "Paper source for selected pages, e.g. \"2,5-9=Drawer 1\""),
            new ParamDef("props", "attachments", ParamType.Enum, "after", "附件：ignore / after / before / only",
                "Print attachments", new[] { "ignore", "after", "before", "only" }),
            new ParamDef("props", "spjob", ParamType.Bool, "no",
                "单作业模式：全部文件合成一个打印作业，严格保序", "Single print job mode", YesNo),
            new ParamDef("props", "spjob_name", ParamType.Text, "Cmd4Printer's single print job",
                "单作业名称（支持宏）", "Single print job name (macros allowed)"),
            new ParamDef("props", "hor_align", ParamType.Enum, "center", "水平对齐：left / center / right",
                "Horizontal alignment", new[] { "left", "center", "right" }),
            new ParamDef("props", "ver_align", ParamType.Enum, "center", "垂直对齐：top / center / bottom",
                "Vertical alignment", new[] { "top", "center", "bottom" }),
            new ParamDef("props", "hor_offset", ParamType.Text, "0",
                "水平偏移（1/100 英寸，可带单位 mm）", "Horizontal offset (1/100 inch, or with mm unit)"),
            new ParamDef("props", "ver_offset", ParamType.Text, "0",
                "垂直偏移（1/100 英寸，可带单位 mm）", "Vertical offset (1/100 inch, or with mm unit)"),
            new ParamDef("props", "ignore_pa", ParamType.Bool, "no",
                "忽略可打印区域（按整张纸排版）", "Ignore printable area of the page", YesNo),
            new ParamDef("props", "disabled_helpers", ParamType.Text, "",
                "禁用的辅助程序列表（兼容参数，本产品无第三方辅助程序）",
                "Disabled helpers (accepted for compatibility)"),
            // compatibility aliases
            new ParamDef("props", "collate", ParamType.Enum, "documents", "（旧写法）documents=bydocuments、copies=bypages",
                "Legacy alias of collation", new[] { "documents", "copies" },
                enhanced: true),
            new ParamDef("props", "job_name", ParamType.Text, DefaultJobName,
                "（旧写法）同 prjob_name", "Legacy alias of prjob_name", enhanced: true),
            new ParamDef("props", "attachments_same_job", ParamType.Bool, "no",
                "附件与主文档放在同一作业", "Attachments in the same print job", YesNo, enhanced: true),
            new ParamDef("props", "skip_repeated", ParamType.Bool, "no",
                "跳过重复页（如 1,last 遇单页文档）", "Skip repeated pages", YesNo, enhanced: true),
            new ParamDef("props", "skip_empty", ParamType.Bool, "no",
                "跳过空白页", "Skip empty pages", YesNo, enhanced: true),
            new ParamDef("props", "max_copies_per_job", ParamType.Int, "0",
                "每个作业最多份数，超出拆成多个作业（0 不限）",
                "Maximum copies per print job (0 = unlimited)", minInt: 0, maxInt: 9999, enhanced: true),
            new ParamDef("props", "split_every", ParamType.Int, "0",
                "每 N 页另起一个作业（0 不拆分）",
                "Start a new print job every N pages", minInt: 0, maxInt: 100000, enhanced: true),
            new ParamDef("props", "spjob_on_error", ParamType.Enum, "skip", "单作业中有文件失败时：skip 跳过该文件继续（与 2Printer 一致）/ abort 整批不提交",
                "Single job when a file fails: skip it (as 2Printer) or abort the batch",
                new[] { "skip", "abort" }, enhanced: true),
            new ParamDef("props", "color_pages", ParamType.Text, "",
                "按页设置颜色，如 \"1=color;2-last=grayscale\"",
                "Color mode for page ranges", enhanced: true),

            // ============ -options ============
            new ParamDef("options", "scansf", ParamType.Bool, "no",
                "扫描子目录", "Print files in subfolders", YesNo),
            new ParamDef("options", "srcpwd", ParamType.Text, "",
                "受保护文件的密码（可多次指定）", "Source file password(s)",
                repeatable: true),
            new ParamDef("options", "break_on_error", ParamType.Bool, "no",
                "遇到错误即停止", "Break on error", YesNo),
            new ParamDef("options", "unprinted_files_log", ParamType.Path, "",
                "失败文件清单路径", "Log of files that failed to print"),
            new ParamDef("options", "sort", ParamType.Enum, "unsorted",
                "排序：unsorted/name/date/type/size/path，加 _d 降序",
                "Sort files", new[] { "unsorted", "name", "date", "type", "size", "path",
                    "name_d", "date_d", "type_d", "size_d", "path_d" }),
            new ParamDef("options", "skip_prn_enum", ParamType.Bool, "no",
                "启动时不枚举打印机", "Skip printers' enumeration on start", YesNo),
            new ParamDef("options", "runscript", ParamType.Path, "",
                "每个文件打印前运行的脚本（bat/cmd/ps1/exe）", "Run a script before printing each document"),
            new ParamDef("options", "script_params", ParamType.Text, "",
                "脚本参数（支持宏）", "Script parameters (macros allowed)"),
            new ParamDef("options", "showprnlist", ParamType.Flag, "",
                "列出全部打印机", "Get printers list"),
            new ParamDef("options", "showprnlist2", ParamType.Enum, "no", "按本地/网络列出打印机：no / local / network / all",
                "Get printers list (no, local, network, all)",
                new[] { "no", "local", "network", "all", "yes" }),
            new ParamDef("options", "showtraylist", ParamType.Flag, "",
                "列出打印机及其纸盒", "Get printers list with trays"),
            new ParamDef("options", "showpapersizelist", ParamType.Flag, "",
                "列出打印机及其纸张尺寸", "Get printers list with paper sizes"),
            new ParamDef("options", "getprinterstatus", ParamType.Flag, "",
                "查询打印机状态", "Get printer status"),
            new ParamDef("options", "printer_response_timeout", ParamType.Int, "-1",
                "等待打印机就绪的秒数（-1 不等待）",
                "Printer response timeout in seconds (-1 = infinite)", minInt: -1, maxInt: 86400),
            new ParamDef("options", "log", ParamType.Bool, "yes",
                "生成事件日志（XML）", "Enable log output", YesNo),
            new ParamDef("options", "logpath", ParamType.Path, "%TEMP%",
                "日志目录", "Log file path"),
            new ParamDef("options", "logverbosity", ParamType.Enum, "verbose",
                "日志级别：laconic / regular / verbose / trace", "Log verbosity",
                new[] { "laconic", "regular", "verbose", "trace" }),
            new ParamDef("options", "pres", ParamType.Path, "",
                "处理结果清单路径（纯文本）", "Plain text report of all printed files"),
            new ParamDef("options", "export_path", ParamType.Path, "",
                "把日志与设置导出为 ZIP 到该目录", "Export log files and settings to a folder"),
            new ParamDef("options", "silent", ParamType.Bool, "no",
                "静默：不输出控制台信息", "Suppress console output", YesNo),
            new ParamDef("options", "alerts", ParamType.Bool, "yes",
                "是否显示提示窗口", "Display alerts", YesNo),
            new ParamDef("options", "user", ParamType.Text, "",
                "URL 源的用户名", "Username for URL sources"),
            new ParamDef("options", "password", ParamType.Text, "",
                "URL 源的密码", "Password for URL sources"),
            new ParamDef("options", "srcpwd_file", ParamType.Path, "",
                "从文件读取密码（每行一个）", "Read passwords from a file",
                enhanced: true),
            new ParamDef("options", "keep_source_editable", ParamType.Bool, "yes",
                "打印时不锁定源文件", "Keep source files available for editing", YesNo,
                enhanced: true),
            new ParamDef("options", "dryrun", ParamType.Bool, "no",
                "预检：只计算计划，不打印、不后处理", "Dry run (plan only)", YesNo,
                enhanced: true),
            new ParamDef("options", "output", ParamType.Enum, "text", "结果格式：text / json / jsonl",
                "Result format", new[] { "text", "json", "jsonl" }, enhanced: true),
            new ParamDef("options", "lang", ParamType.Enum, "auto", "语言：auto / zh-CN / en-US",
                "Language", new[] { "auto", "zh-cn", "en-us" }, enhanced: true),
            new ParamDef("options", "outputfile", ParamType.Path, "",
                "把打印输出写入文件（虚拟打印机与测试用，支持宏）",
                "Write printer output to a file (macros allowed)", enhanced: true),
            new ParamDef("options", "summary", ParamType.Bool, "yes",
                "结束时输出汇总行", "Print summary line", YesNo, enhanced: true),
            new ParamDef("options", "exit_codes", ParamType.Enum, "cmd4printer", "退出码风格：cmd4printer（0–6）/ 2printer（与 2Printer 11 实测值相同）",
                "Exit code style: cmd4printer (0–6) or 2printer (values observed from 2Printer 11)",
                new[] { "cmd4printer", "2printer" }, enhanced: true),
            new ParamDef("options", "timeout", ParamType.Int, "0",
                "单个文件转换+打印的超时秒数（0 不限）",
                "Per-file timeout in seconds (0 = none)", minInt: 0, maxInt: 86400, enhanced: true),
            new ParamDef("options", "min_age", ParamType.Int, "0",
                "目录扫描只处理修改时间早于 N 秒的文件",
                "Only files older than N seconds (folder scans)", minInt: 0, maxInt: 31536000, enhanced: true),

            // ============ -spops ============
            new ParamDef("spops", "cover", ParamType.Bool, "no",
                "每个文件前打印封面页", "Print cover page", YesNo),
            new ParamDef("spops", "template", ParamType.Text, "Filename",
                "封面模板：Blank / Filename / Filename with app logo / FileInfo，或 @自定义.html / @设计.cover",
                "Cover page template or @custom.html"),
            new ParamDef("spops", "same_job", ParamType.Bool, "no",
                "封面与文档在同一作业（默认与 2Printer 相同：封面单独一个作业，名为 文件名.cover.扩展名）",
                "Cover page in the same print job (default: separate job, as 2Printer)", YesNo, enhanced: true),
            new ParamDef("spops", "folder_cover", ParamType.Bool, "no",
                "遇到新的子目录时打印目录封面", "Folder cover page", YesNo, enhanced: true),
            new ParamDef("spops", "ending", ParamType.Bool, "no",
                "批次结束时打印汇总页", "Batch summary page at the end", YesNo, enhanced: true),

            // ============ -multipps ============
            new ParamDef("multipps", "enabled", ParamType.Bool, "no",
                "多页合一（网格或小册子）", "Multiple pages per sheet", YesNo),
            new ParamDef("multipps", "booklet", ParamType.Bool, "no",
                "小册子拼版（yes）或普通网格（no）", "Booklet layout", YesNo),
            new ParamDef("multipps", "booklet_binding", ParamType.Enum, "left",
                "装订边：left / right / top", "Binding edge",
                new[] { "left", "right", "top" }),
            new ParamDef("multipps", "hor_pages", ParamType.Int, "1",
                "每张横向页数（小册子固定 2）", "Horizontal pages per sheet",
                minInt: 1, maxInt: 10),
            new ParamDef("multipps", "ver_pages", ParamType.Int, "1",
                "每张纵向页数（小册子固定 1）", "Vertical pages per sheet",
                minInt: 1, maxInt: 10),
            new ParamDef("multipps", "gap_x", ParamType.Text, "0.5",
                "横向间距（%）", "Horizontal gap in %"),
            new ParamDef("multipps", "gap_y", ParamType.Text, "0.5",
                "纵向间距（%）", "Vertical gap in %"),
            new ParamDef("multipps", "start_next_doc_on_new_sheet", ParamType.Bool, "yes",
                "下一个文档另起新纸", "Force new sheet for next document", YesNo),
            new ParamDef("multipps", "draw_frame", ParamType.Bool, "yes",
                "每页画边框", "Draw border around each page", YesNo),
            new ParamDef("multipps", "order", ParamType.Enum, "zh",
                "排列：zh 先横后竖 / nz 先竖后横", "Page order on the sheet",
                new[] { "zh", "nz" }, enhanced: true),

            // ============ -postproc ============
            new ParamDef("postproc", "passed", ParamType.Enum, "none",
                "打印成功的文件：none / copy / move / delete", "Passed source files action",
                new[] { "none", "copy", "move", "delete" }),
            new ParamDef("postproc", "passed_dir", ParamType.Path, "",
                "成功文件复制/移动的目标目录", "Destination folder for passed files"),
            new ParamDef("postproc", "passed_name", ParamType.Text, "{SrcFileName}.{SrcFileExt}",
                "成功文件的新文件名模板", "Passed file name template"),
            new ParamDef("postproc", "passed_delsf", ParamType.Bool, "no",
                "删除源目录中空的子目录", "Delete empty subfolders", YesNo),
            new ParamDef("postproc", "failed", ParamType.Enum, "none",
                "打印失败的文件：none / copy / move / delete", "Failed source files action",
                new[] { "none", "copy", "move", "delete" }),
            new ParamDef("postproc", "failed_dir", ParamType.Path, "",
                "失败文件复制/移动的目标目录", "Destination folder for failed files"),
            new ParamDef("postproc", "failed_name", ParamType.Text, "{SrcFileName}.{SrcFileExt}",
                "失败文件的新文件名模板", "Failed file name template"),
            new ParamDef("postproc", "failed_delsf", ParamType.Bool, "no",
                "删除源目录中空的子目录", "Delete empty subfolders", YesNo),
            new ParamDef("postproc", "conflict", ParamType.Enum, "rename", "目标重名：rename / overwrite / skip",
                "Name conflict handling", new[] { "rename", "overwrite", "skip" },
                enhanced: true),

            // ============ -fls ============
            new ParamDef("fls", "html_width", ParamType.Text, "0",
                "-fls html width：网页纸宽（0 自动）", "HTML page width (0 = auto)"),
            new ParamDef("fls", "html_height", ParamType.Text, "0",
                "-fls html height：网页纸高（0 自动）", "HTML page height (0 = auto)"),
            new ParamDef("fls", "html_units", ParamType.Enum, "inch",
                "-fls html units：mm / cm / inch", "HTML size units",
                new[] { "mm", "cm", "inch" }),
            new ParamDef("fls", "word_markup", ParamType.Bool, "yes",
                "-fls word markup：打印修订与批注（与 Word、2Printer 默认相同）",
                "Print tracked changes and comments in Word documents", YesNo, enhanced: true),
            new ParamDef("fls", "txt_font", ParamType.Text, "",
                "-fls txt font：文本字体（默认新宋体）", "Text font", enhanced: true),
            new ParamDef("fls", "txt_fontsize", ParamType.Int, "10",
                "-fls txt fontsize：文本字号（磅）", "Text font size (pt)",
                minInt: 4, maxInt: 72, enhanced: true),

            // ============ -stat ============
            new ParamDef("stat", "report_folder", ParamType.Path, "",
                "统计报告目录（每次运行生成一个报告）", "Folder for the statistics report"),
            new ParamDef("stat", "format", ParamType.Enum, "xml", "报告格式：xml / json / csv",
                "Report format", new[] { "xml", "json", "csv" }, enhanced: true),

            // ============ -engine ============
            new ParamDef("engine", "file_format", ParamType.Text, "",
                "文件格式，如 DOCX、HTML", "File format, e.g. \"PDF\""),
            new ParamDef("engine", "name", ParamType.Text, "",
                "引擎名称，如 office、edge、chrome、pdfium", "Engine name"),
            new ParamDef("engine", "auto_select", ParamType.Bool, "yes",
                "自动选择最合适的引擎", "Auto select the most suitable engine", YesNo),
        };

        /// <summary>
        /// Static initializers run in textual order, so All is already filled when this index is
        /// built from it. ToDictionary throws on a duplicate Id, ignoring case here, which would
        /// fail the type's initialization; no two entries may share an Id.
        /// </summary>
        private static readonly Dictionary<string, ParamDef> ById =
            All.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The lookup key is the switch, a space, then the key, so an entry resolves only when its
        /// Id has that form. Because of the case-insensitive comparer, Find("PROPS", "Copies")
        /// returns the same entry as Find("props", "copies"). The fls keys carry their subgroup, so
        /// the parser asks for html_width.
        /// </summary>
        public static ParamDef? Find(string sw, string key) =>
            ById.TryGetValue(sw + " " + key, out var def) ? def : null;

        /// <summary>
        /// Matching ignores case and keeps catalog order, which Suggest relies on for breaking
        /// ties.
        /// </summary>
        public static IEnumerable<ParamDef> ForSwitch(string sw) =>
            All.Where(p => string.Equals(p.Switch, sw, StringComparison.OrdinalIgnoreCase));

        /// <summary>最接近的有效配置关键字.</summary>
        public static string? Suggest(string sw, string key)
        {
            // Candidates come from the same switch first, so a typo under -props is matched only
            // against -props keys.
            var keys = ForSwitch(sw).Select(p => p.Key).ToList();
            // A switch with no catalog entries falls back to every key in the catalog; Distinct
            // drops a spelling that occurs under more than one switch.
            if (keys.Count == 0)
                keys = All.Select(p => p.Key).Distinct().ToList();
            string? best = null;
            // Starting at int.MaxValue means the first key examined always becomes the provisional
            // best.
            int bestDist = int.MaxValue;
            foreach (var k in keys)
            {
                // The input is lowercased but catalog keys are compared as stored; since every key
                // here is written in lowercase, the match ignores the case of what the user typed.
                int d = Levenshtein(key.ToLowerInvariant(), k);
                // Strict less-than keeps the earliest key on a tie, so catalog order decides
                // between equally close keys.
                if (d < bestDist) { bestDist = d; best = k; }
            }
            // The limit is three edits. copys is two edits from copies (y to i, then insert e) and
            // gets that hint, while a word far from every key gets none.
            return bestDist <= 3 ? best : null;
        }

        public static string? SuggestSwitch(string name)
        {
            string? best = null;
            int bestDist = int.MaxValue;
            // Switches are compared exactly as listed, including ?. So -x, which is one edit from
            // ? and three from src, prn or ini, gets the hint -?.
            foreach (var s in Switches)
            {
                // Only the input is lowercased; the switch spellings in the array are already
                // lowercase.
                int d = Levenshtein(name.ToLowerInvariant(), s);
                // As in Suggest, ties go to the earlier entry in Switches.
                if (d < bestDist) { bestDist = d; best = s; }
            }
            // The limit here is two edits. -scr is two edits from src, because swapping adjacent
            // letters costs two substitutions, so it still gets that hint.
            return bestDist <= 2 ? best : null;
        }

        /// <summary>
        /// Computes edit distance by dynamic programming, with a cost of one for each insertion,
        /// deletion or substitution; a transposition is not a single step. Characters are compared
        /// without case folding, which is why callers lowercase the input first.
        /// </summary>
        internal static int Levenshtein(string a, string b)
        {
            // d[i, j] holds the distance between the first i chars of a and the first j chars of
            // b; the extra row and column stand for the empty prefix. Memory grows with the
            // product of the two lengths.
            var d = new int[a.Length + 1, b.Length + 1];
            // Turning a prefix of length i into an empty string takes i deletions.
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            // Building the first j chars of b from nothing takes j insertions.
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            // Each cell takes the cheapest of deleting a[i-1], inserting b[j-1], or moving
            // diagonally, which is free when the two chars are equal. For scr against src the
            // table ends at 2.
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            // The bottom-right cell covers both full strings; when either string is empty, the
            // result is the length of the other.
            return d[a.Length, b.Length];
        }
    }
}
