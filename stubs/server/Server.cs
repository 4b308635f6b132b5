// A small working replacement for the program's server, for running and testing the program here.
// It answers the calls of shared/API.md (and the /pair and /start pages) over HTTP on 127.0.0.1,
// keeping everything in memory. Run: mono FillOnceServer.exe PORT
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using QRCoder;

namespace FillOnce
{
    class LibField { public string Key, Label, Type, Section; public string[] Names; }
    class DealType { public int Id; public string Name; public List<Field> Fields = new List<Field>(); }
    class Dealer { public string Name, Code; public List<DealType> Forms = new List<DealType>(); public List<Desk> Desks = new List<Desk>(); public List<Phone> Phones = new List<Phone>(); }
    class Desk { public string Name, PairCode; public Dealer Dealer; public Customer Current; }
    class Phone { public string Id, Name; public Desk Desk; }
    class HttpError : Exception { public int Status; public HttpError(int status, string message) : base(message) { Status = status; } }

    static class Server
    {
        // The field library: key | label | type | section | the names a person says for it.
        static readonly string[] LibraryTable = {
            "first_name|First name|text|Buyer|first name;given name",
            "middle_name|Middle name|text|Buyer|middle name;middle initial",
            "last_name|Last name|text|Buyer|last name;surname;family name",
            "suffix|Suffix|text|Buyer|suffix",
            "dob|Date of birth|date|Buyer|date of birth;birth date;birthday;dob",
            "phone|Cell phone|phone|Buyer|cell phone;mobile phone;phone number;phone;cell;mobile",
            "email|Email|email|Buyer|email;email address;e-mail",
            "ssn|Social Security number|ssn|Buyer|social security number;social security;social;ssn",
            "dl_number|Driver's license number|text|Buyer|driver's license number;drivers license number;driver's license;drivers license;license number;dl number",
            "dl_state|License state|text|Buyer|license state;dl state;issuing state",
            "dl_expires|License expiration|date|Buyer|license expiration;license expires;dl expiration",
            "street|Street address|text|Address|street address;address line 1;address;street",
            "unit|Apt / unit|text|Address|address line 2;apartment;apt;unit;suite",
            "city|City|text|Address|city;town",
            "state|State|text|Address|state;province",
            "zip|Zip code|text|Address|zip code;postal code;zip",
            "housing|Own or rent|text|Address|own or rent;housing",
            "housing_payment|Rent or mortgage payment|number|Address|housing payment;mortgage payment;monthly rent;mortgage;rent",
            "years_at_address|Years at address|number|Address|years at address;time at address",
            "employer|Employer|text|Employment|employer name;employer;company",
            "job_title|Job title|text|Employment|job title;occupation;position",
            "employer_phone|Employer phone|phone|Employment|employer phone;work phone;business phone",
            "years_at_job|Years at job|number|Employment|years at job;years employed;time at job",
            "monthly_income|Monthly income|number|Employment|gross monthly income;monthly income;income;salary",
            "other_income|Other income|number|Employment|other income;additional income",
            "co_first_name|Co-buyer first name|text|Co-buyer|co-buyer first name;co buyer first name;cobuyer first name",
            "co_last_name|Co-buyer last name|text|Co-buyer|co-buyer last name;co buyer last name;cobuyer last name",
            "co_dob|Co-buyer date of birth|date|Co-buyer|co-buyer date of birth;co buyer date of birth;co-buyer dob;co buyer dob",
            "co_phone|Co-buyer phone|phone|Co-buyer|co-buyer phone;co buyer phone;cobuyer phone",
            "co_email|Co-buyer email|email|Co-buyer|co-buyer email;co buyer email;cobuyer email",
            "co_ssn|Co-buyer Social Security number|ssn|Co-buyer|co-buyer social security number;co buyer social security number;co-buyer ssn;co buyer ssn",
            "co_employer|Co-buyer employer|text|Co-buyer|co-buyer employer;co buyer employer;cobuyer employer",
            "co_monthly_income|Co-buyer monthly income|number|Co-buyer|co-buyer monthly income;co buyer monthly income;co-buyer income;co buyer income",
            "trade_vin|Trade-in VIN|text|Trade-in|trade-in vin;trade vin;vin",
            "trade_year|Trade-in year|number|Trade-in|trade-in year;trade year;year",
            "trade_make|Trade-in make|text|Trade-in|trade-in make;trade make;make",
            "trade_model|Trade-in model|text|Trade-in|trade-in model;trade model;model",
            "trade_trim|Trade-in trim|text|Trade-in|trade-in trim;trade trim;trim",
            "trade_color|Exterior color|text|Trade-in|exterior color;trade color;color",
            "trade_mileage|Mileage|number|Trade-in|mileage;miles;odometer",
            "trade_plate|License plate|text|Trade-in|license plate;plate number;plate",
            "trade_payoff_lender|Payoff lender|text|Trade-in|payoff lender;lienholder;lender",
            "trade_payoff_amount|Payoff amount|number|Trade-in|payoff amount;payoff",
            "ins_carrier|Insurance company|text|Insurance|insurance company;insurance carrier;insurer",
            "ins_policy_number|Policy number|text|Insurance|policy number;policy",
            "ins_effective|Policy effective date|date|Insurance|policy effective date;policy effective;effective date",
            "ins_expires|Policy expiration date|date|Insurance|policy expiration date;policy expiration;policy expires",
            "ins_agent_name|Insurance agent|text|Insurance|insurance agent;agent name;agent",
            "ins_agent_phone|Agent phone|phone|Insurance|agent phone;agency phone",
        };
        static readonly List<LibField> Library = LibraryTable.Select(l => l.Split('|')).Select(p => new LibField
            { Key = p[0], Label = p[1], Type = p[2], Section = p[3], Names = p[4].Split(';') }).ToList();
        static readonly List<string> SectionOrder = Library.Select(f => f.Section).Distinct().ToList();
        // Every spoken name with its field, longest first, for quick entry.
        static readonly List<KeyValuePair<string, LibField>> SpokenNames = Library
            .SelectMany(f => f.Names.Select(n => new KeyValuePair<string, LibField>(n, f))).OrderByDescending(p => p.Key.Length).ToList();
        // The built-in deal types every dealership starts with, by library section.
        static readonly string[][] BuiltIns = {
            new[] { "Credit application", "Buyer", "Address", "Employment", "Co-buyer", "Trade-in", "Insurance" },
            new[] { "Cash deal", "Buyer", "Address", "Insurance" },
            new[] { "Trade-in appraisal", "Buyer", "Trade-in" },
        };

        static readonly object Lock = new object();
        static readonly Dictionary<string, Dealer> Dealers = new Dictionary<string, Dealer>();   // by join code
        static readonly Dictionary<string, Desk> DesksByCode = new Dictionary<string, Desk>();   // by pairing code
        static readonly Dictionary<string, Desk> Tokens = new Dictionary<string, Desk>();
        static readonly Dictionary<string, Phone> Phones = new Dictionary<string, Phone>();
        static int lastVersion, lastFormId;
        static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("usage: FillOnceServer.exe PORT"); return 2; }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Handle(ctx); });
            }
        }

        // ---------------- plumbing ----------------

        static void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            try
            {
                if (path == "/pair" || path == "/start") { lock (Lock) Send(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(path == "/pair" ? PairPage(ctx.Request) : StartPage(ctx.Request))); }
                else if (path == "/api/forms/scan" && ctx.Request.HttpMethod == "POST") { lock (Lock) Auth(ctx.Request); SendJson(ctx, 200, Scan(ctx.Request)); }
                else if (path == "/api/qr.png") { lock (Lock) Auth(ctx.Request); Send(ctx, 200, "image/png", Qr(ctx.Request.QueryString["u"])); }
                else { object answer; lock (Lock) answer = Api(ctx.Request, path); SendJson(ctx, 200, answer); }
            }
            catch (HttpError e) { SendJson(ctx, e.Status, new Dictionary<string, object> { { "error", e.Message } }); }
            catch (Exception e) { SendJson(ctx, 500, new Dictionary<string, object> { { "error", "The server failed: " + e.Message } }); }
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + ctx.Response.StatusCode);
        }

        static void Send(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception) { }   // the client went away
        }

        static void SendJson(HttpListenerContext ctx, int status, object value)
        {
            Send(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)));
        }

        static byte[] ReadBody(HttpListenerRequest req)
        {
            using (var m = new MemoryStream()) { req.InputStream.CopyTo(m); return m.ToArray(); }
        }

        static Dictionary<string, object> JsonBody(HttpListenerRequest req)
        {
            try { return new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(ReadBody(req))) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch (Exception) { throw new HttpError(400, "The request wasn't valid JSON."); }
        }

        static Dictionary<string, string> FormBody(HttpListenerRequest req)
        {
            var d = new Dictionary<string, string>();
            foreach (string pair in Encoding.UTF8.GetString(ReadBody(req)).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                d[Unescape(pair.Substring(0, eq))] = Unescape(pair.Substring(eq + 1));
            }
            return d;
        }

        static string Unescape(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

        static string Random(string alphabet, int length)
        {
            var bytes = new byte[length];
            Rng.GetBytes(bytes);
            return new string(bytes.Select(b => alphabet[b % alphabet.Length]).ToArray());
        }

        // An 8-character code no dealership or desk has yet.
        static string NewCode()
        {
            string code;
            do code = Random("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8); while (Dealers.ContainsKey(code) || DesksByCode.ContainsKey(code));
            return code;
        }

        static Desk Auth(HttpListenerRequest req)
        {
            string h = req.Headers["Authorization"] ?? "";
            Desk desk;
            if (!h.StartsWith("Bearer ") || !Tokens.TryGetValue(h.Substring(7).Trim(), out desk))
                throw new HttpError(401, "This desk isn't connected to the server. Connect it again.");
            return desk;
        }

        static string CKey(string label)
        {
            return "c_" + Regex.Replace(label.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        }

        static LibField Lib(string key) { return Library.FirstOrDefault(f => f.Key == key); }

        // ---------------- the API ----------------

        static object Api(HttpListenerRequest req, string path)
        {
            string m = req.HttpMethod;
            if (path == "/api/desk/setup" && m == "POST") return Setup(JsonBody(req));
            Desk desk = Auth(req);
            Dealer dealer = desk.Dealer;
            if (path == "/api/me" && m == "GET")
                return new Dictionary<string, object> {
                    { "workspace", new Dictionary<string, object> { { "name", dealer.Name } } },
                    { "pair_code", desk.PairCode },
                    { "pair_url", req.Url.GetLeftPart(UriPartial.Authority) + "/pair?code=" + desk.PairCode } };
            if (path == "/api/forms" && m == "GET")
                return dealer.Forms.Select(f => new Dictionary<string, object> { { "id", f.Id }, { "name", f.Name } }).ToList();
            if (path == "/api/devices" && m == "GET")
                return dealer.Desks.Select(d => new Dictionary<string, object> { { "kind", "desk" }, { "name", d.Name } })
                    .Concat(dealer.Phones.Select(p => new Dictionary<string, object> { { "kind", "phone" }, { "name", p.Name } })).ToList();
            if (path == "/api/sessions" && m == "POST")
            {
                int id = J.Int(JsonBody(req), "form_id");
                DealType form = dealer.Forms.FirstOrDefault(f => f.Id == id);
                if (form == null) throw new HttpError(400, "This dealership has no deal type with that id.");
                return ToJson(Start(desk, form.Name, form.Fields.Select(f => new Field { Key = f.Key, Label = f.Label, Type = f.Type })));
            }
            if (path == "/api/sessions/quick" && m == "POST") return Quick(desk, J.Str(JsonBody(req), "text"));
            if (path == "/api/sessions/current" && m == "GET")
            {
                Customer c = desk.Current;
                if (c == null) return new Dictionary<string, object> { { "none", true } };
                if (req.QueryString["id"] == c.Id && req.QueryString["since"] == c.Version.ToString())
                    return new Dictionary<string, object> { { "unchanged", true } };
                return ToJson(c);
            }
            if (path.StartsWith("/api/sessions/") && m == "DELETE")
            {
                string id = Uri.UnescapeDataString(path.Substring("/api/sessions/".Length));
                if (desk.Current == null || desk.Current.Id != id) throw new HttpError(404, "There's no such customer on this desk.");
                desk.Current = null;
                return new Dictionary<string, object> { { "ok", true } };
            }
            if (path == "/api/forms/from-fields" && m == "POST") return FromFields(dealer, JsonBody(req));
            throw new HttpError(404, "The server has no such call: " + m + " " + path + ".");
        }

        static object Setup(Dictionary<string, object> d)
        {
            string name = J.Str(d, "desk_name").Trim();
            if (name.Length == 0) throw new HttpError(400, "Give this desk a name.");
            Desk desk;
            if (d.ContainsKey("pair_code"))
            {
                // A mirror: the new token belongs to the same desk record, so it sees the same customer.
                string code = J.Str(d, "pair_code").Trim().ToUpperInvariant();
                if (code.Length == 0) throw new HttpError(400, "Enter the pairing code of the desk to mirror.");
                if (!DesksByCode.TryGetValue(code, out desk)) throw new HttpError(400, "No desk has the pairing code " + code + ".");
            }
            else
            {
                Dealer dealer;
                if (d.ContainsKey("dealer_name"))
                    dealer = NewDealer(J.Str(d, "dealer_name"));
                else if (d.ContainsKey("join_code"))
                {
                    string code = J.Str(d, "join_code").Trim().ToUpperInvariant();
                    if (code.Length == 0) throw new HttpError(400, "Enter the dealership's code.");
                    if (!Dealers.TryGetValue(code, out dealer)) throw new HttpError(400, "No dealership has the code " + code + ".");
                }
                else throw new HttpError(400, "Send a desk pairing code, a new dealership's name or a dealership code.");
                desk = new Desk { Name = name, Dealer = dealer, PairCode = NewCode() };
                dealer.Desks.Add(desk);
                DesksByCode[desk.PairCode] = desk;
            }
            string token = Random("abcdefghijklmnopqrstuvwxyz0123456789", 32);
            Tokens[token] = desk;
            return new Dictionary<string, object> { { "token", token } };
        }

        static Dealer NewDealer(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) throw new HttpError(400, "Give the dealership a name.");
            var dealer = new Dealer { Name = name, Code = NewCode() };
            foreach (string[] b in BuiltIns)
                dealer.Forms.Add(new DealType
                {
                    Id = ++lastFormId, Name = b[0],
                    Fields = Library.Where(f => b.Contains(f.Section)).Select(f => new Field { Key = f.Key, Label = f.Label, Type = f.Type }).ToList()
                });
            Dealers[dealer.Code] = dealer;
            return dealer;
        }

        // A new customer with these fields becomes the desk's current one: library fields in their
        // sections in library order, the rest in "Other".
        static Customer Start(Desk desk, string dealType, IEnumerable<Field> fields)
        {
            var c = new Customer { Id = "s" + Random("abcdefghijklmnopqrstuvwxyz0123456789", 11), DealType = dealType, Status = "new", Version = ++lastVersion };
            var list = fields.ToList();
            foreach (string title in SectionOrder)
            {
                var s = new Section { Title = title };
                foreach (LibField lf in Library.Where(l => l.Section == title))
                    s.Fields.AddRange(list.Where(f => f.Key == lf.Key));
                if (s.Fields.Count > 0) c.Sections.Add(s);
            }
            var other = new Section { Title = "Other" };
            other.Fields.AddRange(list.Where(f => Lib(f.Key) == null));
            if (other.Fields.Count > 0) c.Sections.Add(other);
            desk.Current = c;
            return c;
        }

        static Dictionary<string, object> ToJson(Customer c)
        {
            return new Dictionary<string, object> {
                { "id", c.Id }, { "version", c.Version }, { "deal_type", c.DealType }, { "status", c.Status },
                { "sections", c.Sections.Select(s => new Dictionary<string, object> {
                    { "title", s.Title },
                    { "fields", s.Fields.Select(f => new Dictionary<string, object> {
                        { "key", f.Key }, { "label", f.Label }, { "type", f.Type }, { "value", f.Value ?? "" }, { "source", f.Source ?? "" } }).ToList() } }).ToList() } };
        }

        // "first name Jane, interior color tan": items split at commas; an item that starts with a
        // library name is that field, anything else its own field (label up to the first word with
        // a digit, else all words but the last).
        static object Quick(Desk desk, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new HttpError(400, "Type or say some details first.");
            var fields = new List<Field>();
            foreach (string raw in text.Split(','))
            {
                string item = Regex.Replace(raw, @"\s+", " ").Trim();
                if (item.Length == 0) continue;
                Field f = null;
                foreach (var n in SpokenNames)
                {
                    Match mt = Regex.Match(item, "^" + Regex.Escape(n.Key) + @"(?![a-z0-9])[\s:=-]*(.*)$", RegexOptions.IgnoreCase);
                    if (!mt.Success) continue;
                    f = new Field { Key = n.Value.Key, Label = n.Value.Label, Type = n.Value.Type, Value = mt.Groups[1].Value.Trim() };
                    break;
                }
                if (f == null)
                {
                    string[] words = item.Split(' ');
                    int end = words.Length == 1 ? 1 : words.Length - 1;
                    for (int i = 1; i < words.Length; i++) if (Regex.IsMatch(words[i], "[0-9]")) { end = i; break; }
                    string label = string.Join(" ", words.Take(end)).TrimEnd(':', '=', '-').Trim();
                    if (CKey(label) == "c_") continue;
                    f = new Field { Key = CKey(label), Label = char.ToUpperInvariant(label[0]) + label.Substring(1), Type = "text", Value = string.Join(" ", words.Skip(end)) };
                }
                f.Source = f.Value.Length > 0 ? "quick" : "";
                fields.RemoveAll(x => x.Key == f.Key);   // said twice: the last one counts
                fields.Add(f);
            }
            if (fields.Count == 0) throw new HttpError(400, "Type or say some details first.");
            return ToJson(Start(desk, "Quick entry", fields));
        }

        static object FromFields(Dealer dealer, Dictionary<string, object> d)
        {
            string name = J.Str(d, "name").Trim();
            if (name.Length == 0) throw new HttpError(400, "Give the deal type a name.");
            var form = new DealType { Name = name };
            foreach (object o in J.List(d, "fields") ?? new ArrayList())
            {
                var f = o as Dictionary<string, object>;
                string key = J.Str(f, "key").Trim(), label = J.Str(f, "label").Trim(), type = J.Str(f, "type").Trim();
                LibField lf = Lib(key);
                if (lf != null) { label = lf.Label; type = lf.Type; }
                else if (key.Length == 0) key = CKey(label);
                if (key == "c_" || form.Fields.Any(x => x.Key == key)) continue;
                form.Fields.Add(new Field { Key = key, Label = label.Length > 0 ? label : key, Type = type.Length > 0 ? type : "text" });
            }
            if (form.Fields.Count == 0) throw new HttpError(400, "Send at least one field for the deal type.");
            form.Id = ++lastFormId;
            dealer.Forms.Add(form);
            return new Dictionary<string, object> { { "name", form.Name }, { "field_count", form.Fields.Count } };
        }

        static byte[] Qr(string url)
        {
            if (string.IsNullOrEmpty(url)) throw new HttpError(400, "Say which address the QR code should hold (u=).");
            using (var gen = new QRCodeGenerator())
            using (QRCodeData data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
                return new PngByteQRCode(data).GetGraphic(10);
        }

        // ---------------- reading a form off a screenshot ----------------

        static object Scan(HttpListenerRequest req)
        {
            Match b = Regex.Match(req.ContentType ?? "", "boundary=\"?([^\";]+)");
            if (!b.Success) throw new HttpError(400, "Send the screenshot as multipart/form-data.");
            byte[] body = ReadBody(req), file = FirstPart(body, Encoding.ASCII.GetBytes("--" + b.Groups[1].Value));
            if (file == null || file.Length == 0) throw new HttpError(400, "The request held no picture.");
            string tmp = Path.GetTempFileName();
            string text;
            try
            {
                File.WriteAllBytes(tmp, file);
                var p = Process.Start(new ProcessStartInfo("tesseract", "\"" + tmp + "\" stdout")
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                p.ErrorDataReceived += delegate { };
                p.BeginErrorReadLine();
                text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new HttpError(400, "Couldn't read that picture.");
            }
            finally { File.Delete(tmp); }

            var fields = new List<Dictionary<string, object>>();
            foreach (string line in text.Split('\n'))
            {
                string label = FieldName(line);
                if (label == null || fields.Any(f => string.Equals((string)f["label"], label, StringComparison.OrdinalIgnoreCase))) continue;
                string n = Matcher.Normalize(label);
                LibField lf = Library.FirstOrDefault(l => Matcher.Normalize(l.Label) == n || l.Names.Any(x => Matcher.Normalize(x) == n));
                fields.Add(new Dictionary<string, object> {
                    { "label", label }, { "key", lf != null ? lf.Key : "" }, { "type", lf != null ? lf.Type : "text" },
                    { "library_label", lf != null ? lf.Label : "" } });
            }
            return new Dictionary<string, object> { { "fields", fields } };
        }

        // The bytes of the first part of a multipart body.
        static byte[] FirstPart(byte[] body, byte[] boundary)
        {
            int start = IndexOf(body, boundary, 0);
            if (start < 0) return null;
            int head = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            if (head < 0) return null;
            head += 4;
            int end = IndexOf(body, Encoding.ASCII.GetBytes("\r\n").Concat(boundary).ToArray(), head);
            if (end < 0) return null;
            return body.Skip(head).Take(end - head).ToArray();
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        // A line that reads as a field name, cleaned ("First Name:" → "First Name"), or null: the
        // text before a colon, or a short line; 1 to 5 words, starting with a letter, mostly letters.
        static string FieldName(string line)
        {
            string s = line.Trim();
            int colon = s.IndexOf(':');
            bool marked = colon > 0 || s.EndsWith("*");
            if (colon > 0) s = s.Substring(0, colon);
            s = Regex.Replace(s.Trim().TrimEnd('*', ':', '.', '_', '|', '-', ' '), @"\s+", " ");
            string[] words = s.Split(' ');
            if (s.Length < 2 || words.Length > (marked ? 5 : 3) || !char.IsLetter(s[0])) return null;
            int letters = s.Count(char.IsLetter), others = s.Count(ch => !char.IsLetter(ch) && ch != ' ');
            return letters >= 2 && others * 4 <= letters ? s : null;
        }

        // ---------------- pages a person opens ----------------

        static string Page(string title, string body)
        {
            return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">" +
                   "<title>" + H(title) + "</title></head><body style=\"font-family:sans-serif;max-width:32em;margin:1em auto\"><h1>" + H(title) + "</h1>" + body + "</body></html>";
        }

        static string H(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        static string StartPage(HttpListenerRequest req)
        {
            string msg = "";
            if (req.HttpMethod == "POST")
            {
                try
                {
                    Dealer d = NewDealer(FormBody(req).TryGetValue("dealer_name", out msg) ? msg : "");
                    return Page("Your dealership", "<p>" + H(d.Name) + " is ready. Its code:</p><p style=\"font-size:2em;font-family:monospace\">" + H(d.Code) +
                                "</p><p>Enter this code in FillOnce on each desk to join the dealership.</p>");
                }
                catch (HttpError e) { msg = "<p style=\"color:firebrick\">" + H(e.Message) + "</p>"; }
            }
            return Page("Create a dealership", msg + "<form method=\"post\" action=\"/start\"><p>Dealership name <input name=\"dealer_name\"></p><p><button>Create</button></p></form>");
        }

        // /pair?code=X: a phone gives its name and is paired to that desk; afterwards (phone=ID) the
        // page shows the desk's current customer with a form to fill in its values.
        static string PairPage(HttpListenerRequest req)
        {
            var form = req.HttpMethod == "POST" ? FormBody(req) : new Dictionary<string, string>();
            string code = (Get(form, "code") ?? req.QueryString["code"] ?? "").Trim().ToUpperInvariant();
            string phoneId = Get(form, "phone") ?? req.QueryString["phone"] ?? "";
            Desk desk;
            Phone phone;
            if (!DesksByCode.TryGetValue(code, out desk))
                return Page("Pair this phone", (code.Length > 0 ? "<p style=\"color:firebrick\">No desk has the code " + H(code) + ".</p>" : "") +
                            "<form method=\"get\" action=\"/pair\"><p>Desk's pairing code <input name=\"code\"></p><p><button>Next</button></p></form>");
            if (!Phones.TryGetValue(phoneId, out phone) || phone.Desk != desk)
            {
                string name = (Get(form, "name") ?? "").Trim();
                if (name.Length == 0)
                    return Page("Pair this phone", (req.HttpMethod == "POST" ? "<p style=\"color:firebrick\">Enter your name.</p>" : "") +
                                "<p>Desk " + H(desk.Name) + " at " + H(desk.Dealer.Name) + ".</p><form method=\"post\" action=\"/pair\">" +
                                "<input type=\"hidden\" name=\"code\" value=\"" + H(code) + "\"><p>Your name <input name=\"name\"></p><p><button>Pair</button></p></form>");
                phone = new Phone { Id = Random("abcdefghijklmnopqrstuvwxyz0123456789", 16), Name = name, Desk = desk };
                Phones[phone.Id] = phone;
                desk.Dealer.Phones.Add(phone);
            }
            Customer c = desk.Current;
            if (c != null && req.HttpMethod == "POST" && Get(form, "customer") == c.Id)
            {
                foreach (Field f in c.Sections.SelectMany(s => s.Fields))
                {
                    string v = (Get(form, "f_" + f.Key) ?? f.Value ?? "").Trim();
                    if (v != (f.Value ?? "")) { f.Value = v; f.Source = "phone"; }
                }
                c.Status = Get(form, "act") == "send" ? "sent" : "filling";
                c.Version = ++lastVersion;
            }
            else if (c != null && c.Status == "new") { c.Status = "opened"; c.Version = ++lastVersion; }
            string self = "/pair?code=" + Uri.EscapeDataString(code) + "&amp;phone=" + Uri.EscapeDataString(phone.Id);
            var sb = new StringBuilder("<p>" + H(phone.Name) + ", this phone is paired to desk " + H(desk.Name) + ". <a href=\"" + self + "\">Refresh</a></p>");
            if (c == null) sb.Append("<p>The desk has no customer right now.</p>");
            else
            {
                sb.Append("<h2>" + H(c.DealType) + " (" + H(c.Status) + ")</h2><form method=\"post\" action=\"/pair\">" +
                          "<input type=\"hidden\" name=\"code\" value=\"" + H(code) + "\"><input type=\"hidden\" name=\"phone\" value=\"" + H(phone.Id) + "\">" +
                          "<input type=\"hidden\" name=\"customer\" value=\"" + H(c.Id) + "\">");
                foreach (Section s in c.Sections)
                {
                    sb.Append("<h3>" + H(s.Title) + "</h3>");
                    foreach (Field f in s.Fields)
                        sb.Append("<p><label>" + H(f.Label) + "<br><input name=\"f_" + H(f.Key) + "\" value=\"" + H(f.Value) + "\"></label></p>");
                }
                sb.Append("<p><button name=\"act\" value=\"save\">Save</button> <button name=\"act\" value=\"send\">Send to the desk</button></p></form>");
            }
            return Page("FillOnce", sb.ToString());
        }

        static string Get(Dictionary<string, string> d, string key) { string v; return d.TryGetValue(key, out v) ? v : null; }
    }
}
