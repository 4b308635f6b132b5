using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FillOnce.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Three sections, with a blank value in the first and an unset one in the second, so
        /// Filled has something to skip on each side.
        /// </summary>
        static Customer Sample()
        {
            var c = new Customer();
            var a = new Section { Title = "Buyer" };
            a.Fields.Add(new Field { Key = "first_name", Label = "First name", Value = "Jane" });
            a.Fields.Add(new Field { Key = "middle_name", Label = "Middle name", Value = "" });
            a.Fields.Add(new Field { Key = "ssn", Label = "SSN", Type = "ssn", Value = "123-45-6789" });
            var b = new Section { Title = "Empty" };
            b.Fields.Add(new Field { Key = "city", Label = "City" });
            var d = new Section { Title = "Trade-in" };
            d.Fields.Add(new Field { Key = "trade_make", Label = "Make", Value = "Ford" });
            c.Sections.AddRange(new[] { a, b, d });
            return c;
        }

        [Fact]
        public void FilledSkipsEmptyFieldsAndKeepsSectionOrder()
        {
            // Order follows the sections first and then the fields inside each; the blank middle
            // name and the empty section add nothing.
            Assert.Equal(new[] { "first_name", "ssn", "trade_make" }, Sample().Filled.Select(f => f.Key));
        }

        [Fact]
        public void SsnIsMaskedButItsLastFourOnlyWhileMaskingIsOn()
        {
            Field ssn = Sample().Sections[0].Fields[2];
            // While masking is on, the first digits must not show but the last four must still end
            // the text.
            Assert.DoesNotContain("123", ssn.Display(true));
            Assert.EndsWith("6789", ssn.Display(true));
            Assert.Equal("123-45-6789", ssn.Display(false));
            // TypedValue stays unmasked whatever Display is asked for.
            Assert.Equal("123-45-6789", ssn.TypedValue);
            Assert.Equal("Jane", Sample().Sections[0].Fields[0].Display(true));
        }

        [Fact]
        public void SessionJsonBecomesACustomer()
        {
            // The serializer hands back numbers as int, so the numeric id 7 must come out as the
            // string "7".
            var json = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(
                "{\"id\":7,\"version\":3,\"deal_type\":\"Lease\",\"status\":\"filling\",\"sections\":[{\"title\":\"Buyer\"," +
                "\"fields\":[{\"key\":\"phone\",\"label\":\"Cell phone\",\"type\":\"phone\",\"value\":\"555\",\"source\":\"voice\"}]}]}")
                as Dictionary<string, object>;
            Customer c = Customer.FromJson(json);
            Assert.Equal("7", c.Id);
            Assert.Equal(3, c.Version);
            Assert.Equal("Lease", c.DealType);
            // The JSON has no offline key, so Offline falls back to false.
            Assert.False(c.Offline);
            Field f = c.Filled.Single();
            Assert.Equal("Cell phone", f.Label);
            Assert.Equal("555", f.Value);
        }

        [Fact]
        public void ApiThrowsTheServersErrorTextAndStatus()
        {
            int port = ServerFixture.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string authorization = null;
            // This thread answers exactly one request, with status 400 and an error body, and then
            // ends.
            new Thread(() =>
            {
                var ctx = listener.GetContext();
                authorization = ctx.Request.Headers["Authorization"];
                ctx.Response.StatusCode = 400;
                byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"That code is unknown.\"}");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }).Start();
            var api = new Api { BaseUrl = "http://127.0.0.1:" + port, Token = "tok" };
            // The message comes from the error field of the body, not from the HTTP status text.
            var e = Assert.Throws<ApiException>(() => api.Post("/api/desk/setup", new Dictionary<string, object>()));
            Assert.Equal("That code is unknown.", e.Message);
            Assert.Equal(400, e.Status);
            Assert.Equal("Bearer tok", authorization);
            // Once the listener is stopped nothing answers on the port, so the call fails with no
            // HTTP response and Status stays 0.
            listener.Stop();
            e = Assert.Throws<ApiException>(() => api.Get("/api/me"));
            Assert.Equal(0, e.Status);
        }
    }
}
