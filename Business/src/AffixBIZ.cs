/*
 * Stores and manages uploaded attachment files under ~/Affix/file and records each stored file as
 * an Ot_Affix row, keyed by owner user ID and a group GUID. The files arrive in one of three ways:
 * in a single request, as pieces that are merged afterwards, or as chunks appended one request at
 * a time. The methods ending in HND are the request entry points; each calls its worker,
 * serializes the returned FileURL or Result to JSON and writes it to the response. All workers
 * share the _Qy_Dbcontext instance and identify the user through the session or, where a TOKEN
 * value is sent, through Org_UserToken and Org_user lookups. GetPathInBase keeps client-supplied
 * file names inside the upload folder, and the class also checks download rights, deletes
 * attachments and exports posted HTML to Word or PDF.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web;
using System.IO;
using Model;
using Futil;
using System.Drawing;
using IPlugin;

namespace Business
{
    public class AffixBIZ
    {
        /// <summary>
        /// 主体数据库上下文。
        /// </summary>
        public Elvirix_Dbcontext _Qy_Dbcontext = new Elvirix_Dbcontext("fyydbconn"); 
        /// <summary>
        /// 服务器会当作程序执行的扩展名，不允许上传。
        /// </summary>
        private static readonly string[] ScriptExts = { ".aspx", ".ashx", ".asmx", ".axd", ".rem", ".soap", ".svc", ".cshtml", ".vbhtml" };
         /// <summary>
        /// 当前用户的附件文件是否可下载。
        /// </summary>
        public bool CanReadAffix(string filename)
        {
            // The lookup matches the stored name and the current session user together, so a name
            // that exists only under another user's ID still yields false.
            Ot_Affix affix = _Qy_Dbcontext.Ot_Affix.Fetch(new Ot_Affix { CURNAME = filename ,USERID= ConvertExt.ToInt(SessionBIZ.FetchCurrUser().ID) });
            if (affix == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 上传，并响应至前端。
        /// </summary>
        public void UploadHND(HttpContext context)
        {
            // The FileURL is serialized as returned, including status -1 and msg on every failure
            // path.
            FileURL url = Upload(context);
            string result = JsonHelper.SerializeObject(url);
            HttpHelper.ResponseJsonWrite(result);
        }
        /// <summary>
        /// 上传 
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Model.FileURL Upload( HttpContext context )
        {
            FileURL result = new FileURL();
            // Status stays -1 unless the Ot_Affix insert at the end succeeds, so an early return,
            // a failed insert, or a request whose issmall is not "1" all report -1.
            result.status = -1;
            string fileBasePath = context.Server.MapPath("~/Affix/file");
            if (!Directory.Exists(fileBasePath))
            {
                Directory.CreateDirectory(fileBasePath);
            }
            // Reads from HttpContext.Current rather than the context argument, and only the first
            // posted file is used further down.
            HttpFileCollection files = HttpContext.Current.Request.Files;
            if (files.Count == 0)
            {
                 result.msg = "没有文件";
                return result;
            }  

            int userid = 0;
            string token = HttpContext.Current.Request["TOKEN"]; 
            string issmall = HttpContext.Current.Request["issmall"];
            string affixguid = HttpContext.Current.Request["affixguid"];
            // A missing affixguid starts a new attachment group; passing an existing one adds this
            // file to that group.
            if (string.IsNullOrEmpty(affixguid))
            {
                affixguid = Guid.NewGuid().ToString();
            }

            // Without TOKEN the session user is required; with TOKEN, both a missing token row and
            // a missing user return the same error message.
            if (string.IsNullOrEmpty(token))
            {
                userid = ConvertExt.ToInt(SessionBIZ.FetchCurrUser(true).ID);
            }
            else
            {
                Org_UserToken userToken = _Qy_Dbcontext.Org_UserToken.Fetch(new Org_UserToken { TOKEN = token });
                if (userToken == null)
                {
                    result.status = -1;
                    result.msg = "无效TOKEN!请先登录。";
                    return result;
                }

                Org_user user = _Qy_Dbcontext.Org_user.Fetch(ConvertExt.ToInt(userToken.USERID));
                if (user == null)
                {
                    result.status = -1;
                    result.msg = "无效TOKEN!请先登录。";
                    return result;
                }
                userid = ConvertExt.ToInt(user.ID);
            }

            HttpPostedFile fileitem = HttpContext.Current.Request.Files[0];//获取的文件
            string ext = Path.GetExtension(fileitem.FileName);//获取扩展名
            // The extension check happens before anything is written, so a rejected file never
            // reaches disk.
            if (ScriptExts.Contains(ext.ToLower()))
            {
                result.msg = "文件类型不允许";
                return result;
            }
            // The stored name is the original base name plus "_" and a timestamp (year, month,
            // day, 12-hour hour, minutes, seconds, four fraction digits), so repeated uploads of
            // one name get distinct files; for example "a.pdf" becomes "a_<timestamp>.pdf".
            string timename = Path.GetFileNameWithoutExtension(fileitem.FileName) + "_" + DateTime.Now.ToString("yyyyMMddhhmmssffff");
            string newFileName = string.Format("{0}{1}", timename,ext);
            string fullFilePath = Path.Combine(fileBasePath, newFileName);

            // The file is saved before the issmall test, so it stays on disk even when no database
            // row is written for it.
            fileitem.SaveAs(fullFilePath);

            result.currname = newFileName;
            result.origname = Path.GetFileName(fileitem.FileName);//原文件名称
              result.thuname = newFileName;
                // A backslash-separated relative URL; the token branch later converts it to
                // forward slashes.
                result.url = "\\Affix\\file\\" + newFileName;
            result.isimg = 0;
            result.ext = ext;
            //issmall =0 不存表。
            if (issmall == "1")
            { 
                // Reached only when issmall is "1", the only case that writes an Ot_Affix row. The
                // extension comparison here is case-sensitive, unlike the script check, so ".JPG"
                // is not treated as an image.
                if (ext == ".gif" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".png")//缩略图
                {
                    result.isimg = 1;

                    // The saved image is loaded only to read its width; Dispose below releases the
                    // file. Example: an 800-pixel-wide image reports width 350 and gets a "_th"
                    // thumbnail, while a 200-pixel one keeps width 200 and no thumbnail.
                    Bitmap image = new Bitmap(fullFilePath);
                    result.width = image.Size.Width;
                    if (result.width > 350)
                    {
                        result.width = 350;

                        string timename_small = timename + "_th" + ext;
                        string imagePath_small = Path.Combine(fileBasePath, timename_small);

                        // An empty return string is taken as success; otherwise thuname and url
                        // keep pointing at the full-size file.
                        string createResult = Futil.ImageHelper.CreateThumbnailImage(fullFilePath, imagePath_small, 350);
                        if (string.IsNullOrEmpty(createResult))
                        {
                            result.thuname = timename_small;
                            result.url = "/Affix/file/" + result.thuname;//缩略地址
                        } 
                    }
                    image.Dispose();
                }

                if (!string.IsNullOrEmpty(token))
                {
                    // Token clients get a URL produced by TokenHelper from the lowercased,
                    // forward-slash path, which is then prefixed with a fixed absolute host.
                    result.url= TokenHelper.GenerateUrl(result.url.Replace("\\","/").ToLower(),2);//由于文件大小问题，不点击，不加入token。
                    result.url = "https://app.example" + result.url;
                }
                // The row ties the stored name, original name and thumbnail name to the user and
                // group GUID; CanReadAffix and DelFile later look rows up by CURNAME and by ID.
                Ot_Affix affix = new Ot_Affix();
                affix.AFFIXGUID = affixguid;
                affix.CURNAME = newFileName;
                affix.ORINAME = result.origname;
                affix.THUNAME = result.thuname;
                affix.USERID = userid;
                affix.ADDTIME = DateTime.Now;
                affix.EDITTIME = DateTime.Now;
                ExecuteResult er = _Qy_Dbcontext.Ot_Affix.Insert(affix);
                if (er.Success)
                {
                    result.status = 0;
                    // The new row's ID lets the client call DelFile for this attachment.
                    result.id = ConvertExt.ToInt(er.ID);
                    result.affixguid = affixguid;
                }
            } 

            return result;
        }


        /// <summary>
        /// 上传大文件，并响应至前端。
        /// </summary>
        public void UploadOKHND(HttpContext context)
        {
            FileURL url = UploadOK(context);
            string result = JsonHelper.SerializeObject(url);
            HttpHelper.ResponseJsonWrite(result);
        }

        /// <summary>
        /// 上传 大文件 
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Model.FileURL UploadOK( HttpContext context )
        {
            // Combines pieces already stored in ~/Affix/file into one file. Unlike Upload, it
            // always attempts a thumbnail for images and always writes a row.
            FileURL result = new FileURL();
            result.status = -1; 
            int userid = 0;
            string token = HttpContext.Current.Request["TOKEN"];

            // fnames is a "|"-separated list of piece paths, and fullname is the original file
            // name used for the extension and the stored name.
            string fnames = context.Request["fnames"];
            string origname = context.Request["fullname"];
            string affixguid = HttpContext.Current.Request["affixguid"];
            if (string.IsNullOrEmpty(affixguid))
            {
                affixguid = Guid.NewGuid().ToString();
            }
            if (string.IsNullOrEmpty(fnames) || string.IsNullOrEmpty(origname))
            {
                result.msg = "文件名空";
                return result;
            }
            var filenames = fnames.Split('|');
            if (filenames.Length == 0)
            {
                result.msg = "文件名空";
                return result;
            }

            if (string.IsNullOrEmpty(token))
            {
                userid = ConvertExt.ToInt(SessionBIZ.FetchCurrUser(true).ID);
            }
            else
            {
                Org_UserToken userToken = _Qy_Dbcontext.Org_UserToken.Fetch(new Org_UserToken { TOKEN = token });
                if (userToken == null)
                {
                    result.status = -1;
                    result.msg = "无效TOKEN!请先登录。";
                    return result;
                }

                Org_user user = _Qy_Dbcontext.Org_user.Fetch(ConvertExt.ToInt(userToken.USERID));
                if (user == null)
                {
                    result.status = -1;
                    result.msg = "无效TOKEN!请先登录。";
                    return result;
                }
                userid = ConvertExt.ToInt(user.ID);
            }
            var fileNames = new List<PieceFile>();
            foreach (var item in filenames)
            {
                // Each piece's order is the number before the first underscore of its last path
                // segment; for example "tmp\\3_x.part" gives index 3. A non-numeric prefix makes
                // Convert.ToInt32 throw, and UploadOK has no catch.
                var splits = item.Split('\\');
                var fileName = splits[splits.Length - 1];
                splits = fileName.Split('_');
                var index = Convert.ToInt32(splits[0]);
                PieceFile pieceFile = new PieceFile();
                pieceFile.Index = index;
                pieceFile.FileName = item;
                fileNames.Add(pieceFile);
            }

            // Sorting lets the client send pieces in any order: "2_a|0_a|1_a" is merged as 0, 1,
            // 2.
            fileNames = fileNames.OrderBy(p => p.Index).ToList();
            // Pieces are resolved relative to the application root, and the merged file goes to
            // Affix/file beneath it.
            string fileBasePath = HttpContext.Current.Server.MapPath("~/");
            string ext = Path.GetExtension(origname);//获取扩展名
            // The extension comes from fullname and is checked after the pieces are parsed but
            // before anything is merged or deleted.
            if (ScriptExts.Contains(ext.ToLower()))
            {
                result.msg = "文件类型不允许";
                return result;
            }
            result.ext = ext;
            result.origname = origname;
            string timename = Path.GetFileNameWithoutExtension(origname) + "_" + DateTime.Now.ToString("yyyyMMddhhmmssffff");
            string newFileName = string.Format("{0}{1}", timename, ext);
            string fullFilePath = Path.Combine(fileBasePath, "Affix", "file", newFileName);
            // FileMerge throws if a piece is missing or lies outside Affix/file, and that
            // exception leaves UploadOK unhandled.
            FileMerge(context, fileNames, fullFilePath);

            result.currname = newFileName;
            result.thuname = newFileName;
            result.url = "\\Affix\\file\\" + newFileName;

            // Unlike Upload, width is set to 350 whenever the image is wider, even if thumbnail
            // creation returned an error.
            if (ext == ".gif" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".png")//缩略图
            {
                result.isimg = 1;

                Bitmap image = new Bitmap(fullFilePath);
                result.width = image.Size.Width;
                if (result.width > 350)
                {
                    string timename_small = timename + "_th" + ext;
                    string imagePath_small = Path.Combine(fileBasePath, "Affix", "file", timename_small);

                    string createResult = Futil.ImageHelper.CreateThumbnailImage(fullFilePath, imagePath_small, 350);
                    if (string.IsNullOrEmpty(createResult))
                    {
                        result.thuname = timename_small;
                        result.url = "/Affix/file/" + result.thuname;//缩略地址
                    }
                    result.width = 350;
                }
                image.Dispose();
            }
            if (!string.IsNullOrEmpty(token))
            {
                result.url = TokenHelper.GenerateUrl(result.url.Replace("\\", "/").ToLower(), 2);//由于文件大小问题，不点击，不加入token。
                result.url = "https://app.example" + result.url;
            }
            // The row is inserted for every merged file; status becomes 0 only if the insert
            // succeeds.
            Ot_Affix affix = new Ot_Affix();
            affix.AFFIXGUID = affixguid;
            affix.CURNAME = newFileName;
            affix.ORINAME = result.origname;
            affix.THUNAME = result.thuname;
            affix.USERID = userid;
            affix.ADDTIME = DateTime.Now;
            affix.EDITTIME = DateTime.Now;
            ExecuteResult er = _Qy_Dbcontext.Ot_Affix.Insert(affix);
            if (er.Success)
            {
                result.status = 0;
                result.id = ConvertExt.ToInt(er.ID);
                result.affixguid = affixguid;
            } 
            return result;
        }



        /// <summary>
        /// Writes all pieces, in list order, into fullName and deletes each piece once copied.
        /// Callers must pass the list already sorted.
        /// </summary>
        public void FileMerge(HttpContext context, List<PieceFile> files, string fullName)
        {
            if (files.Count <= 0) throw new Exception("文件列表为空");
            var baseDir = context.Server.MapPath("~/");
            var pieceDir = context.Server.MapPath("~/Affix/file");
            // Every piece is checked before the output file is opened, so a missing or
            // out-of-folder piece throws before anything is written or deleted.
            foreach (var file in files)
            {
                if (!File.Exists(GetPathInBase(baseDir, file.FileName, pieceDir)))
                {
                    throw new Exception($"文件{file}不存在");
                }
            }
            // A 102400-byte buffer: each piece is copied in blocks of up to 100 KB rather than
            // being loaded whole.
            byte[] buffer = new byte[1024 * 100];
            // FileMode.Create truncates any existing file at fullName.
            using (FileStream writeFile = new FileStream(fullName, FileMode.Create))
            {
                int length = 0;
                for (var i = 0; i < files.Count; i++)
                {
                    var fullPath = GetPathInBase(baseDir, files[i].FileName, pieceDir);
                    using (var readFile = new FileStream(fullPath, FileMode.Open))
                    {
                        while ((length = readFile.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            writeFile.Write(buffer, 0, length);
                        }
                    }
                    // Each piece is deleted right after its copy, so an exception on a later piece
                    // leaves earlier pieces gone and the output partly written.
                    File.Delete(fullPath);
                }
            }
        }

        /// <summary>
        /// baseDir 下的 relativePath，须在 folder（默认 baseDir）之内。
        /// </summary>
        private static string GetPathInBase(string baseDir, string relativePath, string folder = null)
        {
            // folder defaults to baseDir, and the trailing separator stops a sibling such as
            // "...\\file2" from passing as a prefix of "...\\file". Example: baseDir "D:\\site\\",
            // relativePath "..\\x.txt" and folder "D:\\site\\Affix\\file" resolve to "D:\\x.txt",
            // which fails the prefix test and throws.
            string basePath = Path.GetFullPath(folder ?? baseDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            // Plain concatenation, not Path.Combine, so baseDir must already end with a separator:
            // MapPath("~/") does, and UploadFile appends "\\".
            string fullPath = Path.GetFullPath(baseDir + relativePath);
            // A case-insensitive comparison, matching Windows path semantics.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception($"文件{relativePath}路径不合法");
            }
            return fullPath;
        }



        /// <summary>
        /// 删除文件，并响应至前端。
        /// </summary>
        public void DelFileHND(HttpContext context)
        {
            // The Result from DelFile is serialized as is, including exception text on failure.
            Result result = DelFile(context);
            string res = JsonHelper.SerializeObject(result);
            HttpHelper.ResponseJsonWrite(res);    
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Futil.Result DelFile( HttpContext context )
        {
            Result result = new Result();

            try
            {
                string id = context.Request["ID"];
                if (string.IsNullOrEmpty(id))
                {
                    result.Success = false;
                    result.ErrorString = "缺少参数！";
                    return result;
                }

                int idi = ConvertHelper.stringToInt(id);
                Ot_Affix ot_Affix = _Qy_Dbcontext.Ot_Affix.Fetch(idi);
                if (ot_Affix == null)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }

                // A row owned by another user gets the same "not found" message as a missing row,
                // so callers cannot tell the two apart.
                if (ot_Affix.USERID != SessionBIZ.FetchCurrUser().ID)
                {
                    result.Success = false;
                    result.ErrorString = "未找到！";
                    return result;
                }
                // The row is deleted first, and the stored file only if that succeeds. Only the
                // file named by CURNAME is removed here.
                var er = _Qy_Dbcontext.Ot_Affix.Delete(idi);
                if (er.Success)
                {
                    var fileUrl = System.Web.HttpContext.Current.Server.MapPath("~/affix/file/" + ot_Affix.CURNAME);
                    if (System.IO.File.Exists(fileUrl))
                    {
                        System.IO.File.Delete(fileUrl);
                    }
                }
                result.Success = er.Success;
                result.ErrorString = er.ResultString;
                return result;
            }
            catch (System.Exception e)
            {
                result.Success = false;
                // Any exception, including a missing session user, is returned as its full text
                // instead of being thrown.
                result.ErrorString = e.ToString();
                return result; 
            }
        }


        /// <summary>
        /// 上传，并响应至前端。
        /// </summary>
        public void UploadFileHND(HttpContext context)
        {
            Result<FileURL> url = UploadFile(context);
            string result = JsonHelper.SerializeObject(url);
            HttpHelper.ResponseJsonWrite(result);
        }
        /// <summary>
        /// 上传 
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Futil.Result<FileURL> UploadFile(HttpContext context)
        {
            // Chunked upload: each request appends one piece to a file named from the original
            // name and the group GUID, and the last piece writes the Ot_Affix row. Result.Data
            // holds a single FileURL.
            Result<FileURL> result = new Result<FileURL>();
            result.Data = new List<FileURL>();
            FileURL newFile = new FileURL();
            var pieceTotal = HttpContext.Current.Request["piecetotal"];
            var pieceIndex = HttpContext.Current.Request["pieceindex"];
            var affixGUID = HttpContext.Current.Request["affixguid"];
            var filename = HttpContext.Current.Request["filename"];
            try
            {
                // Convert.ToInt32 turns a null parameter into 0, so missing values pass here and
                // are rejected below; non-numeric text throws FormatException, which is caught at
                // the end.
                var total = Convert.ToInt32(pieceTotal);
                var index = Convert.ToInt32(pieceIndex);
                var fileBasePath = context.Server.MapPath("~/Affix/file");
                if (!Directory.Exists(fileBasePath))
                {
                    Directory.CreateDirectory(fileBasePath);
                }
                HttpFileCollection files = HttpContext.Current.Request.Files;
                // index must be within 0 to total-1, so with total 3, an index of 3 or more is
                // rejected.
                if (files.Count == 0 || string.IsNullOrEmpty(pieceTotal) || string.IsNullOrEmpty(pieceIndex) || string.IsNullOrEmpty(filename) || index >= total)
                {
                    result.Success = false;
                    result.ErrorString = "参数不合法！";
                    return result;
                }

                // Only a first piece with no GUID gets a fresh one; a later piece sent without
                // affixguid keeps it empty, so its name has nothing after the underscore.
                if (string.IsNullOrEmpty(affixGUID) && index == 0)
                {
                    affixGUID = Guid.NewGuid().ToString();//如果首次不加guid,则理解为新文件
                }

                // This path has no TOKEN support: a session user is required.
                var userid = ConvertExt.ToInt(SessionBIZ.FetchCurrUser(true).ID);
                string ext = Path.GetExtension(filename);//获取扩展名
                if (ScriptExts.Contains(ext.ToLower()))
                {
                    result.Success = false;
                    result.ErrorString = "文件类型不允许";
                    return result;
                }
                // Example: "photo.png" with GUID G becomes "photo_G.png" in Affix/file, and
                // GetPathInBase rejects names that resolve outside that folder.
                var filePath = GetPathInBase(fileBasePath + "\\", Path.GetFileNameWithoutExtension(filename) + "_" + affixGUID + ext);

                // Append mode means pieces must arrive in index order, and sending a piece twice
                // duplicates its bytes in the file.
                using (var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write))
                {
                    using (var writer = new BinaryWriter(fs))
                    {
                        var reader = new BinaryReader(files[0].InputStream);
                        // The whole piece is read into memory, so piece size is bounded by int and
                        // available memory.
                        var data = reader.ReadBytes((int)files[0].InputStream.Length);
                        writer.Write(data);
                    }
                }

                // With total 3, pieces 0 and 1 return status 201 and the GUID to reuse; piece 2
                // finalizes and inserts the row.
                if (index == total - 1)
                {
                    newFile.currname = Path.GetFileName(filePath);
                    newFile.origname = filename;
                    newFile.url = "\\Affix\\file\\" + newFile.currname;
                    newFile.isimg = 0;
                    newFile.ext = ext;
                    if (ext == ".gif" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".png")//缩略图
                    {
                        newFile.isimg = 1;

                        Bitmap image = new Bitmap(filePath);
                        newFile.width = image.Size.Width;
                        // Only the reported width is capped, at 300 here; no thumbnail is made,
                        // and THUNAME is stored empty.
                        if (newFile.width > 300)
                        {
                            newFile.width = 300;
                        }
                        image.Dispose();
                    }

                    Ot_Affix affix = new Ot_Affix();
                    affix.AFFIXGUID = affixGUID;
                    affix.CURNAME = newFile.currname;
                    affix.ORINAME = newFile.origname;
                    affix.THUNAME = string.Empty;
                    affix.USERID = userid;
                    affix.ADDTIME = DateTime.Now;
                    affix.EDITTIME = DateTime.Now;
                    ExecuteResult er = _Qy_Dbcontext.Ot_Affix.Insert(affix);
                    if (er.Success)
                    {
                        newFile.id = ConvertExt.ToInt(er.ID);
                        newFile.affixguid = affixGUID;
                        // 200 means stored and recorded, 500 means the insert failed, and 201
                        // means more pieces are expected.
                        newFile.status = 200;
                    }
                    else
                    {
                        newFile.status = 500;
                    }
                }
                else
                {
                    newFile.status = 201;
                    newFile.affixguid = affixGUID;
                }
                result.Data.Add(newFile);
                // Success is true whenever no exception occurred, even if the insert failed;
                // newFile.status separates those cases.
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorString = e.ToString();
            }
            return result;



        }

        /// <summary>
        /// 导出word
        /// </summary>
        /// <param name="context"></param>
        public void ExportDocxHND(HttpContext context)
        {
            try
            {
                // The posted content is URL-decoded before being handed to DocxHelper.
                var html = context.Request["content"];
                html = HttpUtility.UrlDecode(html);//解码 
                DocxHelper.HtmlToWord(html);
            }
            catch (Exception e)
            {
                // On failure, the message and full exception text are written straight to the
                // response.
                context.Response.Write("对不起，导出异常（若有数据丢失，请在主界面近期草稿中恢复。）：" + e.ToString());
            }
        }

        /// <summary>
        /// 导出pdf
        /// </summary>
        /// <param name="context"></param>
        public void ExportPdfHND(HttpContext context)
        {
            try
            {
                var html = context.Request["content"];
                html = HttpUtility.UrlDecode(html);//解码 
                // These replacements rewrite a fixed image placeholder fragment, "<br>" and
                // ".png\">" endings so that those tags end self-closed, such as "<br/>", before
                // the HTML is passed to PDFHelper.
                html = html.Replace("var img='占位符'\">", "\" />");
                html = html.Replace(".png\">", ".png\" />");
                html = html.Replace("<br>", "<br/>");
                PDFHelper.HtmlToPDF (html);
            }
            catch (Exception e)
            {
                // The same error text as the Word export is written to the response on failure.
                context.Response.Write("对不起，导出异常（若有数据丢失，请在主界面近期草稿中恢复。）：" + e.ToString());
            }
        }
    }
}
