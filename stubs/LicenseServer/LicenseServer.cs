/*
 * Stand-in for the TorroLix licence service (https://license-api.example), which can't be had
 * here. It listens only on the loopback address and the port it is given, reads each request's
 * JSON body (code, pc_code) and refuses every call to /api/cek, /api/aktivasi, /api/coba and
 * /api/lepas with a flat JSON reply: ok false, a status, and an Indonesian error that names what
 * it refused. It never answers ok true, so the add-in's licence check stays in force.
 *
 * Start: mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe 8765
 * then point the add-in at it: TORROLIX_LICENSE_URL=http://127.0.0.1:8765
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorroLix.Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public LicenseServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Layani) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }

        private void Layani()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }   // the listener was closed
                try { Jawab(ctx); }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
                finally { ctx.Response.Close(); }
            }
        }

        private static void Jawab(HttpListenerContext ctx)
        {
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            Dictionary<string, object> req = null;
            try { req = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body); }
            catch (ArgumentException) { }
            string code = Nilai(req, "code"), pc = Nilai(req, "pc_code");

            string status = "DITOLAK", error;
            switch (ctx.Request.Url.AbsolutePath)
            {
                case "/api/cek":
                    error = "Kode lisensi " + code + " tidak terdaftar."; break;
                case "/api/aktivasi":
                    error = "Aktivasi ditolak: kode lisensi " + code + " tidak terdaftar."; break;
                case "/api/coba":
                    error = "Masa coba untuk Kode PC " + pc + " ditolak."; break;
                case "/api/lepas":
                    error = "Lepas lisensi ditolak: kode lisensi " + code + " tidak aktif di Kode PC " + pc + "."; break;
                default:
                    ctx.Response.StatusCode = 404;
                    status = "TIDAK_ADA";
                    error = "Alamat " + ctx.Request.Url.AbsolutePath + " tidak dikenal."; break;
            }

            string json = "{\"ok\": false, \"status\": \"" + status + "\", \"error\": \"" + Esc(error) + "\"}";
            byte[] b = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }

        private static string Nilai(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }

        private static string Esc(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (new LicenseServer(port))
            {
                Console.WriteLine("Server lisensi pengganti di http://127.0.0.1:" + port + " (Ctrl+C untuk berhenti)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
