/*
 * Drives the site's attachment endpoints and checks the results on disk and in Ot_Affix. Uploads
 * go either through /api/upload with a TOKEN field or through the /biz/Affix handlers with a login
 * cookie. Uploads sent in pieces are either merged through uploadok or appended by UploadFileHND.
 * Stored files land under web/Affix/file below the directory holding run.sh. Helpers build
 * multipart forms, PNGs of a given size, fresh users and the link signature, so each test can
 * assert stored names, rows and refusals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using NPOI.XWPF.UserModel;
using Xunit;

namespace Tests
{
    /// <summary>Attachments through the running site: uploads, signed links, pieces, deletion, exports.</summary>
    public class FileTests
    {
        static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Climbs parent directories from the test output folder until one holds run.sh.
        /// </summary>
        static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "run.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        static string Disk(object name) => Path.Combine(Root, "web", "Affix", "file", name.ToString());
        /// <summary>
        /// Joins USERID, AFFIXGUID, CURNAME and THUNAME with '|' for one Ot_Affix row, so a single
        /// assert checks owner, group, stored name and thumbnail; a missing row gives null.
        /// </summary>
        static string Row(object id) => (string)Site.Scalar("select concat(USERID, '|', AFFIXGUID, '|', CURNAME, '|', THUNAME) from Ot_Affix where ID = @i", "i", (long)(JToken)id);
        static byte[] Bytes(HttpResponseMessage answer) => answer.Content.ReadAsByteArrayAsync().Result;

        static byte[] Png(int width, int height)
        {
            // A blank bitmap is enough, since the tests check only dimensions and bytes.
            var stream = new MemoryStream();
            new Bitmap(width, height).Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }

        static string NewUser(out long id)
        {
            string name = Site.Unique("affix");
            // The returned login token serves both as the TOKEN form field and as the cookie value
            // for the handlers.
            id = Site.AddUser(name);
            return Site.Login(name, "pw");
        }

        /// <summary>A multipart POST of fields (name, value, ...) and, unless data is null, a file.</summary>
        static JObject Upload(string path, string fileName, byte[] data, string cookie, params string[] fields)
        {
            var form = new MultipartFormDataContent();
            // fields are read in pairs: name, then value.
            for (int i = 0; i < fields.Length; i += 2) form.Add(new StringContent(fields[i + 1]), fields[i]);
            // A null data leaves out the file part, which the no-file refusals need.
            if (data != null) form.Add(new ByteArrayContent(data), "file", fileName);
            string answer = Site.Send(HttpMethod.Post, path, form, cookie).Text();
            // Any answer that is not JSON fails here and shows the body.
            Assert.True(answer.StartsWith("{"), answer);
            return JObject.Parse(answer);
        }

        [Fact]
        public void TokenUploadOfAWideImageMakesThumbnailRowAndSignedUrl()
        {
            string token = NewUser(out long user), guid = Guid.NewGuid().ToString();
            // issmall=1 stores a complete file with an Ot_Affix row under the given affixguid.
            JObject r = Upload("/api/upload", Site.Unique("pic") + ".png", Png(700, 200), null, "TOKEN", token, "issmall", "1", "affixguid", guid);
            Assert.Equal(1, (int)r["isimg"]);
            string cur = (string)r["currname"], thumb = (string)r["thuname"];
            // The thumbnail name is the stored name plus _th.png. The wide images in this class
            // come back 350 pixels wide with their aspect kept, so 700x200 becomes 350x100.
            Assert.Equal(Path.GetFileNameWithoutExtension(cur) + "_th.png", thumb);
            Assert.True(File.Exists(Disk(cur)));
            Assert.Equal(user + "|" + guid + "|" + cur + "|" + thumb, Row(r["id"]));
            // The API answers an absolute signed link to the thumbnail, with expire seconds and a
            // hex token.
            Assert.Matches("^https://app\\.example/affix/file/" + thumb + "\\?expire=\\d+&token=[0-9a-f]+$", (string)r["url"]);
            // Substring(19) drops the 19-character scheme and host, so the link is fetched from
            // the test site.
            var served = Site.Get(((string)r["url"]).Substring(19));
            Assert.Equal(HttpStatusCode.OK, served.StatusCode);
            Assert.Equal(new Size(350, 100), new Bitmap(new MemoryStream(Bytes(served))).Size);
        }

        [Fact]
        public void OtherFilesDownloadWithAGoodTokenOnly()
        {
            string token = NewUser(out long user);
            JObject r = Upload("/api/upload", Site.Unique("doc") + ".txt", new byte[] { 1, 2, 3 }, null, "TOKEN", token, "issmall", "1");
            // A non-image gets no thumbnail, so THUNAME repeats CURNAME. Without an affixguid the
            // server creates a new GUID.
            Assert.Equal(0, (int)r["isimg"]);
            string cur = (string)r["currname"], guid = (string)r["affixguid"], url = ((string)r["url"]).Substring(19), path = url.Split('?')[0];
            Assert.True(Guid.TryParse(guid, out _));
            Assert.Equal(user + "|" + guid + "|" + cur + "|" + cur, Row(r["id"]));
            var download = Site.Get(url);
            // Non-images are served as an attachment download.
            Assert.StartsWith("attachment", download.Content.Headers.ContentDisposition.ToString());
            Assert.Equal(new byte[] { 1, 2, 3 }, Bytes(download));

            long past = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60;
            // Each of these must redirect to login: a wrong token, a correct signature whose
            // expire is a minute in the past, and the bare path.
            foreach (string bad in new[] { Regex.Replace(url, "token=.*", "token=0badc0de"), path + "?expire=" + past + "&token=" + Sign(path, past), path })
                Assert.EndsWith("/login.html", Site.Get(bad).Headers.Location?.ToString());
            // The bare path also accepts a login cookie: an unknown one redirects, and the owner's
            // token gets the file.
            Assert.EndsWith("/login.html", Site.Get(path, "no-such-token").Headers.Location?.ToString());
            Assert.Equal(new byte[] { 1, 2, 3 }, Bytes(Site.Get(path, token)));
            // Once the file is deleted, a still valid link answers 404 instead of redirecting.
            File.Delete(Disk(cur));
            Assert.Equal(HttpStatusCode.NotFound, Site.Get(url).StatusCode);
        }

        /// <summary>TokenHelper's signature with web.config's key: a link signed right but expired.</summary>
        static string Sign(string path, long expire) => string.Concat(new HMACSHA256(Encoding.UTF8.GetBytes(Regex.Match(File.ReadAllText(Root + "/web/web.config"),
            "TokenKey\" value=\"(.*?)\"").Groups[1].Value)).ComputeHash(Encoding.UTF8.GetBytes(path + "\n" + expire)).Select(b => b.ToString("x2")));

        [Fact]
        public void UploadRefusalsAndNoRowWhenNotSmall()
        {
            string token = NewUser(out _);
            // Refusals come back in the JSON msg field: first a missing file part, then an unknown
            // token.
            Assert.Equal("没有文件", (string)Upload("/api/upload", null, null, null, "TOKEN", token, "issmall", "1")["msg"]);
            Assert.Equal("无效TOKEN!请先登录。", (string)Upload("/api/upload", "a.txt", new byte[] { 1 }, null, "TOKEN", "no-such-token", "issmall", "1")["msg"]);
            // issmall=0 keeps the file on disk but writes no Ot_Affix row; these are the pieces
            // that uploadok merges.
            JObject r = Upload("/api/upload", "a.txt", new byte[] { 1 }, null, "TOKEN", token, "issmall", "0");
            Assert.True(File.Exists(Disk(r["currname"])));
            Assert.Equal(0L, Site.Scalar("select count(*) from Ot_Affix where CURNAME = @c", "c", (string)r["currname"]));
            string page = "page" + Guid.NewGuid().ToString("N");
            // A disallowed extension is refused before anything is written, so no stored file
            // starts with the unique name and an underscore.
            Assert.Equal("文件类型不允许", (string)Upload("/api/upload", page + ".aspx", new byte[] { 1 }, null, "TOKEN", token, "issmall", "1")["msg"]);
            Assert.Empty(Directory.GetFiles(Disk(""), page + "_*"));
        }

        /// <summary>Uploads pieces (issmall=0) in the order given, merges them through okPath; the answer.</summary>
        static JObject Merge(string uploadPath, string okPath, string cookie, string token, string fullName, params (string Name, byte[] Data)[] pieces)
        {
            // The url answered for each piece is its stored path. The paths are joined with '|'
            // into fnames, and Disk uses the part after the last backslash.
            var names = pieces.Select(p => (string)Upload(uploadPath, p.Name + ".bin", p.Data, cookie, "issmall", "0", "TOKEN", token)["url"]).ToList();
            JObject answer = Site.Post(okPath, new Dictionary<string, string> { { "fnames", string.Join("|", names) }, { "fullname", fullName }, { "TOKEN", token } }, cookie).Json();
            // Merging removes every piece file.
            Assert.All(names, p => Assert.False(File.Exists(Disk(p.Split('\\').Last())), p));
            return answer;
        }

        [Fact]
        public void UploadOkMergesPiecesInIndexOrder()
        {
            string token = NewUser(out long user), part = Site.Unique("_part");
            // Pieces are sent out of order with leading indexes 10, 0 and 2. The merge orders them
            // numerically as 0, 2, 10, giving ABC; text order 0, 10, 2 would give ACB.
            JObject r = Merge("/api/upload", "/api/uploadok", null, token, "merged.txt", ("10" + part, new[] { (byte)'C' }), ("0" + part, new[] { (byte)'A' }), ("2" + part, new[] { (byte)'B' }));
            Assert.Equal("ABC", File.ReadAllText(Disk(r["currname"])));
            Assert.Equal(user + "|" + r["affixguid"] + "|" + r["currname"] + "|" + r["currname"], Row(r["id"]));
            // An fnames that reaches outside the upload folder is refused as an illegal path,
            // whether it climbs with backslashes or names a file in the web root. The named file
            // stays in place.
            var outside = new Dictionary<string, string> { { "TOKEN", token }, { "fnames", "\\..\\..\\0_x" }, { "fullname", "x.txt" } };
            Assert.Contains("路径不合法", Site.Post("/api/uploadok", outside).Text());
            string loose = "0_" + Guid.NewGuid() + ".txt";
            File.WriteAllText(Path.Combine(Root, "web", loose), "site file");
            outside["fnames"] = loose;
            Assert.Contains("路径不合法", Site.Post("/api/uploadok", outside).Text());
            Assert.True(File.Exists(Path.Combine(Root, "web", loose)));
            File.Delete(Path.Combine(Root, "web", loose));
            // With a disallowed fullname the answer is the file-type refusal, even though fnames
            // is still the refused one.
            outside["fullname"] = "x.aspx";
            Assert.Equal("文件类型不允许", (string)Site.Post("/api/uploadok", outside).Json()["msg"]);
        }

        [Fact]
        public void LoggedInHandlersUploadAndMergeWithoutToken()
        {
            string cookie = NewUser(out long user), p = Site.Unique("_p");
            byte[] png = Png(400, 40);
            JObject r = Upload("/biz/Affix/UploadHND.ashx", Site.Unique("pic") + ".png", png, cookie, "issmall", "1");
            // The cookie handlers answer an unsigned, site-relative /Affix/file link to the
            // thumbnail.
            Assert.Equal("/Affix/file/" + r["thuname"], (string)r["url"]);
            Assert.True(File.Exists(Disk(r["thuname"])));
            Assert.StartsWith(user + "|", Row(r["id"]));

            // An empty TOKEN with a cookie still merges. The two pieces split the PNG at byte 50
            // and rejoin into the original bytes, and the merged image gets a 350-wide thumbnail.
            r = Merge("/biz/Affix/UploadHND.ashx", "/biz/Affix/UploadOKHND.ashx", cookie, "", Site.Unique("whole") + ".png", ("1" + p, png.Skip(50).ToArray()), ("0" + p, png.Take(50).ToArray()));
            Assert.Equal(png, File.ReadAllBytes(Disk(r["currname"])));
            Assert.Equal(350, Image.FromStream(new MemoryStream(File.ReadAllBytes(Disk(r["thuname"])))).Width);
            Assert.StartsWith(user + "|", Row(r["id"]));
        }

        [Fact]
        public void UploadFileHndAppendsPiecesAndStoresTheLast()
        {
            string cookie = NewUser(out long user), guid = Guid.NewGuid().ToString(), name = Site.Unique("big") + ".txt", path = "/biz/Affix/UploadFileHND.ashx";
            JToken file = null;
            for (int i = 0; i < 3; i++)
            {
                // Each piece carries piecetotal, pieceindex and the final filename. Pieces before
                // the last answer status 201; the last answers 200 with the stored file.
                JObject r = Upload(path, "blob", new[] { (byte)('a' + i) }, cookie, "piecetotal", "3", "pieceindex", i.ToString(), "filename", name, "affixguid", guid);
                file = r["Data"]?[0];
                Assert.Equal(i < 2 ? 201 : 200, (int?)file?["status"]);
            }
            Assert.Equal("abc", File.ReadAllText(Disk(file["currname"])));
            // Appended uploads leave THUNAME empty, hence the trailing '|'.
            Assert.Equal(user + "|" + guid + "|" + file["currname"] + "|", Row(file["id"]));
            // Without an affixguid the first piece gets a server-made one, which the later pieces
            // must send to append to the same file.
            string made = (string)Upload(path, "blob", new[] { (byte)'x' }, cookie, "piecetotal", "2", "pieceindex", "0", "filename", name)["Data"][0]["affixguid"];
            file = Upload(path, "blob", new[] { (byte)'y' }, cookie, "piecetotal", "2", "pieceindex", "1", "filename", name, "affixguid", made)["Data"][0];
            Assert.Equal("xy", File.ReadAllText(Disk(file["currname"])));
            // Without a login cookie the handler redirects to login, and no piece file named
            // name_guid with the extension appears.
            string anonymous = Guid.NewGuid().ToString();
            var form = new MultipartFormDataContent { { new StringContent("2"), "piecetotal" }, { new StringContent("0"), "pieceindex" }, { new StringContent(name), "filename" } };
            form.Add(new StringContent(anonymous), "affixguid");
            form.Add(new ByteArrayContent(new byte[] { 1 }), "file", "blob");
            Assert.EndsWith("/login.html", Site.Send(HttpMethod.Post, path, form).Headers.Location?.ToString());
            Assert.False(File.Exists(Disk(Path.GetFileNameWithoutExtension(name) + "_" + anonymous + ".txt")));
            // The handler refusals use ErrorString: a disallowed extension, a missing file part,
            // and a pieceindex equal to piecetotal.
            Assert.Equal("文件类型不允许", (string)Upload(path, "b", new byte[] { 1 }, cookie, "piecetotal", "1", "pieceindex", "0", "filename", "n.aspx")["ErrorString"]);
            Assert.Equal("参数不合法！", (string)Upload(path, null, null, cookie, "piecetotal", "1", "pieceindex", "0", "filename", "n.txt")["ErrorString"]);
            Assert.Equal("参数不合法！", (string)Upload(path, "b", new byte[] { 1 }, cookie, "piecetotal", "1", "pieceindex", "1", "filename", "n.txt")["ErrorString"]);
        }

        [Fact]
        public void DelFileHndDeletesOnlyTheUsersOwnRowAndFile()
        {
            string owner = NewUser(out _), other = NewUser(out _), path = "/biz/Affix/DelFileHND.ashx";
            JObject r = Upload("/biz/Affix/UploadHND.ashx", Site.Unique("del") + ".txt", new byte[] { 7 }, owner, "issmall", "1");
            // A missing ID is refused as a missing parameter. Another user asking for the ID gets
            // not-found and the file stays, so the lookup is limited to the owner's rows.
            Assert.Equal("缺少参数！", (string)Site.Get(path, owner).Json()["ErrorString"]);
            Assert.Equal("未找到！", (string)Site.Get(path + "?ID=" + r["id"], other).Json()["ErrorString"]);
            Assert.True(File.Exists(Disk(r["currname"])));
            // The owner's delete removes both the Ot_Affix row and the file.
            Assert.True((bool)Site.Get(path + "?ID=" + r["id"], owner).Json()["Success"]);
            Assert.Null(Row(r["id"]));
            Assert.False(File.Exists(Disk(r["currname"])));
        }

        [Fact]
        public void ExportsHoldTheHtmlText()
        {
            // content is URL-escaped on top of the form encoding. Both exports must hold the two
            // lines, with the entity decoded and the tags turned into line breaks.
            var form = new Dictionary<string, string> { { "content", Uri.EscapeDataString("<h1>Report &amp; more</h1><p>second line</p>") } };
            var docx = Site.Post("/biz/Affix/ExportDocxHND.ashx", form, Site.Login());
            Assert.Contains("export.docx", docx.Content.Headers.ContentDisposition.ToString());
            var doc = new XWPFDocument(new MemoryStream(Bytes(docx)));
            Assert.Equal(new[] { "Report & more", "second line" }, doc.Paragraphs.Select(p => p.Text));

            var pdf = Site.Post("/biz/Affix/ExportPdfHND.ashx", form, Site.Login());
            Assert.Contains("export.pdf", pdf.Content.Headers.ContentDisposition.ToString());
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Bytes(pdf));
            Assert.StartsWith("%PDF", File.ReadAllText(file));
            // pdftotext is optional; without it only the PDF header is checked.
            if (File.Exists("/usr/bin/pdftotext"))
            {
                var run = Process.Start(new ProcessStartInfo("/usr/bin/pdftotext", file + " -") { RedirectStandardOutput = true, UseShellExecute = false });
                Assert.Matches("Report & more\\s+second line", run.StandardOutput.ReadToEnd());
            }
            File.Delete(file);
        }
    }
}
