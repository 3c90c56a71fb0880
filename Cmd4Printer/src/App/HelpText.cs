/*
 * Builds the help, version and about texts as plain strings. Chinese or English is chosen from
 * Messages.English at call time, so the language must be set before these are called. General
 * lists the switches, then the implemented parameters of each switch from ParamCatalog, then the
 * -oper operations from OperCatalog. Topic prints the details of every parameter whose key matches
 * a name, falling back to the general text for an unknown name. About combines the assembly
 * version, the runtime, the OS, the license state and the availability of each engine.
 */
using System;
using System.Linq;
using Cmd4Printer.CommandLine;
using Cmd4Printer.Licensing;
using Cmd4Printer.Reporting;

namespace Cmd4Printer.App
{
    /// <summary>
    /// 帮助文本。开关、参数和取值名相同，说明随界面语言切换。
    /// </summary>
    public static class HelpText
    {
        public static string Version
        {
            get
            {
                var v = typeof(HelpText).Assembly.GetName().Version;
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        public static string General()
        {
            var en = Messages.English;
            var sb = new System.Text.StringBuilder();
            // Pads each switch to 11 columns, so -src is followed by seven spaces before its
            // description.
            void L(string sw, string zh, string enText) => sb.AppendLine("  " + sw.PadRight(11) + (en ? enText : zh));
            sb.AppendLine("CMD4PRINTER " + Version + (en ? " — command line batch printing" : " — 命令行批量打印工具"));
            sb.AppendLine();
            sb.AppendLine(en ? "Usage: cmd4printer -<switch> [param:value ...] -<switch> [param:value ...]" : "用法：cmd4printer -<开关> [参数:值 ...] -<开关> [参数:值 ...]");
            sb.AppendLine();
            sb.AppendLine(en ? "<Switches>" : "<开关>");
            L("-src", "源：文件、目录\\*.*、@清单.txt，可多个", "source: file, folder\\*.*, @list.txt; several allowed");
            L("-prn", "打印机名称（cmd4printer -options showprnlist 查看）", "printer name (see cmd4printer -options showprnlist)");
            L("-props", "打印选项：copies duplex color orient pages tray papersize spjob ...", "print options: copies duplex color orient pages tray papersize spjob ...");
            L("-options", "通用选项：scansf sort silent dryrun output log pres ...", "common options: scansf sort silent dryrun output log pres ...");
            L("-spops", "服务页：封面（cover template）", "service pages: cover page (cover template)");
            L("-multipps", "多页合一与小册子", "multiple pages per sheet, booklet");
            L("-postproc", "打印后：复制、移动、删除源文件", "post-processing: copy, move or delete source files");
            L("-fls", "文件加载：-fls html width height units", "file loading: -fls html width height units");
            L("-stat", "统计报告：report_folder", "statistics report: report_folder");
            L("-oper", "页面操作：watermark textwatermark barcode rotate crop resize rasterize", "operations: watermark textwatermark barcode rotate crop resize rasterize");
            L("-engine", "指定格式引擎：file_format name", "engine for a format: file_format name");
            L("-register", "激活许可证：-register <密钥>", "activate a license: -register <key>");
            L("-cmdlines", "从文本文件执行命令（超长命令、多打印机）", "run commands from a text file (long commands, several printers)");
            L("-ini", "打开设置窗口", "open the settings window");
            L("-inipath", "使用指定配置文件", "use the given settings file");
            L("-about", "版本与许可证", "version and license");
            L("-help", "-help <参数名> 查看某个参数的详细说明", "-help <name> shows details of one parameter");
            sb.AppendLine();
            sb.AppendLine(en ? "Examples:" : "示例：");
            sb.AppendLine("  cmd4printer -src \"C:\\In\\*.pdf\" -prn \"Office A\" -props duplex:vertical copies:2");
            sb.AppendLine("  cmd4printer -src \"@C:\\List\\files.txt\" -prn \"Office A\" -props spjob:yes");
            sb.AppendLine("  cmd4printer -src \"C:\\In\\*.*\" -prn \"Office A\" -options dryrun:yes output:json");
            sb.AppendLine();
            foreach (var sw in new[] { "props", "options", "spops", "multipps", "postproc", "fls", "stat", "engine" })
            {
                sb.AppendLine("-" + sw);
                // Parameters not marked Implemented are left out here, while Topic still shows
                // them, tagged as not yet supported.
                foreach (var p in ParamCatalog.ForSwitch(sw).Where(p => p.Implemented))
                {
                    // A value list appears only for enum parameters that have values.
                    var vals = p.Values.Length > 0 && p.Type == ParamType.Enum ? " [" + string.Join("|", p.Values) + "]" : "";
                    // The default is left out when it is empty or when the parameter is a flag.
                    var def = string.IsNullOrEmpty(p.Default) || p.Type == ParamType.Flag ? "" : (en ? " (default " : "（默认 ") + p.Default + (en ? ")" : "）");
                    sb.AppendLine("  " + p.Key.PadRight(20) + (en ? p.HelpEn : p.HelpZh) + vals + def);
                }
                sb.AppendLine();
            }
            foreach (var grp in OperCatalog.Ops)
            {
                sb.AppendLine("-oper " + grp.Key);
                foreach (var p in grp.Value)
                {
                    var vals = p.Values.Length > 0 && p.Type == ParamType.Enum ? " [" + string.Join("|", p.Values) + "]" : "";
                    // Unlike the switch parameters, operation parameters show their default
                    // whatever their type.
                    var def = string.IsNullOrEmpty(p.Default) ? "" : (en ? " (default " : "（默认 ") + p.Default + (en ? ")" : "）");
                    sb.AppendLine("  " + p.Key.PadRight(20) + (en ? p.HelpEn : p.HelpZh) + vals + def);
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public static string Topic(string name)
        {
            // Leading dashes are stripped and the key is matched ignoring case. One key can exist
            // under several switches, and each match gets its own block.
            name = name.TrimStart('-');
            var hits = ParamCatalog.All.Where(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).ToList();
            // An unknown name prints the unknown-parameter warning followed by the full general
            // help.
            if (hits.Count == 0) return Messages.Format("warn.unknown_param", name, "") + Environment.NewLine + General();
            var english = Messages.English;
            var sb = new System.Text.StringBuilder();
            foreach (var p in hits)
            {
                sb.AppendLine("-" + p.Switch + " " + p.Key + (p.Enhanced ? (english ? "   [extension]" : "   [增强]") : "") + (p.Implemented ? "" : (english ? "   [not yet supported]" : "   [尚未支持]")));
                sb.AppendLine("  " + (english ? p.HelpEn : p.HelpZh));
                if (p.Values.Length > 0) sb.AppendLine((english ? "  Values: " : "  取值：") + string.Join(" | ", p.Values));
                if (!string.IsNullOrEmpty(p.Default)) sb.AppendLine((english ? "  Default: " : "  默认：") + p.Default);
                sb.AppendLine((english ? "  INI: " : "  INI：") + "[" + p.Switch + "] " + p.Key + "=");
                // The example uses the first listed value that differs from the default. For
                // values [no, yes] with default no, that gives yes; with no other value it uses
                // the default, or "..." when there is none.
                var example = p.Values.FirstOrDefault(v => !string.Equals(v, p.Default, StringComparison.OrdinalIgnoreCase)) ?? (string.IsNullOrEmpty(p.Default) ? "..." : p.Default);
                var kv = p.Type == ParamType.Flag ? p.Key : p.Key + ":" + example;
                // Flags are shown as the bare key, and a key:value containing a space is wrapped
                // in quotes so the example can be pasted as is.
                sb.AppendLine((english ? "  Example: " : "  示例：") + "cmd4printer -src \"C:\\In\\*.pdf\" -prn \"Office A\" -" + p.Switch + " " + (kv.Contains(" ") ? "\"" + kv + "\"" : kv));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        public static string About()
        {
            var english = Messages.English;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("CMD4PRINTER " + Version);
            sb.AppendLine((english ? "Architecture: " : "架构：") + (Environment.Is64BitProcess ? "x64" : "x86") + " (.NET Framework " + Environment.Version + ")");
            sb.AppendLine((english ? "OS: " : "系统：") + Environment.OSVersion.VersionString);
            var lic = LicenseManager.Current;
            if (lic.IsLicensed)
            {
                sb.AppendLine((english ? "License: " : "许可证：") + lic.Info.Edition + (english ? ", users: " : "，用户数：") + lic.Info.Users + (english ? ", licensee: " : "，授权给：") + lic.Info.Licensee);
                // With no expiry date, the license is shown as perpetual for upgrades within its
                // major version.
                sb.AppendLine((english ? "Valid until: " : "有效期：") + (lic.Info.ExpiryDate?.ToString("yyyy-MM-dd") ?? (english ? "perpetual (upgrades within " : "永久（") + lic.Info.MajorVersion + (english ? ".x)" : ".x 版内免费升级）")));
                // Only the last four characters of the key are shown, after removing the dashes;
                // for example, ABCD-EFGH shows as ****EFGH.
                sb.AppendLine((english ? "Key: ****" : "密钥：****") + lic.Key.Replace("-", "").Substring(lic.Key.Replace("-", "").Length - 4));
            }
            else sb.AppendLine((english ? "License: trial (a report page is printed after each print session)" : "许可证：试用版（每次打印结束时附加一张报告页）") + (lic.Problem == null ? "" : " — " + lic.Problem));
            // Each engine is listed with [+] when EngineStatus reports it as usable and [-] when
            // it does not.
            foreach (var engine in EngineStatus.All())
                sb.AppendLine("  " + (engine.ok ? "[+] " : "[-] ") + engine.name);
            return sb.ToString();
        }
    }
}
