// Stand-in for the game's website: a server we can't have here. It issues vote codes on vote.php
// and answers vote_tool_api.php (status, verify, stats) from its own in-memory state.
// Arguments: [prefix] [cooldown seconds] [daily cap] [newest tool version]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DALVONOR.VoteSite
{
    static class Program
    {
        private class Player
        {
            public int Point, Today;
            public DateTime Day;
            public long Last;
        }

        private static string _prefix = "http://127.0.0.1:8080/web-ro-v2/";
        private static int _cooldown = 300, _cap = 10;
        private static string _version = "1.2.0";
        private static readonly HashSet<string> _codes = new HashSet<string>();
        private static readonly Dictionary<string, Player> _players = new Dictionary<string, Player>();
        private static readonly Random _rnd = new Random();
        private static int _total;

        static void Main(string[] args)
        {
            if (args.Length > 0) _prefix = args[0].TrimEnd('/') + "/";
            if (args.Length > 1) _cooldown = int.Parse(args[1]);
            if (args.Length > 2) _cap = int.Parse(args[2]);
            if (args.Length > 3) _version = args[3];

            HttpListener http = new HttpListener();
            http.Prefixes.Add(_prefix);
            http.Start();
            Console.WriteLine("VoteSite stand-in on " + _prefix);
            string root = new Uri(_prefix).AbsolutePath;
            while (true)
            {
                HttpListenerContext ctx = http.GetContext();
                try
                {
                    string path = ctx.Request.Url.AbsolutePath;
                    path = path.StartsWith(root) ? path.Substring(root.Length) : path;
                    if (path == "vote.php" && ctx.Request.HttpMethod == "GET")
                        Answer(ctx, 200, "text/html", "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>รหัสโหวต</title></head><body><p>รหัสโหวตของคุณ (ใช้ได้ครั้งเดียว):</p><h1 id=\"code\">" + NewCode() + "</h1></body></html>");
                    else if (path == "vote_tool_api.php" && ctx.Request.HttpMethod == "POST")
                        Answer(ctx, 200, "application/json", Api(ReadForm(ctx.Request)));
                    else
                        Answer(ctx, 404, "text/plain", "Not Found");
                }
                catch (Exception e) { Console.WriteLine(e.Message); }
            }
        }

        private static string NewCode()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            string code;
            do
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 6; i++) sb.Append(chars[_rnd.Next(chars.Length)]);
                code = sb.ToString();
            } while (_codes.Contains(code));
            _codes.Add(code);
            return code;
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest req)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            string body;
            using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) form[Uri.UnescapeDataString(pair.Substring(0, eq).Replace('+', ' '))] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return form;
        }

        private static string Api(Dictionary<string, string> form)
        {
            string action, game, code;
            form.TryGetValue("action", out action);
            form.TryGetValue("game_id", out game);
            form.TryGetValue("code", out code);
            game = game ?? "";
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            Player p;
            if (!_players.TryGetValue(game, out p)) p = new Player();
            int today = p.Day == DateTime.Today ? p.Today : 0;
            long left = p.Last > 0 ? Math.Max(0, p.Last + _cooldown - now) : 0;

            if (action == "stats")
                return "{\"ok\":true,\"total_vote\":" + _total + "}";
            if (action == "status")
                return "{\"ok\":true,\"today\":" + today + ",\"daily_cap\":" + _cap + ",\"cooldown_left\":" + left
                    + ",\"last_verified\":\"" + p.Last + "\",\"tool_version\":\"" + _version
                    + "\",\"tool_url\":\"download/VoteTool.zip\",\"site_url\":\"" + _prefix.TrimEnd('/') + "\"}";
            if (action != "verify")
                return Refuse("ไม่รู้จักคำสั่งนี้");

            code = (code ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(game, @"^[A-Za-z0-9_]{4,23}$")) return Refuse("ไอดีเกมไม่ถูกต้อง");
            if (!_codes.Contains(code)) return Refuse("รหัสโหวตไม่ถูกต้องหรือถูกใช้ไปแล้ว");
            if (left > 0) return "{\"ok\":false,\"message\":\"ยังอยู่ในช่วงคูลดาวน์\",\"retry_after\":" + left + "}";
            if (today >= _cap) return Refuse("วันนี้ยืนยันครบโควต้าแล้ว");

            _codes.Remove(code);
            p.Point++;
            p.Today = today + 1;
            p.Day = DateTime.Today;
            p.Last = now;
            _players[game] = p;
            _total++;
            return "{\"ok\":true,\"point\":" + p.Point + ",\"today\":" + p.Today + ",\"daily_cap\":" + _cap + ",\"cooldown_sec\":" + _cooldown + "}";
        }

        private static string Refuse(string message)
        {
            return "{\"ok\":false,\"message\":\"" + message + "\"}";
        }

        private static void Answer(HttpListenerContext ctx, int code, string type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
