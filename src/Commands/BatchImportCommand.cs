/*
 * Registers an AutoCAD command that uploads every ordinary block definition in the active drawing
 * to the server's /api/blocks endpoint, all under one category the user enters. It first reads the
 * block table in one transaction to collect names. Then, for each name, it opens a new transaction
 * and writes that block into a fresh temporary DWG with Wblock. It posts that file as multipart
 * form data, using the bearer token from AuthService and the server URL from SettingsService. A
 * failed block is counted and reported without stopping the loop, and a final line gives both
 * totals.
 */
using System;
using System.Collections.Generic;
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
/// CADBLOCKBATCH 命令 —— 批量入库当前 DWG 里所有图块
/// ====================================================
/// 用法：
///   1) 打开一个装满图块的 CAD 图纸
///   2) CADBLOCKBATCH → 输入统一分类
///   3) 脚本把每个块导出为独立 DWG → POST /api/blocks
/// </summary>
public class BatchImportCommand
{
    [CommandMethod("CadBlockBatch")]
    public void Run()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        // With no active drawing there is no editor to report to, so the command ends silently.
        if (doc == null) return;
        Editor ed = doc.Editor;

        // 读取配置
        Settings settings = SettingsService.Load();

        // 读 token 并校验
        string token = AuthService.LoadToken(out var _);
        // Without a stored token the upload would carry no credentials, so the command stops
        // before any prompt or export.
        if (string.IsNullOrEmpty(token))
        {
            ed.WriteMessage("\n❌ 请先在面板登录");
            return;
        }

        // 询问分类
        var catRes = ed.GetString(new PromptStringOptions("\n分类(可空,默认「我的上传」) <my-uploads>: ")
        {
            DefaultValue = "my-uploads",
            UseDefaultValue = true,
            AllowSpaces = false
        });
        // Escape gives a non-OK status and aborts before any work is done; pressing Enter returns
        // the default "my-uploads".
        if (catRes.Status != PromptStatus.OK) return;
        string category = catRes.StringResult;

        // 先收集所有块名（事务读）
        var blockNames = new List<string>();
        // Names are collected up front in a read-only pass, and the export loop later looks each
        // one up again by name.
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in bt)
            {
                BlockTableRecord btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                // Skips layout records (model and paper space), anonymous blocks,
                // external-reference and xref-dependent records, and any name beginning with "*",
                // leaving only named user blocks.
                if (btr == null || btr.IsLayout || btr.IsAnonymous || btr.IsFromExternalReference || btr.IsDependent || btr.Name.StartsWith("*"))
                    continue;
                blockNames.Add(btr.Name);
            }
            tr.Commit();
        }

        if (blockNames.Count == 0)
        {
            ed.WriteMessage("\n当前 DWG 中没有可入库的块");
            return;
        }

        ed.WriteMessage($"\n发现 {blockNames.Count} 个块,开始批量入库...");

        int ok = 0, fail = 0;
        // One client with the bearer token and user agent serves every upload in the loop. The
        // 60-second timeout applies to each request, and a timeout surfaces as an exception that
        // the catch below counts as a failure.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("CadBlockCloud-CAD", "1.0"));

        foreach (string name in blockNames)
        {
            // A fresh GUID per block keeps temp files from colliding between blocks and between
            // concurrent runs. Declared before the try so the finally block can delete it.
            string tmpFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"cbc_{Guid.NewGuid():N}.dwg");
            try
            {
                // 导出该块为独立 DWG
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    // A name that no longer exists is skipped. The continue still disposes the
                    // transaction and runs the finally block, and the block counts as neither
                    // success nor failure.
                    if (!bt.Has(name)) continue;
                    ObjectId btrId = bt[name];

                    using (Database tempDb = new Database(true, true))
                    {
                        var ids = new ObjectIdCollection { btrId };
                        // Wblock with only this block table record's id builds a drawing holding
                        // that definition. The transaction is only read from, so it is disposed
                        // without Commit.
                        tempDb.Wblock(doc.Database, ids, Point3d.Origin, DuplicateRecordCloning.Replace);
                        tempDb.SaveAs(tmpFile, DwgVersion.Current);
                    }
                }

                // multipart 上传
                using var content = new MultipartFormDataContent();
                // Same six form fields as UploadAndReport in ImportCommands: empty description and
                // tags, vip_only "false", credit_cost "0", plus the file part named "<block>.dwg".
                content.Add(new StringContent(name), "name");
                content.Add(new StringContent(""), "description");
                content.Add(new StringContent(category ?? "my-uploads"), "category");
                content.Add(new StringContent(""), "tags");
                content.Add(new StringContent("false"), "vip_only");
                content.Add(new StringContent("0"), "credit_cost");

                var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(tmpFile));
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(fileContent, "file", $"{name}.dwg");

                // Blocking on the async calls keeps the whole command synchronous. The response
                // body is read only to show an error snippet.
                var resp = http.PostAsync(settings.ServerUrl + "/api/blocks", content).GetAwaiter().GetResult();
                string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (resp.IsSuccessStatusCode)
                {
                    ok++;
                    ed.WriteMessage("\n  ✓ " + name);
                }
                else
                {
                    fail++;
                    // For example, a 200-character error body prints its first 80 characters
                    // followed by "...".
                    ed.WriteMessage("\n  ✗ " + name + ": " + Truncate(body, 80));
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from export, file reading or the request marks only this block as
                // failed, and the loop continues with the next name.
                fail++;
                ed.WriteMessage("\n  ✗ " + name + ": " + ex.Message);
            }
            finally
            {
                // 清理临时文件
                try { System.IO.File.Delete(tmpFile); } catch { }
            }
        }

        // Names skipped because they vanished from the block table appear in neither total.
        ed.WriteMessage($"\n\n批量入库完成: 成功 {ok} 个, 失败 {fail} 个");
    }

    /// <summary>
    /// Returns "" for null or empty input, otherwise the first n characters plus "..." when longer;
    /// with n = 80 a 100-character string becomes 83 characters.
    /// </summary>
    private static string Truncate(string s, int n) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s.Substring(0, n) + "..." : s);
}
