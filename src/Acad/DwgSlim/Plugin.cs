/*
 * Runs the slimming pass from AutoCAD over the open drawing, a list of DWG files, or both, and
 * writes each result under a new name beside its source or into a chosen folder. Execute takes its
 * options from the caller's arguments or from a Windows Forms dialog. Both start from the settings
 * saved by an earlier dialog run, and those settings are saved back only after the dialog is
 * confirmed. Each drawing is loaded into a separate database and handed to Slim.Process with the
 * options flattened to string pairs, and its file size is reported before and after. Progress goes
 * through one callback that feeds the returned summary, the command line and an appended log file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Galrano.DwgSlim;

namespace Galrano.Acad.DwgSlim
{
    public class Plugin
    {
        /// <summary>
        /// Settings file of key=value lines under the roaming application data folder; Load reads
        /// it and Save writes it.
        /// </summary>
        static string SettingsPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gartafen", "AutoCAD", "settings", "dwg-slim.txt"); }
        }

        /// <summary>
        /// Log file that AppendLog only ever appends to.
        /// </summary>
        static string LogPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gartafen", "AutoCAD", "logs", "dwg-slim.log"); }
        }

        /// <summary>
        /// Option set shared by the dialog, the argument path and the settings file; the field
        /// initializers are the defaults used when no source gives a value.
        /// </summary>
        sealed class Opt
        {
            public bool NoCad = true;
            public bool Wells = true;
            public bool Join = true;
            public bool Dedupe = true;
            public double MinSize = 50;
            public double Tol = 0.5;
            public string OutDir = "";

            /// <summary>
            /// Builds the map passed to Slim.Process: booleans become "1" or "0" and numbers go
            /// through Args.FormatNumber. OutDir is left out because only Plugin uses it to pick
            /// the output folder; Save adds it back for the file.
            /// </summary>
            public Dictionary<string, string> ToSlim()
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "nocad", NoCad ? "1" : "0" },
                    { "wells", Wells ? "1" : "0" },
                    { "join",  Join ? "1" : "0" },
                    { "dedupe", Dedupe ? "1" : "0" },
                    { "minsize", Args.FormatNumber(MinSize) },
                    { "tol",   Args.FormatNumber(Tol) }
                };
            }

            /// <summary>
            /// Overlays values from a map onto the current fields; each getter falls back to the
            /// field's present value, so a missing key leaves that setting unchanged. Execute calls
            /// this after Load, so arguments override saved settings.
            /// </summary>
            public void Read(IDictionary<string, string> a)
            {
                NoCad = Args.B(a, "nocad", NoCad);
                Wells = Args.B(a, "wells", Wells);
                Join = Args.B(a, "join", Join);
                Dedupe = Args.B(a, "dedupe", Dedupe);
                MinSize = Args.D(a, "minsize", MinSize);
                Tol = Args.D(a, "tol", Tol);
                OutDir = Args.S(a, "outdir", OutDir);
            }

            /// <summary>
            /// Any read error is swallowed and the defaults, or whatever was parsed so far, are
            /// returned.
            /// </summary>
            public static Opt Load()
            {
                var o = new Opt();
                try
                {
                    if (File.Exists(SettingsPath))
                    {
                        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var line in File.ReadAllLines(SettingsPath, Encoding.UTF8))
                        {
                            // Lines are split at the first '=', so "outdir=D:\a=b" gives key
                            // outdir and value D:\a=b. A line with no '=' or starting with '=' has
                            // i of -1 or 0 and is skipped, and a repeated key keeps its last
                            // value.
                            var i = line.IndexOf('=');
                            if (i > 0) dict[line.Substring(0, i)] = line.Substring(i + 1);
                        }
                        o.Read(dict);
                    }
                }
                catch { }
                return o;
            }

            /// <summary>
            /// Writes every option including OutDir; failures are ignored, so an unwritable folder
            /// only loses the saved settings.
            /// </summary>
            public void Save()
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                    var d = ToSlim();
                    d["outdir"] = OutDir;
                    File.WriteAllLines(SettingsPath, d.Select(kv => kv.Key + "=" + kv.Value), Encoding.UTF8);
                }
                catch { }
            }
        }

        /// <summary>
        /// Always returns a summary string; the message box appears only on the dialog path, so
        /// callers that pass arguments get just the return value.
        /// </summary>
        public string Execute(Document doc, IDictionary<string, string> args)
        {
            var opt = Opt.Load();
            bool useCurrent;
            var files = new List<string>();
            // Arguments count only if they contain current or files; other keys alone still lead
            // to the dialog.
            var cli = args != null && (args.ContainsKey("current") || args.ContainsKey("files"));
            // Without a user interface the dialog can't be shown, so a run with no usable
            // arguments stops here.
            if (!cli && Ui.IsConsole)
                return "DWG 瘦身：无界面运行时需要参数（current=1 或 files=...）。";
            if (cli)
            {
                opt.Read(args);
                useCurrent = Args.B(args, "current", false);
                // Paths are split on '|', trimmed and blanks dropped, so "a.dwg| |b.dwg" gives two
                // entries.
                files.AddRange(Args.S(args, "files", "").Split('|').Select(s => s.Trim()).Where(s => s.Length > 0));
            }
            else
            {
                if (!Dialog(doc, opt, out useCurrent, files)) return "DWG 瘦身：已取消。";
                opt.Save();
            }
            // Needed on the argument path, where current=1 can arrive with no open document; the
            // dialog disables that choice.
            if (useCurrent && doc == null) return "DWG 瘦身：没有打开的图纸。";

            var ed = doc?.Editor;
            var log = new StringBuilder();
            // A failing command-line write is ignored, so the message still reaches the summary
            // and the log.
            Action<string> say = m => { log.AppendLine(m); try { ed?.WriteMessage("\n  " + m); } catch { } AppendLog(m); };

            var done = new List<string>();
            var todo = new List<string>();
            // A null entry stands for the open drawing and is processed first; the loop tells it
            // apart from file paths by that null.
            if (useCurrent) todo.Add(null);
            todo.AddRange(files);

            int ok = 0;
            foreach (var f in todo)
            {
                var t0 = DateTime.Now;
                var label = f ?? doc.Name;
                try
                {
                    string outP;
                    long before;
                    if (f == null)
                    {
                        var db = doc.Database;
                        var src = db.Filename;
                        // The saved file is read only when it exists, is a .dwg and DBMOD is 0 (no
                        // unsaved changes); otherwise the in-memory database is copied.
                        var fromFile = File.Exists(src) && src.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) && Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")) == 0;
                        // An unsaved drawing has no file, so its output goes to the Documents
                        // folder under the document's name.
                        outP = OutPathFor(File.Exists(src) ? src : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.GetFileNameWithoutExtension(doc.Name) + ".dwg"), opt.OutDir);
                        // Zero for a drawing with no file, which Mb prints as "?".
                        before = File.Exists(src) ? new FileInfo(src).Length : 0;
                        say("瘦身当前图：" + Path.GetFileName(label) + (fromFile ? "（从已保存的文件读一份副本处理）" : "（有未保存的改动：复制一份内存副本处理）"));
                        if (fromFile)
                        {
                            // Both branches hand Slim.Process a separate database, never
                            // doc.Database itself.
                            using (var sd = new SideDb(src, true))
                                Slim.Process(sd.Db, opt.ToSlim(), outP, say);
                        }
                        else
                        {
                            // 有未保存的改动，读文件是不对的（会把上次保存的状态当“原图”处理）：复制一份内存副本来处理
                            using (var copy = db.Wblock())
                            using (new WorkingDbScope(copy))
                                Slim.Process(copy, opt.ToSlim(), outP, say);
                        }
                    }
                    else
                    {
                        if (!File.Exists(f)) { say("找不到：" + f); continue; }
                        outP = OutPathFor(f, opt.OutDir);
                        before = new FileInfo(f).Length;
                        say("瘦身：" + f);
                        // 用侧库读 DWG：不在界面里打开
                        using (var side = new SideDb(f, true))
                            Slim.Process(side.Db, opt.ToSlim(), outP, say);
                    }
                    // FileInfo.Length throws if no output file was written, which the catch below
                    // reports as a failure.
                    var after = new FileInfo(outP).Length;
                    // Elapsed time is truncated to whole seconds.
                    var line = Path.GetFileName(label) + "：" + Mb(before) + " → " + Mb(after) + "，用时 " + (int)(DateTime.Now - t0).TotalSeconds + " 秒 → " + outP;
                    done.Add(line);
                    ok++;
                    say("完成 " + line);
                }
                catch (System.Exception e)
                {
                    // One failing drawing doesn't stop the batch; the summary gets the short
                    // message while the log gets the full exception.
                    done.Add(Path.GetFileName(label) + "：失败（" + e.Message + "）");
                    say("失败：" + e);
                }
            }
            var msg = $"DWG 瘦身完成 {ok}/{todo.Count}：\n" + string.Join("\n", done);
            if (!cli) MessageBox.Show(msg + "\n\n原图没有改动。日志：" + LogPath, "eldaria · DWG 瘦身");
            return msg;
        }

        /// <summary>
        /// Bytes to megabytes with one decimal: 5,347,738 bytes gives 5.1 MB; zero prints "?".
        /// </summary>
        static string Mb(long b) { return b > 0 ? (b / 1024.0 / 1024.0).ToString("0.0", Args.IC) + " MB" : "?"; }

        /// <summary>
        /// Uses outDir or, when blank, the source's folder, and adds a suffix to the base name. The
        /// full-path comparison, ignoring case, refuses to return the source path itself, so the
        /// input is never the write target. The folder is created here, before any processing.
        /// </summary>
        static string OutPathFor(string src, string outDir)
        {
            var dir = string.IsNullOrWhiteSpace(outDir) ? Path.GetDirectoryName(src) : outDir;
            Directory.CreateDirectory(dir);
            var name = Path.GetFileNameWithoutExtension(src) + "_瘦身.dwg";
            var outP = Path.Combine(dir, name);
            if (string.Equals(Path.GetFullPath(outP), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
                throw new IOException("输出文件和原文件相同");
            return outP;
        }

        static void AppendLog(string m)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                // Each line is stamped with local time to the second.
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + m + "\n", Encoding.UTF8);
            }
            catch { }
        }

        // ---- 界面 ----

        static bool Dialog(Document doc, Opt opt, out bool useCurrent, List<string> files)
        {
            // Only useCurrent is set when the dialog is cancelled; the options and file list are
            // changed only after OK.
            var f = Ui.NewForm("eldaria · DWG 瘦身", 740, 600);
            var tt = new ToolTip();
            var gpSrc = new GroupBox { Text = "处理哪些图", Left = 12, Top = 10, Width = 716, Height = 214 };
            f.Controls.Add(gpSrc);
            // With no open drawing the current option is disabled and batch is selected instead.
            var rCur = new RadioButton { Text = "当前图纸" + (doc != null ? "：" + Path.GetFileName(doc.Name) : "（没有打开的图纸）"), Left = 14, Top = 24, AutoSize = true,
                Enabled = doc != null, Checked = doc != null };
            var rBatch = new RadioButton { Text = "批量：选择多个 DWG 文件（后台处理，不在界面里打开）", Left = 14, Top = 50, AutoSize = true, Checked = doc == null };
            gpSrc.Controls.Add(rCur); gpSrc.Controls.Add(rBatch);
            var list = new ListBox { Left = 32, Top = 80, Width = 560, Height = 120, HorizontalScrollbar = true, SelectionMode = SelectionMode.MultiExtended };
            gpSrc.Controls.Add(list);
            var bAdd = Ui.Btn(gpSrc, "添加…", 604, 80, 96);
            var bRm = Ui.Btn(gpSrc, "移除", 604, 116, 96);
            bAdd.Click += delegate
            {
                // Paths already in the list are skipped; once the list holds any file, batch mode is
                // switched on, and while it is empty the choice is left alone.
                using (var ofd = new OpenFileDialog { Filter = "DWG 文件 (*.dwg)|*.dwg", Multiselect = true, Title = "选择要瘦身的 DWG" })
                    if (ofd.ShowDialog(f) == DialogResult.OK)
                        foreach (var p in ofd.FileNames) if (!list.Items.Contains(p)) list.Items.Add(p);
                rBatch.Checked = list.Items.Count > 0 || rBatch.Checked;
            };
            // The selection is copied first so items can be removed without changing the
            // collection being looped over.
            bRm.Click += delegate { foreach (var it in list.SelectedItems.Cast<object>().ToList()) list.Items.Remove(it); };

            var gp = new GroupBox { Text = "瘦身选项", Left = 12, Top = 232, Width = 716, Height = 238 };
            f.Controls.Add(gp);
            var cNoCad = Ui.Check(gp, "去掉导入的 CAD 底图（Revit 导出时带进来的建筑底图块）", 14, 26, opt.NoCad, "块名形如「建筑底图-xxx_dwg-<ID>-<视图>」。需要底图时可用「套图」按原位置套回。", tt);
            var cWell = Ui.Check(gp, "井只留三圈线：外壁、内壁、井盖外框（去掉浮雕字、方格、爬梯等）", 14, 56, opt.Wells, "只处理块名像井的块（井 / MANHOLE / HANDHOLE / EM1- / _96WAY…），排管不动。", tt);
            var cJoin = Ui.Check(gp, "首尾相连的短直线连成多段线，抽稀容差", 14, 86, opt.Join, "Revit 把曲线炸成上万条短直线；偏差不超过容差的中间点去掉（0.5mm 肉眼不可见）。", tt);
            var tTol = Ui.Num(gp, opt.Tol, 400, 88, 60);
            Ui.Label(gp, "（图形单位）", 466, 88);
            var cDedupe = Ui.Check(gp, "几何相同的块合并成一份（同型号的井只存一次，颜色图层保持不变）", 14, 116, opt.Dedupe, null, tt);
            Ui.Label(gp, "碎图形阈值：外包对角线小于", 32, 152);
            var tMin = Ui.Num(gp, opt.MinSize, 250, 152, 60);
            Ui.Label(gp, "的线、圆弧去掉（0 = 不去）", 318, 152);
            Ui.Label(gp, "图形单位一般是 mm。建议 = 打印 0.1mm × 出图比例，1:500 填 50。文字、块、填充、标注不动。", 32, 184, 670, SystemColors.GrayText).Height = 44;

            Ui.Label(f, "输出：", 14, 486);
            var tOut = new TextBox { Left = 64, Top = 483, Width = 560, Text = opt.OutDir };
            f.Controls.Add(tOut);
            Ui.Btn(f, "浏览…", 632, 481, 96).Click += delegate
            {
                using (var fd = new FolderBrowserDialog { Description = "输出文件夹（留空 = 和原图同一文件夹）" })
                    if (fd.ShowDialog(f) == DialogResult.OK) tOut.Text = fd.SelectedPath;
            };
            Ui.Label(f, "留空 = 和原图同一文件夹；文件名加「_瘦身」。原图不改。", 64, 514, 660, SystemColors.GrayText);

            var ok = Ui.Btn(f, "开始瘦身", 524, 556, 100);
            var cancel = Ui.Btn(f, "取消", 632, 556, 96);
            ok.DialogResult = DialogResult.OK; cancel.DialogResult = DialogResult.Cancel;
            f.AcceptButton = ok; f.CancelButton = cancel;
            // Setting DialogResult to None undoes the close that the OK button's own DialogResult
            // triggers, keeping the form open until files are added.
            ok.Click += delegate
            {
                if (rBatch.Checked && list.Items.Count == 0) { MessageBox.Show(f, "请先「添加…」要瘦身的 DWG。", "DWG 瘦身"); f.DialogResult = DialogResult.None; }
            };

            var r = Ui.Show(f, "dwg-slim");
            useCurrent = rCur.Checked;
            if (r != DialogResult.OK) return false;
            opt.NoCad = cNoCad.Checked;
            opt.Wells = cWell.Checked;
            opt.Join = cJoin.Checked;
            opt.Dedupe = cDedupe.Checked;
            // The current values are passed as fallbacks for the two number boxes.
            opt.Tol = Ui.Val(tTol, opt.Tol);
            opt.MinSize = Ui.Val(tMin, opt.MinSize);
            opt.OutDir = tOut.Text.Trim();
            // Files are passed on only in batch mode; a filled list is dropped if current was
            // chosen in the end.
            if (rBatch.Checked) files.AddRange(list.Items.Cast<string>());
            return true;
        }
    }
}
