/*
 * Runs as an AutoCAD command that consumes a one-shot set of static pending values (block id,
 * name, local path, replace flag) and clears them. It then finds a DWG file, either at an existing
 * local path or by downloading it through ApiClient into the cache directory. The file is then
 * used in one of two ways. In insert mode it becomes a new block definition that the user places
 * repeatedly. In replace mode the matching model-space references are rebound to it. Both modes
 * import the file under a unique name built from MakeSafeName plus trailing tick digits, so
 * repeated loads never collide.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.IO;
using CadBlockCloud.Services;

namespace CadBlockCloud.Commands
{
    public class InsertCommand
    {
        /// <summary>
        /// Static, so it is shared by every document in the session; it is used as the download id
        /// when no usable local file is given.
        /// </summary>
        public static string PendingBlockId
        {
            get;
            set;
        }

        public static string PendingBlockName
        {
            get;
            set;
        }

        /// <summary>
        /// Preferred over downloading, but only when the file actually exists at run time.
        /// </summary>
        public static string PendingLocalPath
        {
            get;
            set;
        }

        /// <summary>
        /// True sends the command to DoReplace instead of DoInsert.
        /// </summary>
        public static bool PendingReplace
        {
            get;
            set;
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("CadBlockInsert", Autodesk.AutoCAD.Runtime.CommandFlags.Modal)]
        public void InsertBlock()
        {
            // 取出待插入数据
            string blockId = InsertCommand.PendingBlockId;
            string blockName = InsertCommand.PendingBlockName;
            string localPath = InsertCommand.PendingLocalPath;
            bool replace = InsertCommand.PendingReplace;
            // 清零待插入数据
            InsertCommand.PendingBlockId = null;
            InsertCommand.PendingBlockName = null;
            InsertCommand.PendingLocalPath = null;
            InsertCommand.PendingReplace = false;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // 如果没有打开的 DWG 文档，无法进行插入操作，直接返回
            if (doc == null)
            {
                return;
            }
            Editor editor = doc.Editor;
            // 如果没有待插入的图块，提示用户
            if (string.IsNullOrEmpty(blockId) && string.IsNullOrEmpty(localPath))
            {
                editor.WriteMessage("\n没有待插入的图块(从图块面板双击选择)");
                return;
            }
            string filePath;
            try
            {
                // 如果有本地文件路径且文件存在，直接使用本地文件进行插入/替换
                if (!string.IsNullOrEmpty(localPath) && System.IO.File.Exists(localPath))
                {
                    filePath = localPath;
                    editor.WriteMessage("\n使用本地文件: " + filePath);
                }
                else
                {
                    // 否则下载图块文件
                    editor.WriteMessage("\n正在加载图块「" + blockName + "」...");
                    ApiClient apiClient = new ApiClient();
                    Settings settings = SettingsService.Load();
                    apiClient.BaseUrl = settings.ServerUrl;
                    // The token is optional; when none is stored, the client is used without
                    // calling SetToken.
                    string token = AuthService.LoadToken(out _);
                    if (!string.IsNullOrEmpty(token))
                    {
                        apiClient.SetToken(token);
                    }
                    // The command method is synchronous, so the async download is blocked on here;
                    // any exception it raises lands in the catch below.
                    filePath = apiClient.DownloadBlockFileAsync(blockId, SettingsService.CacheDir).GetAwaiter().GetResult();
                }
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage("\n❌ 下载失败: " + ex.Message);
                return;
            }
            // Re-checked after both branches, since the download result is only a returned path.
            if (!System.IO.File.Exists(filePath))
            {
                editor.WriteMessage("\n❌ 文件不存在: " + filePath);
                return;
            }
            if (replace)
            {
                DoReplace(doc, editor, filePath, blockName);
                return;
            }
            DoInsert(doc, editor, filePath, blockName);
        }

        /// <summary>
        /// Imports the file once as a block definition, then loops so one definition can be placed
        /// many times, each with its own scale and rotation.
        /// </summary>
        private void DoInsert(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, string filePath, string blockName)
        {
            // 打开 DWG 文件，读取其中的块定义，插入到当前 DWG 中
            ObjectId defId = ObjectId.Null;
            try
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = doc.Database.TransactionManager.StartTransaction())
                {
                    // An empty side database with no document, used only to read the source DWG.
                    using (Database db = new Database(false, true))
                    {
                        db.ReadDwgFile(filePath, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndReadShare, true, "");
                        // For example, ticks "638512345678901234" gives suffix "78901234", so
                        // "Door 90" becomes "CBC_Door90_78901234".
                        string newName = MakeSafeName(blockName) + "_" + DateTime.Now.Ticks.ToString().Substring(10);
                        // Insert copies the side database's model space into the current drawing
                        // as a block definition and returns its id, which every later reference
                        // uses.
                        defId = doc.Database.Insert(newName, db, true);
                    }
                    transaction.Commit();
                }
                ed.WriteMessage("\n✅ 已加载图块定义,现在选点连续插入,空回退出");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n❌ 加载图块定义失败: " + ex.Message);
                return;
            }

            PromptPointOptions ppo = new PromptPointOptions("\n选「" + blockName + "」插入点(空回/ESC 退出): ");
            // Ends on any non-OK point result, such as Enter on an empty prompt or Esc.
            while (true)
            {
                PromptPointResult res = ed.GetPoint(ppo);
                if (res.Status != PromptStatus.OK) break;
                Point3d pt = res.Value;

                double scale = 1.0;
                {
                    PromptDoubleOptions pdo = new PromptDoubleOptions("\n缩放比例 <1>: ");
                    pdo.DefaultValue = 1.0;
                    pdo.AllowNegative = false;
                    pdo.AllowZero = false;
                    pdo.UseDefaultValue = true;
                    PromptDoubleResult pdr = ed.GetDouble(pdo);
                    // Zero and negatives are rejected by the prompt; if the user cancels here,
                    // placement still goes ahead with scale 1.
                    if (pdr.Status == PromptStatus.OK) scale = pdr.Value;
                }

                double rotation = 0.0;
                {
                    PromptDoubleOptions pdo = new PromptDoubleOptions("\n旋转角度 <0>: ");
                    pdo.DefaultValue = 0.0;
                    pdo.UseDefaultValue = true;
                    PromptDoubleResult pdr = ed.GetDouble(pdo);
                    // The entered value is in degrees; Rotation takes radians, so it is converted
                    // where the reference is made.
                    if (pdr.Status == PromptStatus.OK) rotation = pdr.Value;
                }

                try
                {
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // A fresh transaction per placement, opened after the prompts so no
                        // transaction is held while the user is picking.
                        BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                        BlockTableRecord space = (BlockTableRecord)tr.GetObject(
                            bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                        // defId is the block definition added in the load step; each
                        // reference is committed in its own transaction, so a failed placement
                        // does not undo earlier ones.
                        BlockReference br = new BlockReference(pt, defId)
                        {
                            ScaleFactors = new Scale3d(scale, scale, scale),
                            Rotation = rotation * Math.PI / 180.0,
                            Layer = "0"
                        };
                        // The entity must be appended to model space before it is registered with
                        // the transaction.
                        space.AppendEntity(br);
                        tr.AddNewlyCreatedDBObject(br, true);
                        tr.Commit();
                    }
                    // Rotation is reported in the degrees the user typed, e.g. 90, while the
                    // stored value is π/2 radians.
                    ed.WriteMessage("\n  ✓ 已插入(缩放 " + scale + ", 旋转 " + rotation + "°)");
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\n  ❌ 失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Imports the new file as a definition with a "_NEW_" infix, then points every matching
        /// model-space reference at it, all within one transaction.
        /// </summary>
        private void DoReplace(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed,
            string newFilePath, string blockName)
        {
            // 把模型空间中名字匹配的块引用改为引用新图块
            ed.WriteMessage("\n替换模式:把当前 DWG 中所有「" + blockName + "」引用替换为新图块");
            PromptStringOptions pso = new PromptStringOptions("\n要替换的块定义名 <*> (通配符, * = 当前 DWG 所有块): ");
            pso.AllowSpaces = true;
            pso.DefaultValue = "*";
            pso.UseDefaultValue = true;
            PromptResult pr = ed.GetString(pso);
            if (pr.Status != PromptStatus.OK) return;
            string pattern = pr.StringResult;
            // An empty answer is treated the same as the default "*".
            if (string.IsNullOrEmpty(pattern)) pattern = "*";

            int count = 0;
            try
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    using (Database db = new Database(false, true))
                    {
                        db.ReadDwgFile(newFilePath, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndReadShare, true, "");
                        // Importing shares the same transaction as the rebinding, so if rebinding
                        // fails and the transaction is not committed, the new definition is rolled
                        // back too.
                        string newBlockName = MakeSafeName(blockName) + "_NEW_" + DateTime.Now.Ticks.ToString().Substring(10);
                        ObjectId newBlockId = doc.Database.Insert(newBlockName, db, true);

                        // 找出模型空间中所有 BlockReference,把匹配的换成 newBlockId
                        BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                        BlockTableRecord space = (BlockTableRecord)tr.GetObject(
                            bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                        // Only top-level entities in model space are scanned; references in paper
                        // space or nested inside other blocks are left as they are.
                        foreach (ObjectId id in space)
                        {
                            BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (br == null) continue;
                            // 通配符匹配:* 表示全部;否则名字相同
                            bool match = (pattern == "*") || br.Name.Equals(pattern, StringComparison.OrdinalIgnoreCase);
                            if (match)
                            {
                                // The reference was opened for read, so it must be upgraded before
                                // its definition can be changed.
                                br.UpgradeOpen();
                                // Only the definition pointer changes, so insertion point, scale
                                // and rotation of the reference stay as they were.
                                br.BlockTableRecord = newBlockId;
                                count++;
                            }
                        }
                    }
                    // Every rebind is committed at once; an exception before this line leaves the
                    // drawing unchanged and reports failure instead of a count.
                    tr.Commit();
                }
                ed.WriteMessage("\n✅ 已替换 " + count + " 个块引用");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n❌ 替换失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps letters, digits and underscores (Unicode letters such as Chinese characters count
        /// as letters) and caps the kept part at 24 characters. For example, "Door-90 x" gives
        /// "CBC_Door90x", while "---" and null both give "CBC_BLOCK".
        /// </summary>
        private static string MakeSafeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "CBC_BLOCK";
            var sb = new System.Text.StringBuilder();
            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
            }
            if (sb.Length == 0) sb.Append("BLOCK");
            if (sb.Length > 24) sb.Length = 24;
            return "CBC_" + sb.ToString();
        }
    }
}
