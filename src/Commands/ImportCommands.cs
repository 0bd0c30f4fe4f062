/*
 * Defines two AutoCAD commands that each upload one block to the server's /api/blocks endpoint.
 * CadBlockPaste takes a block reference the user picks, finds its definition by name and writes
 * that definition into a temporary DWG. CadBlockMake moves a selection into a newly added block
 * table record, inserts a reference to it at the origin, and exports that record the same way.
 * Both commands prompt for a name and a category and then pass the temp file to UploadAndReport,
 * which posts it as multipart form data with the bearer token and prints the outcome. Each command
 * deletes its temp file in its finally block.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadBlockCloud.Services;

namespace CadBlockCloud.Commands;

/// <summary>
/// 两个互补的「传到云端」命令
/// ==========================
/// CadBlockPaste  路线 A：复制当前 DWG 里已有的块 → 入库（用户日常最常用；图纸里一定带这个块）
/// CadBlockMake   路线 B：选任意对象 → 拼成全新图块 → 入库（高阶 / 自定义图块用）
///
/// 为什么要分开？
///   - 路线 A 只改块副本，不动用户原图（Wblock copy），是「复制进云端」的本意
///   - 路线 B 要往块表 Add 新块（必须真的有写动作）才能 Wblock 导出，否则图纸里没这个块
///   - 两条路都走 wblock+savedwg+multipart 上传，protocol 形状和 CadBlockBatch 一致
/// </summary>
public class ImportCommands
{
    [CommandMethod("CadBlockPaste")]
    public void PasteImport()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        Settings settings = SettingsService.Load();
        string token = AuthService.LoadToken(out var _);
        // As in the batch command, nothing is prompted or exported without a stored login token.
        if (string.IsNullOrEmpty(token))
        {
            ed.WriteMessage("\n❌ 请先在面板登录");
            return;
        }

        // 让用户点一个块引用（已有块最简单：点到任何一个就是一个块）
        var selRes = ed.GetEntity(new PromptEntityOptions("\n选一个图块引用入库: ") { AllowNone = false });
        // Escape or an invalid pick gives a non-OK status and ends the command.
        if (selRes.Status != PromptStatus.OK) return;
        ObjectId selId = selRes.ObjectId;

        // 读块名
        string blockName;
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            // Any entity that is not a block reference aborts here. The early return disposes the
            // transaction uncommitted, which loses nothing because it only read.
            if (tr.GetObject(selId, OpenMode.ForRead) is BlockReference br)
                blockName = br.Name;
            else
            {
                ed.WriteMessage("\n选中的不是图块引用");
                return;
            }
            tr.Commit();
        }

        // 命名确认
        var nameRes = ed.GetString(new PromptStringOptions($"\n入库后的图块名 <{blockName}>: ")
        {
            DefaultValue = blockName,
            UseDefaultValue = true,
            AllowSpaces = true
        });
        // The default is the picked block's own name. This name is used only for the upload fields
        // and the file name, while the exported definition is still looked up by blockName.
        if (nameRes.Status != PromptStatus.OK) return;
        string name = nameRes.StringResult;

        var catRes = ed.GetString(new PromptStringOptions("\n分类(英文 slug) <my-uploads>: ")
        {
            DefaultValue = "my-uploads",
            UseDefaultValue = true,
            AllowSpaces = false
        });
        // Spaces are not accepted in the category, which is sent as a single word.
        if (catRes.Status != PromptStatus.OK) return;
        string category = catRes.StringResult;

        // A new GUID per run keeps the temp file name unique.
        string tmpFile = Path.Combine(Path.GetTempPath(), $"cbc_paste_{Guid.NewGuid():N}.dwg");

        try
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                // The early return still reaches the finally block, whose File.Exists check covers
                // the case where nothing was written.
                if (!bt.Has(blockName))
                {
                    ed.WriteMessage($"\n❌ 块表里没有「{blockName}」");
                    return;
                }
                ObjectId btrId = bt[blockName];

                using (Database tempDb = new Database(true, true))
                {
                    var ids = new ObjectIdCollection { btrId };
                    // Only the definition record is passed, so the user's drawing is read but not
                    // changed.
                    tempDb.Wblock(doc.Database, ids, Point3d.Origin, DuplicateRecordCloning.Replace);
                    tempDb.SaveAs(tmpFile, DwgVersion.Current);
                }
                tr.Commit();
            }

            // UploadAndReport catches its own errors, so the catch below reports only export and
            // transaction failures.
            UploadAndReport(tmpFile, name, desc: "", category, ed, token, settings.ServerUrl);
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\n❌ 粘贴入库失败: " + ex.Message);
        }
        finally
        {
            // Delete errors are swallowed so cleanup never replaces the message already printed.
            try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
        }
    }

    [CommandMethod("CadBlockMake")]
    public void MakeImport()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        Editor ed = doc.Editor;
        Settings settings = SettingsService.Load();
        string token = AuthService.LoadToken(out var _);
        if (string.IsNullOrEmpty(token))
        {
            ed.WriteMessage("\n❌ 请先在面板登录");
            return;
        }

        var selRes = ed.GetSelection(new PromptSelectionOptions
        {
            MessageForAdding = "\n选对象,入库为新图块: ",
            MessageForRemoval = "\n移除: "
        });
        // A cancelled or empty selection ends the command before any prompt for a name.
        if (selRes.Status != PromptStatus.OK || selRes.Value.Count == 0) return;
        var ids = selRes.Value.GetObjectIds();

        var nameRes = ed.GetString(new PromptStringOptions("\n新图块名 <MyBlock>: ")
        {
            DefaultValue = "MyBlock",
            UseDefaultValue = true,
            AllowSpaces = true
        });
        if (nameRes.Status != PromptStatus.OK) return;
        // For example, "My Block!" becomes "MyBlock".
        string name = MakeSafeBlockName(nameRes.StringResult);

        var catRes = ed.GetString(new PromptStringOptions("\n分类(英文 slug) <my-uploads>: ")
        {
            DefaultValue = "my-uploads",
            UseDefaultValue = true,
            AllowSpaces = false
        });
        if (catRes.Status != PromptStatus.OK) return;
        string category = catRes.StringResult;

        string tmpFile = Path.Combine(Path.GetTempPath(), $"cbc_make_{Guid.NewGuid():N}.dwg");

        try
        {
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);

                // 块名冲突则加后缀
                string btrName = name;
                // Suffix search: if "Door" and "Door_1" both exist, the loop tries "Door_1", then
                // "Door_2", and stops there with i at 3.
                int i = 1;
                while (bt.Has(btrName)) btrName = $"{name}_{i++}";

                // 需要 ForWrite 才能 Add
                BlockTableRecord btr = new BlockTableRecord { Name = btrName, Origin = Point3d.Origin };
                // The block table was opened for read, and Add requires it open for write.
                bt.UpgradeOpen();
                var btrId = bt.Add(btr);
                // Registering the new record with the transaction makes it commit or roll back
                // together with everything else here.
                tr.AddNewlyCreatedDBObject(btr, true);

                // AssumeOwnershipOf moves the selected entities out of their current space into
                // the new record instead of copying them.
                var idArr = new ObjectIdCollection(ids);

                // 转换对象 owner 到新块表记录
                btr.AssumeOwnershipOf(idArr);
                foreach (ObjectId id in idArr)
                {
                    tr.GetObject(id, OpenMode.ForRead);
                }
                btr.AssumeOwnershipOf(idArr);

                // The selected objects now live in the new block, so a reference to it at the origin
                // puts them back in the current space where they were.
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                var blockRef = new BlockReference(Point3d.Origin, btrId);
                // The reference must be both appended to the space and registered with the
                // transaction to be saved on Commit.
                space.AppendEntity(blockRef);
                tr.AddNewlyCreatedDBObject(blockRef, true);

                // Wblock 新块
                using (Database tempDb = new Database(true, true))
                {
                    var exportIds = new ObjectIdCollection { btrId };
                    // The export contains only the new record's definition, not the reference just
                    // inserted.
                    tempDb.Wblock(doc.Database, exportIds, Point3d.Origin, DuplicateRecordCloning.Replace);
                    tempDb.SaveAs(tmpFile, DwgVersion.Current);
                }

                // Unlike CadBlockPaste, this command changes the user's drawing. If export throws
                // first, the transaction is disposed uncommitted and the new block, the moved
                // entities and the reference all roll back.
                tr.Commit();
            }

            // The upload uses the cleaned name, not btrName. If "Door" already existed, the local
            // block is "Door_1" while the cloud name stays "Door".
            UploadAndReport(tmpFile, name, "用户自定义图块", category, ed, token, settings.ServerUrl);
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\n❌ 新建入库失败: " + ex.Message);
        }
        finally
        {
            try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
        }
    }

    /// <summary>
    /// Builds a client per call with the bearer token and user agent and posts the same form fields
    /// as the batch command, with desc as the description. It prints the HTTP status code and up to
    /// 120 characters of the body on failure. Every exception is caught and printed here, so
    /// callers never see upload failures.
    /// </summary>
    private static void UploadAndReport(string filePath, string name, string desc, string category, Editor ed, string token, string serverUrl)
    {
        try
        {
            ed.WriteMessage("\n  ⬆ 正在上传「" + name + "」...");

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CadBlockCloud-CAD", "1.0"));

            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(name), "name");
            content.Add(new StringContent(desc), "description");
            content.Add(new StringContent(category ?? "my-uploads"), "category");
            content.Add(new StringContent(""), "tags");
            content.Add(new StringContent("false"), "vip_only");
            content.Add(new StringContent("0"), "credit_cost");

            var fileContent = new ByteArrayContent(File.ReadAllBytes(filePath));
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(fileContent, "file", $"{name}.dwg");

            // .Result blocks like GetResult but wraps failures in an AggregateException, whose
            // message is the one the catch below prints.
            var resp = http.PostAsync(serverUrl + "/api/blocks", content).Result;
            string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            if (resp.IsSuccessStatusCode)
            {
                ed.WriteMessage("\n  ✅ 上传成功!在云端叫「" + name + "」");
            }
            else
            {
                // The status code is shown as a number, for example 401.
                ed.WriteMessage($"\n  ❌ 上传失败({(int)resp.StatusCode}): {Truncate(body, 120)}");
            }
        }
        catch (System.Exception ex)
        {
            ed.WriteMessage("\n  ❌ 上传出错: " + ex.Message);
        }
    }

    // 只保留字母数字和下划线/连字符，避免搞出非法块名
    private static string MakeSafeBlockName(string name)
    {
        // Null or empty input falls back to "MyBlock", as does input with no kept characters.
        if (string.IsNullOrEmpty(name)) return "MyBlock";
        var sb = new StringBuilder();
        foreach (char c in name)
        {
            // char.IsLetterOrDigit accepts Unicode letters, so Chinese characters are kept: "门
            // A-1" becomes "门A-1".
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-') sb.Append(c);
        }
        if (sb.Length == 0) return "MyBlock";
        // Names are cut to 32 characters; a 40-character result keeps its first 32.
        if (sb.Length > 32) sb.Length = 32;
        return sb.ToString();
    }

    /// <summary>
    /// Same helper as in the batch command: "" for null or empty, otherwise at most n characters
    /// plus "...".
    /// </summary>
    private static string Truncate(string s, int n) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s.Substring(0, n) + "..." : s);
}
